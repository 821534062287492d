/*
 * Runs a LAN host service and a client service against each other and checks the host's OData
 * feed, its update flag and the client's installs from it. It then checks in process how feed
 * entries are written and how a client compares host and local versions. Lan returns a settings
 * edit that sets the LAN type, the loopback server address and the port, and optionally the update
 * interval. The host uses type 1 and the client type 2, and edits are chained with +. A background
 * HttpListener plays the host's metrics server and records the host's ServerIsUpdating answer at
 * each upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using NuGet;
using Obvorix.Common;
using Obvorix.Data;
using Obvorix.Data.Enums;
using Xunit;

namespace PelvoTia.Tests
{
    public class LanTests
    {
        /// <summary>
        /// Returns a delegate so it can be combined with other settings edits through +, and every
        /// combined edit runs.
        /// </summary>
        private static Action<JObject> Lan(int type, int port, string interval = null) => settings =>
        {
            settings["LANConfiguration"] = new JObject { ["LANType"] = type, ["LANServerAddress"] = "127.0.0.1", ["LANServerPort"] = port };
            // Assumes the settings already contain UpdateSettings.
            if (interval != null) settings["UpdateSettings"]["UpdateInterval"] = interval;
        };

        [Fact]
        public void HostServesItsPackagesAndAClientInstallsThemFromIt()
        {
            var port = ServiceInstance.FreePort();
            // The same port is given to both services through Lan, so this is where the host
            // serves its feed and where the client fetches from.
            var feedUrl = "http://127.0.0.1:" + port + "/api/v2";
            var web = new WebClient();
            // The host's metrics server notes whether the host says it is updating when it uploads.
            var updatingAtUpload = new List<string>();
            var metrics = new HttpListener();
            var metricsUrl = "http://localhost:" + ServiceInstance.FreePort() + "/";
            metrics.Prefixes.Add(metricsUrl);
            metrics.Start();
            // For each request to the metrics listener, reads the host's ServerIsUpdating and
            // records it, then closes the response. GetContext throws once metrics.Stop runs,
            // which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = metrics.GetContext();
                        lock (updatingAtUpload) updatingAtUpload.Add(new WebClient().DownloadString(feedUrl + "/ServerIsUpdating"));
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            // Points the host's ConsoleAPIUrl at the metrics listener, so its uploads reach the
            // thread above.
            using (var host = new ServiceInstance(Lan(1, port) + (settings => settings["ServerUrls"]["ConsoleAPIUrl"] = metricsUrl)))
            using (var client = new ServiceInstance(Lan(2, port, "00:00:02")))
            {
                Feeds.Make(host.Feed, "ITS_SB", "1.0.0.1", tags: "System", files: "gco/gco.txt");
                Feeds.Make(host.Feed, "Shared", "1.0.0");
                Feeds.Make(host.Feed, "ExamA", "1.0.0", dependencies: "Shared:1.0.0", files: "Exams/ExamA/a/b.txt");
                Feeds.Make(host.Feed, "ExamB", "1.0.0", dependencies: "Shared:1.0.0");
                // The client starts first and must log that it cannot reach the host before the
                // host starts.
                client.Start();
                client.WaitForLog("Unable to connect to server. Can not update at this time.");
                host.Start();
                host.WaitForLog("Updated the package hashes.");
                Assert.Contains("listening to:", host.Log);
                host.Post("Packages/downloadWait", ExamFeedService.DownloadBody("ExamA"));
                // The host installs the System package's content but does not extract ExamA into
                // Exams.
                Assert.True(File.Exists(Path.Combine(host.Install, "gco", "gco.txt")));
                Assert.False(Directory.Exists(Path.Combine(host.Install, "Exams", "ExamA")));

                Assert.Contains("<collection href=\"Packages\">", web.DownloadString(feedUrl));
                Assert.Contains("FindPackagesById", web.DownloadString(feedUrl + "/$metadata"));
                var packages = XDocument.Parse(web.DownloadString(feedUrl + "/packages"));
                // The package list shows only what the host has downloaded, so ExamB is missing.
                Assert.Equal(new[] { "ExamA", "ITS_SB", "Shared" }, packages.Root.Elements().Where(e => e.Name.LocalName == "entry").Select(e => e.Elements().First(t => t.Name.LocalName == "title").Value).OrderBy(id => id));
                var examB = web.DownloadString(feedUrl + "/FindPackagesById()?id='ExamB'");
                // Looking ExamB up by id still finds it, with its dependency written as a
                // minimum-version range.
                Assert.Contains("<d:Dependencies>Shared:[1.0.0, ):</d:Dependencies>", examB);
                // A requested package that fails to download leaves the host not updating.
                File.WriteAllText(Path.Combine(host.Feed, "Broken.1.0.0.nupkg"), "not a package");
                // Requesting a package that fails to download must still leave ServerIsUpdating
                // False, as checked below.
                web.DownloadString(feedUrl + "/FindPackagesById()?id='Broken'");
                File.Delete(Path.Combine(host.Feed, "Broken.1.0.0.nupkg"));
                // ExamA at 0.9.0 has a newer version and is listed. Shared at 1.0.0 is current and
                // is not.
                var updates = web.DownloadString(feedUrl + "/GetUpdates()?packageIds='ExamA|Shared'&versions='0.9.0|1.0.0'");
                Assert.Contains("<title>ExamA</title>", updates);
                Assert.DoesNotContain("<title>Shared</title>", updates);
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.Install, "SoftwareUpdate", "ExamA.1.0.0", "ExamA.1.0.0.nupkg")), web.DownloadData(feedUrl + "/package/ExamA/1.0.0"));
                Assert.Contains("ExamB", JArray.Parse(web.DownloadString(feedUrl + "/AllPackages")).Select(package => (string)package["Id"]));
                Assert.Equal("{\"d\":\"en-US\"}", web.DownloadString(feedUrl + "/Language"));
                Assert.Equal("{\"d\":\"False\"}", web.DownloadString(feedUrl + "/ServerIsUpdating"));
                Assert.Equal("http://127.0.0.1:" + port, (string)JObject.Parse(host.Get("LANConfig"))["ClientUrl"]);

                var examA = Path.Combine(client.Install, "Exams", "ExamA", "a", "b.txt");
                // Polls until the client reports updatelan true and both exams are extracted from
                // the host.
                ServiceInstance.WaitFor(() => client.Get("Packages/updatelan") == "true" && File.Exists(examA) && File.Exists(Path.Combine(client.Install, "Exams", "ExamB", "ExamB.txt")), "the client's install");
                // A second updatelan once everything is present must not install anything more.
                var installs = ServiceInstance.Count(client.Log, "Installing new package");
                Assert.Equal("true", client.Get("Packages/updatelan"));
                Assert.Equal(installs, ServiceInstance.Count(client.Log, "Installing new package"));
                Assert.Contains("ExamB", client.Get("Packages/downloaded"));

                File.Delete(Path.Combine(host.Feed, "ExamA.1.0.0.nupkg"));
                Feeds.Make(host.Feed, "ExamA", "1.1.0", dependencies: "Shared:1.0.0", files: "Exams/ExamA/a/b.txt");
                // Clears earlier samples so that only uploads from this update are checked.
                lock (updatingAtUpload) updatingAtUpload.Clear();
                host.Post("Packages/update", "");
                lock (updatingAtUpload) Assert.Contains("{\"d\":\"True\"}", updatingAtUpload);
                Assert.Contains("<d:Version>1.1.0</d:Version>", web.DownloadString(feedUrl + "/FindPackagesById()?id='ExamA'"));
                // The client picks up 1.1.0 on its own interval and rewrites ExamA's content.
                ServiceInstance.WaitFor(() => client.Get("Packages/updatelan") == "true" && File.Exists(examA) && ServiceInstance.ReadShared(examA).StartsWith("ExamA 1.1.0"), "the client's update");
            }
            metrics.Stop();
        }
    }

    public class LanRuleTests
    {
        /// <summary>
        /// Builds a package whose dependencies are joined with "|".
        /// </summary>
        private static IPackage WithDependencies(string id, params string[] dependencies) => new DataServicePackage
        {
            Id = id,
            Version = "1.0.0",
            Dependencies = string.Join("|", dependencies)
        };

        [Fact]
        public void FeedEntriesCarryTheRecordedHashTheVersionAndTheDependencies()
        {
            Assert.NotNull(InProcess.Feed);
            var module = new LANModule();
            // "A:1.0" and "B:2.0" become minimum-version ranges joined with "|". Y, with no
            // dependencies, adds nothing, so a list of only Y gives "".
            Assert.Equal("A:[1.0, ):|B:[2.0, ):", module.AddDependencies(new List<IPackage> { WithDependencies("X", "A:1.0", "B:2.0"), WithDependencies("Y") }));
            Assert.Equal("", module.AddDependencies(new List<IPackage> { WithDependencies("Y") }));

            var file = Feeds.Make(InProcess.Feed, "FeedEntry", "1.2.0");
            var package = new ZipPackage(file);
            XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";
            var entry = XDocument.Parse(module.ToOData(package));
            Assert.Equal("1.2.0", entry.Descendants(d + "Version").Single().Value);
            // With no recorded download, the entry's hash is the package's own SHA512 hash.
            Assert.Equal(package.GetHash("SHA512"), entry.Descendants(d + "PackageHash").Single().Value);

            PackageUtilities.PackageDownloadStatistics.Add(new DownloadedPackage { PackageID = "FeedEntry", History = new List<DownloadedPackageHistory> { new DownloadedPackageHistory { Version = "1.2.0", Hash = "recorded" } } });
            // Once a history entry for that id and version holds a hash, the entry uses it
            // instead.
            Assert.Equal("recorded", XDocument.Parse(module.ToOData(package)).Descendants(d + "PackageHash").Single().Value);
        }

        [Fact]
        public void ClientSkipsAHostPackageItHasAtTheSameOrANewerVersion()
        {
            // The host's version is the PackageInfo and the local copy is the IPackage.
            Func<string, string, bool> present = (hostVersion, localVersion) => (bool)InProcess.Call(typeof(PackagesModule), "ArePackagesTheSame", new PackagesModule(),
                new PackageInfo { Id = "P", Version = new SemanticVersion(hostVersion) }, InProcess.Package("P", localVersion));

            // A local copy at the same or a newer version counts as present. An older one does
            // not. The id comparison is case-sensitive, so "p" against "P" gives false.
            Assert.True(present("1.0.0", "1.0.0"));
            Assert.True(present("1.0.0", "1.1.0"));
            Assert.False(present("1.1.0", "1.0.0"));
            Assert.False((bool)InProcess.Call(typeof(PackagesModule), "ArePackagesTheSame", new PackagesModule(),
                new PackageInfo { Id = "p", Version = new SemanticVersion("1.0.0") }, InProcess.Package("P", "1.0.0")));
        }
    }
}
