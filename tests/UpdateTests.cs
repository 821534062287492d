using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obvorix.Common;
using Obvorix.Data;
using Obvorix.Data.Enums;
using Xunit;

namespace PelvoTia.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Path of the service's own assembly, packed later as a real gco.exe file.
        /// </summary>
        private static string Gco => new Uri(typeof(Updater).Assembly.CodeBase).LocalPath;

        /// <summary>
        /// A package counts as installed when its id.version folder exists under SoftwareUpdate.
        /// </summary>
        private static bool Installed(ServiceInstance service, string idVersion) =>
            Directory.Exists(Path.Combine(service.Install, "SoftwareUpdate", idVersion));

        [Fact]
        public void StartSeedsSystemPackagesRunsTheFirstUpdateAndSavesTheSchedule()
        {
            using (var service = new ServiceInstance(settings => settings["CurrentTestCenter"] = new JObject { ["ObvorixID"] = "TC1" }))
            {
                // Two System packages with files, one Required package, and one untagged package
                // that must stay uninstalled.
                Feeds.Make(service.Feed, "ITS_SB", "1.0.0.1", tags: "System", files: "gco/gco.txt");
                Feeds.Make(service.Feed, "Compass", "1.0.0.5", tags: "System", files: "Compass.txt");
                Feeds.Make(service.Feed, "ReqPkg", "2.0.0", tags: "Required");
                Feeds.Make(service.Feed, "RequiredReading", "1.0.0");
                service.Start();
                service.WaitForLog("Update Ended", 2);
                service.WaitForLog("Completed required updates.");

                var history = JArray.Parse(File.ReadAllText(Path.Combine(service.Install, "Data", "DownloadHistory.json")));
                // The service's own package gets a history entry marked Migrated, though it is not
                // in the feed.
                Assert.True((bool)history.Single(package => (string)package["PackageID"] == "ObvorixUpdateService")["History"][0]["Migrated"]);
                Assert.True(Installed(service, "ITS_SB.1.0.0.1"));
                Assert.True(Installed(service, "Compass.1.0.0.5"));
                Assert.True(Installed(service, "ReqPkg.2.0.0"));
                Assert.False(Installed(service, "RequiredReading.1.0.0"));

                var schedule = service.Settings["UpdateSettings"];
                // The saved schedule puts NextUpdate one day, 86400 seconds to 3 decimal places,
                // after LastUpdate.
                Assert.Equal(TimeSpan.FromDays(1).TotalSeconds, ((DateTime)schedule["NextUpdate"] - (DateTime)schedule["LastUpdate"]).TotalSeconds, 3);
                Assert.True((DateTime)schedule["LastReqUpdate"] > DateTime.Now.AddMinutes(-5));
                Assert.Contains(StandIn.Received, request => request.StartsWith("POST metrics/downloads") && request.Contains(JsonConvert.ToString(service.Feed)));
            }
        }

        [Fact]
        public void TimerRunsAnUpdateOnEachTickButNoneWhileAnExamRuns()
        {
            using (var service = new ServiceInstance(settings =>
            {
                // A 2-second interval makes the timer tick fast enough to see four update starts.
                settings["UpdateSettings"]["UpdateInterval"] = "00:00:02";
                settings["UpdateSettings"]["UpdateTime"] = "00:00:01";
            }))
            {
                service.Start();
                service.WaitForLog("Update Started", 4);
                StandIn.SetExamRunning(true);
                try
                {
                    service.WaitForLog("Currently unable to update packages because Console is running an exam");
                }
                finally
                {
                    StandIn.SetExamRunning(false);
                }
            }
        }

        [Fact]
        public void FirstScheduledUpdateComesAtTheUpdateTimeAndTheNextOneADayLater()
        {
            // The update time is 20 seconds ahead in whole seconds, so the first scheduled run
            // falls inside the log wait.
            var now = DateTime.Now.AddSeconds(20);
            var updateTime = now.Date + new TimeSpan(now.Hour, now.Minute, now.Second);
            // Near midnight that time would fall tomorrow, so the test returns without checking.
            if (updateTime.Date != DateTime.Today)
            {
                return;
            }
            using (var service = new ServiceInstance(settings => settings["UpdateSettings"]["UpdateTime"] = updateTime.ToString("HH:mm:ss")))
            {
                service.Start();
                // Two startup runs come first, so the third "Update Ended" is the scheduled one.
                service.WaitForLog("Update Ended", 3);
                Assert.True(DateTime.Now >= updateTime);
                var schedule = service.Settings["UpdateSettings"];
                // After the scheduled run, NextUpdate is the same clock time a day later, within 5
                // seconds.
                Assert.InRange(((DateTime)schedule["NextUpdate"] - updateTime.AddDays(1)).TotalSeconds, 0, 5);
            }
        }

        [Fact]
        public void QAUpdateOffSkipsUpdatingButStillUploads()
        {
            // With QAUpdate false, uploads still run (two "Upload Ended" lines) but no update
            // starts, so the System package stays uninstalled.
            using (var service = new ServiceInstance(settings => settings["UpdateSettings"]["QAUpdate"] = false))
            {
                Feeds.Make(service.Feed, "ITS_SB", "1.0.0.1", tags: "System");
                service.Start();
                service.WaitForLog("Upload Ended", 2);
                Assert.DoesNotContain("Update Started", service.Log);
                Assert.False(Installed(service, "ITS_SB.1.0.0.1"));
            }
        }

        [Fact]
        public void UpdateRoutesListCountAndInstallNewerPackages()
        {
            // Settings without a LAN configuration are a standalone machine's.
            using (var service = new ServiceInstance(settings => settings.Remove("LANConfiguration")))
            {
                Feeds.Make(service.Feed, "ITS_SB", "1.0.0.1", tags: "System");
                Feeds.Make(service.Feed, "UExam", "1.0.0");
                Feeds.Make(service.Feed, "UExam.Sub", "1.0.0");
                service.Start();
                service.WaitForLog("Completed required updates.");
                // After both exam packages are downloaded and the call returns, nothing is newer,
                // so the count is 0.
                service.Post("Packages/downloadWait", ExamFeedService.DownloadBody("UExam", "UExam.Sub"));
                Assert.Equal("0", service.Get("Status/update"));

                // Replacing both packages with higher versions makes exactly two updates
                // available; sysupdates lists only the System one.
                File.Delete(Path.Combine(service.Feed, "UExam.1.0.0.nupkg"));
                File.Delete(Path.Combine(service.Feed, "ITS_SB.1.0.0.1.nupkg"));
                Feeds.Make(service.Feed, "UExam", "1.0.1");
                Feeds.Make(service.Feed, "ITS_SB", "1.0.0.2", tags: "System");
                Assert.Equal("2", service.Get("Status/update"));
                // Sorts the id-version pairs so the comparison does not depend on the route's
                // order.
                Func<string, string> ids = json => string.Join(",", JArray.Parse(json).Select(package => package["Id"] + " " + package["Version"]).OrderBy(id => id));
                Assert.Equal("ITS_SB 1.0.0.2,UExam 1.0.1", ids(service.Get("Packages/availableUpdates")));
                Assert.Equal("ITS_SB 1.0.0.2", ids(service.Get("Packages/sysupdates")));

                StandIn.SetExamRunning(true);
                try
                {
                    // During an exam the update route answers an empty body and installs nothing.
                    Assert.Equal("", service.Post("Packages/update", ""));
                }
                finally
                {
                    StandIn.SetExamRunning(false);
                }
                Assert.False(Installed(service, "UExam.1.0.1"));

                // updatePackageList installs only the named ids and answers an object keyed by
                // them, leaving the System update for later.
                Assert.Equal(new[] { "UExam" }, JObject.Parse(service.Post("Packages/updatePackageList", "[\"UExam\"]")).Properties().Select(property => property.Name));
                Assert.True(Installed(service, "UExam.1.0.1"));
                Assert.False(Installed(service, "ITS_SB.1.0.0.2"));
                Assert.True(File.Exists(Path.Combine(service.Install, "Exams", "UExam.Sub", "UExam.Sub.txt")));

                // A plain update then installs the remaining System package; a second call has
                // nothing left and answers empty.
                Assert.Equal(new[] { "ITS_SB" }, JObject.Parse(service.Post("Packages/update", "")).Properties().Select(property => property.Name));
                Assert.True(Installed(service, "ITS_SB.1.0.0.2"));
                Assert.Equal("", service.Post("Packages/update", ""));
                Assert.Equal("0", service.Get("Status/update"));
            }
        }

        [Fact]
        public void OlderHistoryFileIsUpgradedOnce()
        {
            using (var service = new ServiceInstance())
            {
                // Writes the older Downloads.json format, one flat entry per version, which the
                // first start groups by PackageID into DownloadHistory.json.
                File.WriteAllText(Path.Combine(service.Install, "Data", "Downloads.json"), JsonConvert.SerializeObject(new[]
                {
                    new { PackageID = "OldExam", ServerUrl = "http://old", AppData = "|", Version = "1.0.0", SizeInMB = 2.5 },
                    new { PackageID = "OldExam", ServerUrl = "http://old", AppData = "|", Version = "1.1.0", SizeInMB = 2.6 },
                    new { PackageID = "OldDep", ServerUrl = "http://old", AppData = (string)null, Version = "3.0.0", SizeInMB = 1.0 }
                }));
                service.Start();
                service.WaitForLog("Update Ended", 2);
                var historyFile = Path.Combine(service.Install, "Data", "DownloadHistory.json");
                var history = JArray.Parse(File.ReadAllText(historyFile));
                // Both OldExam versions end up in order in one History list, and its AppData is
                // kept.
                Assert.Equal(new[] { "1.0.0", "1.1.0" }, history.Single(package => (string)package["PackageID"] == "OldExam")["History"].Select(entry => (string)entry["Version"]));
                Assert.Equal("|", (string)history.Single(package => (string)package["PackageID"] == "OldExam")["AppData"]);
                // The settings flag marks the upgrade as done: after OldDep is removed below, the
                // second start does not bring it back from Downloads.json.
                Assert.True((bool)service.Settings["UpdateSettings"]["IsPackageFormateUpdated"]);
                service.Stop();

                history.Single(package => (string)package["PackageID"] == "OldDep").Remove();
                // An entry with an empty History is added; after the restart no update or download
                // is reported.
                history.Add(new JObject { ["PackageID"] = "NoHistory", ["History"] = new JArray() });
                File.WriteAllText(historyFile, history.ToString());
                service.Start();
                // Four lines in all, two from each start, because the log file is kept across the
                // restart.
                service.WaitForLog("Update Ended", 4);
                Assert.DoesNotContain("OldDep", File.ReadAllText(historyFile));
                Assert.Equal("0", service.Get("Status/update"));
                Assert.Equal(0, (int)JObject.Parse(service.Get("Status/packages"))["Downloading"]);
            }
        }

        [Fact]
        public void GcoStatusFetchesAMissingGcoInTheBackground()
        {
            using (var service = new ServiceInstance())
            {
                service.Start();
                service.WaitForLog("Update Ended", 2);
                // With no ITS_SB package in the feed, the status is false.
                Assert.Equal("false", service.Get("Status/GCOStatus"));

                // Packs the real assembly as gco/gco.exe, plus a second System package holding the
                // Edge runtime files.
                Feeds.Make(service.Feed, "ITS_SB", "1.0.0.1", tags: "System", files: "gco/gco.exe=" + Gco);
                Feeds.Make(service.Feed, "ITS_SB_Edge", "1.0.0.1", tags: "System", files: new[] { "gco/runtimes/FixedVersionEdge/msedgewebview2.exe", "gco/runtimes/win-x86/native/WebView2Loader.dll" });
                // The first query after the packages appear still answers false; polling then
                // waits for true and for the runtime file to arrive.
                Assert.Equal("false", service.Get("Status/GCOStatus"));
                ServiceInstance.WaitFor(() => service.Get("Status/GCOStatus") == "true", "the GCO to be fetched");
                ServiceInstance.WaitFor(() => File.Exists(Path.Combine(service.Install, "gco", "runtimes", "win-x86", "native", "WebView2Loader.dll")), "the Edge runtime");
            }
        }
    }

    public class UpdateRuleTests
    {
        /// <summary>
        /// The private static timer that SetTimer fills; FirstTick disposes and clears it so no
        /// real tick fires.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TimerField = typeof(Updater).GetField("_updateTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        /// <summary>
        /// Returns the first interval in milliseconds that SetTimer picks for the given interval
        /// and time of day. UpdateFirst is reset beforehand and left as SetTimer sets it, and
        /// SetTimer runs on an Updater made without its constructor.
        /// </summary>
        private static double FirstTick(TimeSpan interval, TimeSpan time)
        {
            // Touching InProcess.Feed runs its static setup, so ConfigManager.Instance is loaded
            // before use.
            Assert.NotNull(InProcess.Feed);
            ConfigManager.Instance.UpdateSettings = new Scheduling { AutoUpdate = true, UpdateInterval = interval, UpdateTime = time };
            Updater.UpdateFirst = false;
            InProcess.Call(typeof(Updater), "SetTimer", System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Updater)));
            var timer = (Timer)TimerField.GetValue(null);
            timer.Dispose();
            TimerField.SetValue(null, null);
            return timer.Interval;
        }

        [Fact]
        public void FirstScheduledTickIsAlignedToTheUpdateTime()
        {
            var lateTime = new TimeSpan(23, 59, 59);
            var earlyTime = new TimeSpan(0, 0, 1);
            // Returns within a minute of midnight, where 23:59:59 today or 00:00:01 would be too
            // close to measure.
            if (DateTime.Now.TimeOfDay >= lateTime.Add(TimeSpan.FromMinutes(-1)) || DateTime.Now.TimeOfDay <= TimeSpan.FromMinutes(1))
            {
                return;
            }
            // With a daily interval and 23:59:59, the first tick is the time left until 23:59:59
            // today, within 5 seconds, and UpdateFirst becomes true.
            Assert.InRange(FirstTick(TimeSpan.FromDays(1), lateTime) - (DateTime.Today + lateTime - DateTime.Now).TotalMilliseconds, -5000, 5000);
            Assert.True(Updater.UpdateFirst);
            // With a two-day interval and 00:00:01, the first tick lands at 00:00:01 two days from
            // today; at 10:00 that is 38 hours and 1 second away.
            Assert.InRange(FirstTick(TimeSpan.FromDays(2), earlyTime) - (DateTime.Today.AddDays(2) + earlyTime - DateTime.Now).TotalMilliseconds, -5000, 5000);
            // An interval under a day ignores the time: the first tick is the interval itself, 6
            // hours = 21,600,000 ms, and UpdateFirst stays false.
            Assert.Equal(TimeSpan.FromHours(6).TotalMilliseconds, FirstTick(TimeSpan.FromHours(6), earlyTime));
            Assert.Equal(TimeSpan.FromHours(6).TotalMilliseconds, FirstTick(TimeSpan.FromHours(6), TimeSpan.Zero));
            Assert.False(Updater.UpdateFirst);
        }

        [Fact]
        public void UpdatesPutTheSystemPackagesLastAndSkipRequiredOnesOnLanClients()
        {
            foreach (var id in new[] { "Compass", "ObvorixUpdateService", "UZExam" })
            {
                Feeds.Make(InProcess.Feed, id, "2.0.0");
            }
            // Gives the private MigratePackages the 1.0.0 versions as installed, so the feed's
            // 2.0.0 versions count as updates.
            InProcess.Call(typeof(InternetNugetManager), "MigratePackages", null, new Dictionary<string, string> { ["Compass"] = "1.0.0", ["ObvorixUpdateService"] = "1.0.0", ["UZExam"] = "1.0.0" }, false);
            // The exam comes first and the two System ids last, with ObvorixUpdateService before
            // Compass.
            Assert.Equal(new[] { "UZExam", "ObvorixUpdateService", "Compass" }, new PackagesModule().GetAllUpdates().Select(package => package.Id));

            Feeds.Make(InProcess.Feed, "RequiredZ", "1.0.0", tags: "Required");
            // A Required-tagged package appears in the required list while the machine is not a
            // LAN client.
            Assert.Contains(InternetNugetManager.GetRequiredUpdates, package => package.Id == "RequiredZ");
            var lan = ConfigManager.Instance.LANConfiguration;
            // As a LAN client the required list is empty; finally restores the original LAN
            // configuration because ConfigManager.Instance is shared by every in-process test.
            ConfigManager.Instance.LANConfiguration = new LANConfig { LANType = LanType.Client };
            try
            {
                Assert.Empty(InternetNugetManager.GetRequiredUpdates);
            }
            finally
            {
                ConfigManager.Instance.LANConfiguration = lan;
            }
        }
    }
}
