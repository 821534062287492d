/*
 * Exercises the running service's exam-package endpoints against a local feed that is built once
 * per test class: download with dependencies, status and size reports, install and update checks,
 * reinstall, removal, and dependencies gated by registry data. ExamFeedService builds the feed in
 * its base-constructor callback, waits for the service's first required update, and supplies a
 * polling helper and the JSON body the download endpoints take. All facts in ExamPackageTests
 * share one fixture, so each fact works on its own family of exams (P/Q, E, F, G/H, C) and one
 * fact's downloads do not change another's expectations. ExamPackageRuleTests calls package rules
 * in process, some of them by member name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet;
using Xunit;

namespace PelvoTia.Tests
{
    /// <summary>
    /// Fixture whose feed holds every package the facts below download. Dependencies are written as
    /// comma-separated "id:version" pairs, and files as paths inside the package.
    /// </summary>
    public class ExamFeedService : StartedService
    {
        public ExamFeedService() : base(feed =>
        {
            // Shared carries a file under Exams/Shared, so extraction must put it at
            // Exams/Shared/lib/common.txt, which the first fact checks.
            Feeds.Make(feed, "Shared", "1.0.0", files: "Exams/Shared/lib/common.txt");
            Feeds.Make(feed, "DepA", "1.0.0");
            Feeds.Make(feed, "ExamA", "1.0.0", dependencies: "Shared:1.0.0,DepA:1.0.0", files: new[] { "Exams/ExamA/forms/a/form1.txt", "Exams/ExamA/forms/b/form2.txt" });
            Feeds.Make(feed, "ExamB", "1.0.0", dependencies: "Shared:1.0.0", files: "Exams/ExamB/x/y/z.txt");
            // The only package tagged System here, with a four-part version.
            Feeds.Make(feed, "ITS_SB", "1.0.0.1", tags: "System", files: "gco/readme.txt");
            // ExamE and ExamF belong to separate facts, so installing one does not change the
            // other's update checks.
            foreach (var id in new[] { "ExamE", "ExamF" }) Feeds.Make(feed, id, "1.0.0", dependencies: "Shared:1.0.0");
            Feeds.Make(feed, "SharedPlus", "1.0.0");
            Feeds.Make(feed, "ExamF.Extra", "1.0.0");
            Feeds.Make(feed, "SharedPQ", "1.0.0");
            // ExamP and ExamQ share SharedPQ, so downloading ExamQ can be shown to shrink ExamP's
            // reported size to its own package.
            foreach (var id in new[] { "ExamP", "ExamQ" }) Feeds.Make(feed, id, "1.0.0", dependencies: "SharedPQ:1.0.0");
            Feeds.Make(feed, "SharedGH", "1.0.0");
            // OnlyG is needed only by ExamG, while SharedGH is shared with ExamH. Removing ExamG
            // must delete the first and keep the second.
            Feeds.Make(feed, "OnlyG", "1.0.0", files: "Exams/OnlyG/deep/g.txt");
            Feeds.Make(feed, "ExamG", "1.0.0", dependencies: "SharedGH:1.0.0,OnlyG:1.0.0");
            Feeds.Make(feed, "ExamH", "1.0.0", dependencies: "SharedGH:1.0.0");
            // The summary "Browser" is the same word as the Type in the registry data that the
            // registry fact sends with ExamC.
            Feeds.Make(feed, "BrowserDep", "1.0.0", summary: "Browser");
            Feeds.Make(feed, "ExamC", "1.0.0", dependencies: "BrowserDep:1.0.0,Shared:1.0.0");
        })
        {
            // Every fact in the class runs only after this log line, so the startup update cannot
            // overlap a fact's downloads.
            Service.WaitForLog("Completed required updates.");
        }

        /// <summary>
        /// Polls Status/currentDownload until the service is idle and every named exam appears in
        /// CompletedExams, then returns the last status it read. With no exams, All is true, so it
        /// waits only for idle.
        /// </summary>
        public JObject WaitForDownloads(params string[] exams)
        {
            JObject status = null;
            ServiceInstance.WaitFor(() =>
            {
                status = JObject.Parse(Service.Get("Status/currentDownload"));
                // Both conditions are needed, because idle alone can be observed before a batch
                // that was just posted has started.
                return !(bool)status["IsDownloading"] && exams.All(exam => status["CompletedExams"].Any(done => (string)done == exam));
            }, "downloads of " + string.Join(",", exams));
            return status;
        }

        /// <summary>
        /// Produces {"Packages":[...],"IsDiagnostics":false,"Extract":true}. Extract is true so
        /// that the facts can look for unpacked files under the install folder.
        /// </summary>
        public static string DownloadBody(params string[] exams) =>
            JsonConvert.SerializeObject(new { Packages = exams, IsDiagnostics = false, Extract = true });
    }

    public class ExamPackageTests : IClassFixture<ExamFeedService>
    {
        private readonly ExamFeedService _fixture;
        private readonly ServiceInstance _service;

        public ExamPackageTests(ExamFeedService fixture)
        {
            _fixture = fixture;
            _service = fixture.Service;
        }

        /// <summary>
        /// Root of the extracted exam content inside the fixture's install folder.
        /// </summary>
        private string Exams => Path.Combine(_service.Install, "Exams");

        [Fact]
        public void DownloadExtractsExamsWithDependenciesAndKeepsTheirHistory()
        {
            // ExamA is still NotDownloaded here because no other fact downloads it.
            var before = JObject.Parse(_service.Get("Status/examPackageStatuses/ExamA,ExamB"));
            var examA = before["ExamStatuses"].First(status => (string)status["MetaPackageID"] == "ExamA");
            Assert.Equal("NotDownloaded", (string)examA["CurrentStatus"]);
            var downloaded = JsonConvert.DeserializeObject<List<string>>(_service.Get("Packages/downloaded"));
            // The expected size is the sum of the .nupkg lengths of ExamA, DepA and Shared,
            // leaving out any that are already downloaded. Shared may already have been pulled in
            // by another fact through the shared fixture, and in that case only ExamA and DepA
            // count.
            var size = new[] { "ExamA", "DepA", "Shared" }.Where(id => !downloaded.Contains(id)).Sum(id => new FileInfo(Path.Combine(_service.Feed, id + ".1.0.0.nupkg")).Length);
            Assert.Equal(size, (long)examA["DownloadSize"]);

            // The download endpoint answers at once with a JSON string and runs the batch in the
            // background, hence the wait that follows.
            Assert.Equal("\"Downloading Packages\"", _service.Post("Packages/download", ExamFeedService.DownloadBody("ExamA", "ExamB")));
            var status = _fixture.WaitForDownloads("ExamA", "ExamB");
            Assert.True((bool)status["HasCompleted"]);

            Assert.True(File.Exists(Path.Combine(Exams, "ExamA", "forms", "b", "form2.txt")));
            Assert.True(File.Exists(Path.Combine(Exams, "ExamB", "x", "y", "z.txt")));
            Assert.True(File.Exists(Path.Combine(Exams, "Shared", "lib", "common.txt")));
            // The downloaded package is also kept under SoftwareUpdate/<id>.<version>/.
            Assert.True(File.Exists(Path.Combine(_service.Install, "SoftwareUpdate", "ExamB.1.0.0", "ExamB.1.0.0.nupkg")));

            // The history file is a JSON array with one entry per PackageID, each with a History
            // list. Last() takes the newest record for ExamB.
            var history = JArray.Parse(File.ReadAllText(Path.Combine(_service.Install, "Data", "DownloadHistory.json")));
            var examB = (JObject)history.Single(package => (string)package["PackageID"] == "ExamB")["History"].Last();
            Assert.Equal("1.0.0", (string)examB["Version"]);
            Assert.True((double)examB["SizeInMB"] > 0);
            Assert.False(string.IsNullOrEmpty((string)examB["Hash"]));
            foreach (var time in new[] { "DownloadStartTime", "DownloadEndTime", "ExtractionStartTime", "ExtractionEndTime" })
            {
                Assert.NotEqual(JTokenType.Null, examB[time].Type);
            }

            var statuses = JObject.Parse(_service.Get("Status/examPackageStatuses/ExamA,ExamB"));
            Assert.All(statuses["ExamStatuses"], exam => Assert.Equal("Downloaded", (string)exam["CurrentStatus"]));
            Assert.Contains("ExamB", JsonConvert.DeserializeObject<List<string>>(_service.Get("Packages/downloaded")));
            // At least, not exactly, three, because other facts sharing the service may have
            // extracted more.
            Assert.True((int)JObject.Parse(_service.Get("Status/packages"))["Extracted"] >= 3);
            // A finished batch must also have triggered the console's download-complete request.
            Assert.Contains("GET console/downloadcomplete", StandIn.Received);
        }

        [Fact]
        public void DownloadWaitAnswersPerPackageAndTheExamStatusesFollowIt()
        {
            // Re-fetches the statuses on every call, so each assertion below sees the state after
            // the preceding step.
            Func<string, JToken> status = exam => JObject.Parse(_service.Get("Status/examPackageStatuses/ExamP,ExamQ"))["ExamStatuses"].First(exam0 => (string)exam0["MetaPackageID"] == exam);
            Assert.Equal("NotDownloaded", (string)status("ExamQ")["CurrentStatus"]);

            // downloadWait blocks until the batch ends and answers with an object keyed by each
            // requested name. The unknown NoSuchExam in the same batch must not stop ExamQ from
            // succeeding with ErrorCode 0.
            var results = JObject.Parse(_service.Post("Packages/downloadWait", ExamFeedService.DownloadBody("ExamQ", "NoSuchExam")));
            Assert.Equal(0, (int)results["ExamQ"]["StatusInfo"]["ErrorCode"]);
            // A package made without a files argument is checked at Exams/<id>/<id>.txt.
            Assert.True(File.Exists(Path.Combine(Exams, "ExamQ", "ExamQ.txt")));
            Assert.Equal("Downloaded", (string)status("ExamQ")["CurrentStatus"]);
            // Once an exam is downloaded it has nothing left to fetch, so its size is 0. ExamP's
            // size now equals only its own package, because SharedPQ came in with ExamQ.
            Assert.Equal(0, (long)status("ExamQ")["DownloadSize"]);
            Assert.Equal(new FileInfo(Path.Combine(_service.Feed, "ExamP.1.0.0.nupkg")).Length, (long)status("ExamP")["DownloadSize"]);
        }

        [Fact]
        public void InstalledExamIsReportedAndANewerFeedVersionIsAnUpdate()
        {
            _service.Post("Packages/downloadWait", ExamFeedService.DownloadBody("ExamE"));
            // isexaminstalled takes a JSON array of ids, while updateexamavailable takes a single
            // JSON string.
            Assert.Equal("true", _service.Post("Packages/isexaminstalled", "[\"ExamE\"]"));
            Assert.Equal("false", _service.Post("Packages/isexaminstalled", "[\"NeverDownloaded\"]"));
            Assert.Equal("false", _service.Post("Packages/updateexamavailable", "\"ExamE\""));

            // Replacing the 1.0.0 package in the feed with 1.1.0 is what turns the update check to
            // true.
            File.Delete(Path.Combine(_service.Feed, "ExamE.1.0.0.nupkg"));
            Feeds.Make(_service.Feed, "ExamE", "1.1.0", dependencies: "Shared:1.0.0");
            Assert.Equal("true", _service.Post("Packages/updateexamavailable", "\"ExamE\""));
        }

        [Fact]
        public void ReinstallExamPutsBackDeletedContentAndLeavesOtherPackages()
        {
            // SharedPlus and ExamF.Extra are downloaded alongside ExamF. ExamF.Extra's id begins
            // with "ExamF", yet a reinstall of ExamF must leave it installed.
            _service.Post("Packages/downloadWait", ExamFeedService.DownloadBody("ExamF", "SharedPlus", "ExamF.Extra"));
            var content = Path.Combine(Exams, "ExamF", "ExamF.txt");
            File.Delete(content);

            // The reinstall request is a GET and returns before the work is done. The wait for the
            // file and the wait for the download finishing are both needed before the checks
            // below.
            Assert.Equal("\"Downloading Packages\"", _service.Get("Packages/ReinstallExam/ExamF"));
            ServiceInstance.WaitFor(() => File.Exists(content), "ExamF's content");
            _fixture.WaitForDownloads("ExamF");
            Assert.Equal("true", _service.Post("Packages/isexaminstalled", "[\"SharedPlus\"]"));
            Assert.Equal("true", _service.Post("Packages/isexaminstalled", "[\"ExamF.Extra\"]"));

            // Lookups after the reinstall see the feed as it is now.
            File.Delete(Path.Combine(_service.Feed, "ExamF.1.0.0.nupkg"));
            Feeds.Make(_service.Feed, "ExamF", "1.1.0", dependencies: "Shared:1.0.0");
            Assert.Equal("true", _service.Post("Packages/updateexamavailable", "\"ExamF\""));
        }

        [Fact]
        public void ABatchWithAnExamThatCannotBeInstalledEndsAndTheServiceGoesOn()
        {
            // Uses its own service instead of the shared fixture, because it plants a blocking
            // file in a fresh install folder before the service starts.
            using (var service = new ServiceInstance())
            {
                Feeds.Make(service.Feed, "GoodX", "1.0.0");
                Feeds.Make(service.Feed, "FailX", "1.0.0");
                // A file stands where FailX's folder must go, so every attempt to install it fails.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(service.Install, "Exams")).FullName, "FailX"), "");
                service.Start();
                // The startup update must finish before the batch is posted.
                service.WaitForLog("Update Ended", 2);

                service.Post("Packages/download", ExamFeedService.DownloadBody("GoodX", "FailX"));
                service.WaitForLog("Unable to download or install all system and exam packages", seconds: 180);
                JObject status = null;
                // The assignment inside the lambda keeps the last status polled, so the reports
                // below are read from the idle state.
                ServiceInstance.WaitFor(() => !(bool)(status = JObject.Parse(service.Get("Status/currentDownload")))["IsDownloading"], "the batch to end");
                Func<string, string> state = exam => (string)status["ExamStatusReport"].Single(report => (string)report["MetaPackageID"] == exam)["CurrentStatus"];
                // The batch ends with GoodX installed, while FailX is left at Queued rather than
                // being dropped.
                Assert.Equal("Downloaded", state("GoodX"));
                Assert.Equal("Queued", state("FailX"));
            }
        }

        [Fact]
        public void RemoveUninstallsTheExamAndTheDependenciesNoOtherExamUses()
        {
            _service.Post("Packages/downloadWait", ExamFeedService.DownloadBody("ExamG", "ExamH"));
            Assert.True(File.Exists(Path.Combine(Exams, "OnlyG", "deep", "g.txt")));

            // Send exposes the HTTP status and reason phrase: 202 with "Removing Exam Content",
            // and the removal goes on in the background.
            var answer = _service.Send("POST", "Packages/remove", "[\"ExamG\"]");
            Assert.Equal(202, answer.Status);
            Assert.Equal("Removing Exam Content", answer.Reason);
            JObject status = null;
            // Once Active is false, the status still names Remove as the last operation and counts
            // no exams left in it.
            ServiceInstance.WaitFor(() => !(bool)(status = JObject.Parse(_service.Get("Status/packageOperationStatus")))["Active"], "the removal");
            Assert.Equal("Remove", (string)status["CurrentPackageOperation"]);
            Assert.Equal(0, (int)status["ExamsInCurrentTask"]);

            // ExamG goes away along with OnlyG, which only it used. SharedGH and ExamH stay
            // because ExamH still needs SharedGH.
            Assert.False(Directory.Exists(Path.Combine(Exams, "ExamG")));
            Assert.False(Directory.Exists(Path.Combine(Exams, "OnlyG")));
            Assert.True(File.Exists(Path.Combine(Exams, "SharedGH", "SharedGH.txt")));
            Assert.True(File.Exists(Path.Combine(Exams, "ExamH", "ExamH.txt")));
            var downloaded = JsonConvert.DeserializeObject<List<string>>(_service.Get("Packages/downloaded"));
            Assert.DoesNotContain("ExamG", downloaded);
            Assert.Contains("SharedGH", downloaded);
        }

        [Fact]
        public void ExamWithRegistryDataTakesOnlyTheDependenciesWhoseApplicationIsInstalled()
        {
            // Folder that the registry value will point to as the browser application's install
            // path.
            var application = Directory.CreateDirectory(Path.Combine(_service.Root, "browser")).FullName;
            var registryData = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["proc"] = new[] { new { Type = "Browser", RegData = new[] { new { Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor", Subkey = "InstallPath" } } } }
            });
            // Mono keeps its emulated registry under MONO_REGISTRY_PATH, so this must be set
            // before the key is written for the write to land in the test root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_service.Root, "registry"));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Vendor"))
            {
                key.SetValue("InstallPath", application);
                key.Flush();
            }

            // The requested name is "id|registry data JSON|executable name", and results are keyed
            // by that whole string.
            var exam = "ExamC|" + registryData + "|proc.exe";
            var results = JObject.Parse(_service.Post("Packages/downloadWait", ExamFeedService.DownloadBody(exam)));
            // The registry path resolves but proc.exe does not yet exist in the application
            // folder, so BrowserDep is left out.
            Assert.DoesNotContain("BrowserDep", results[exam]["Data"].Select(package => (string)package["Id"]));

            // Registry data with no entry for the dependency's application skips the dependency.
            var otherExam = "ExamC|" + JsonConvert.SerializeObject(new Dictionary<string, object> { ["proc"] = new[] { new { Type = "Other", RegData = new object[0] } } }) + "|proc.exe";
            results = JObject.Parse(_service.Post("Packages/downloadWait", ExamFeedService.DownloadBody(otherExam)));
            Assert.Equal(0, (int)results[otherExam]["StatusInfo"]["ErrorCode"]);
            Assert.DoesNotContain("BrowserDep", results[otherExam]["Data"].Select(package => (string)package["Id"]));

            // With proc.exe present in the folder the registry names, BrowserDep is included and
            // extracted.
            File.WriteAllText(Path.Combine(application, "proc.exe"), "");
            results = JObject.Parse(_service.Post("Packages/downloadWait", ExamFeedService.DownloadBody(exam)));
            Assert.Contains("BrowserDep", results[exam]["Data"].Select(package => (string)package["Id"]));
            Assert.True(File.Exists(Path.Combine(Exams, "BrowserDep", "BrowserDep.txt")));
        }
    }
}

namespace PelvoTia.Tests
{
    /// <summary>
    /// Calls service code directly in the test process instead of through HTTP.
    /// </summary>
    public class ExamPackageRuleTests
    {
        public ExamPackageRuleTests()
        {
            // Touches InProcess.Feed before any fact runs, and fails at once if it is null.
            Assert.NotNull(InProcess.Feed);
        }

        [Fact]
        public void RemovingKeepsADependencyThatAnExamNotBeingRemovedStillUses()
        {
            // Maps each id to the ids that depend on it.
            var reverseDependencies = new Dictionary<string, List<string>>
            {
                ["Shared"] = new List<string> { "ExamA", "ExamB" },
                ["OnlyA"] = new List<string> { "ExamA" },
                ["ExamA"] = new List<string>(),
                ["ExamB"] = new List<string>(),
                ["Loose"] = new List<string>()
            };
            var toRemove = new List<string> { "ExamA", "Shared", "OnlyA" };
            // Called statically (null instance) with the id, the reverse map and the removal list.
            Func<string, bool> isLocalDependency = id => (bool)InProcess.Call(typeof(InternetNugetManager), "PackageIsLocalDependency", null, id, reverseDependencies, toRemove);

            // Shared is still used by ExamB, which is not being removed, so it is true. OnlyA is
            // used only by ExamA, which is being removed, so it is false. ExamA has no dependents
            // but is in the list, so it is false. Loose has no dependents and is not in the list,
            // so it is true.
            Assert.True(isLocalDependency("Shared"));
            Assert.False(isLocalDependency("OnlyA"));
            Assert.False(isLocalDependency("ExamA"));
            Assert.True(isLocalDependency("Loose"));
        }

        [Fact]
        public void AnExamDownloadsOnlyPackagesNotDownloadedAtTheSameOrANewerVersion()
        {
            Feeds.Make(InProcess.Feed, "VDep", "1.0.0");
            Feeds.Make(InProcess.Feed, "VExam", "1.0.0", dependencies: "VDep:1.0.0");
            // Builds an ExamPackage for VExam against the given downloaded packages and joins the
            // ids it would still fetch.
            Func<IPackage[], string> toDownload = downloaded =>
                string.Join(",", new ExamPackage("VExam", downloaded.ToList()).PackagesToDownload.Select(package => package.Id));

            // Nothing is downloaded, so both are fetched. VDep at 1.0.0 counts as present. VDep at
            // 0.9.0 is older, so it is fetched again. VDep at 2.0.0 and VExam at 1.0.0 leave
            // nothing to fetch.
            Assert.Equal("VDep,VExam", toDownload(new IPackage[0]));
            Assert.Equal("VExam", toDownload(new[] { InProcess.Package("VDep", "1.0.0") }));
            Assert.Equal("VDep,VExam", toDownload(new[] { InProcess.Package("VDep", "0.9.0") }));
            Assert.Equal("", toDownload(new[] { InProcess.Package("VDep", "2.0.0"), InProcess.Package("VExam", "1.0.0") }));

            // Each exam takes the version of a dependency that it pins, whichever one the cache holds.
            foreach (var version in new[] { "1.0.0", "2.0.0", "3.0.0" }) Feeds.Make(InProcess.Feed, "PinDep", version);
            // The bracketed version pins an exact match, so with 1.0.0, 2.0.0 and 3.0.0 in the
            // feed each exam must resolve its own pinned version rather than the newest.
            Feeds.Make(InProcess.Feed, "PinExam1", "1.0.0", dependencies: "PinDep:[1.0.0]");
            Feeds.Make(InProcess.Feed, "PinExam2", "1.0.0", dependencies: "PinDep:[2.0.0]");
            var exams = (List<ExamPackage>)InProcess.Call(typeof(InternetNugetManager), "GetExamPackages", null, new List<string> { "PinExam1", "PinExam2" });
            Assert.Equal(new[] { "1.0.0", "2.0.0" }, exams.Select(exam => exam.ExamPackages.Single(package => package.Id == "PinDep").Version.ToString()));
        }

        [Fact]
        public void HistoryKeepsEachInstalledVersionUntilItIsRemoved()
        {
            // Registers app data for HExam, which the install handlers copy into its history
            // record as AppData.
            InternetNugetManager.AppVersionData["HExam"] = "{}|proc.exe";
            foreach (var version in new[] { "1.0.0", "1.1.0" })
            {
                // The third argument to InProcess.Package becomes the record's Tags ("Exam").
                // Installing two versions gives one record with two history entries in install
                // order.
                var args = new NuGet.PackageOperationEventArgs(InProcess.Package("HExam", version, "Exam"), null, InProcess.Install);
                PackageUtilities.InstallStarted(null, args);
                PackageUtilities.InstallCompleted(null, args);
            }
            var record = PackageUtilities.PackageDownloadStatistics.Single(stat => stat.PackageID == "HExam");
            Assert.Equal("{}|proc.exe", record.AppData);
            Assert.Equal("Exam", record.Tags);
            Assert.Equal(new[] { "1.0.0", "1.1.0" }, record.History.Select(history => history.Version));
            Assert.All(record.History, history => Assert.True(history.DownloadEndTime >= history.DownloadStartTime));

            // Removing one version drops only that history entry and rewrites the history file.
            // Removing the last one drops the whole record.
            PackageUtilities.RemoveCompleted(InProcess.Package("HExam", "1.0.0"));
            Assert.Equal("1.1.0", record.History.Single().Version);
            Assert.Contains("\"1.1.0\"", File.ReadAllText(PackageUtilities.HistoryFile));

            PackageUtilities.RemoveCompleted(InProcess.Package("HExam", "1.1.0"));
            Assert.DoesNotContain(PackageUtilities.PackageDownloadStatistics, stat => stat.PackageID == "HExam");
        }
    }
}
