/*
 * Checks the service's file-serving, size, language, drive, network, file-version, Inco-helper and
 * export/import endpoints against a feed that has one System package and one exam. RawStatus
 * writes an HTTP request by hand over TCP and returns the status code from the first response
 * line. The export/import fact starts a second, empty service beside the fixture's and moves
 * packages between them through a folder. FolderRuleTests checks in process that three
 * folder-containment helpers agree on the same cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelvoTia.Tests
{
    /// <summary>
    /// Unlike ExamFeedService, this fixture does not wait for a log line in its constructor.
    /// </summary>
    public class FileService : StartedService
    {
        public FileService() : base(feed =>
        {
            Feeds.Make(feed, "Compass", "1.0.0.9", tags: "System", files: "Compass.txt");
            Feeds.Make(feed, "FExam", "1.0.0", files: "Exams/FExam/f/f.txt");
        })
        {
        }
    }

    public class FileTests : IClassFixture<FileService>
    {
        private readonly ServiceInstance _service;

        public FileTests(FileService fixture)
        {
            _service = fixture.Service;
        }

        /// <summary>Sends the path exactly as written, escapes included.</summary>
        private int RawStatus(string path)
        {
            // Connects to the port taken from the service URL.
            using (var client = new TcpClient("localhost", new Uri(_service.Url).Port))
            {
                var stream = client.GetStream();
                // Connection: close makes the server end the response, and ReadLine reads the
                // status line, such as "HTTP/1.1 404 Not Found", whose second space-separated
                // field is parsed.
                var request = Encoding.ASCII.GetBytes("GET /" + path + " HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                return int.Parse(new StreamReader(stream).ReadLine().Split(' ')[1]);
            }
        }

        [Fact]
        public void FilesAreServedFromTheirFoldersOnly()
        {
            File.WriteAllText(Path.Combine(_service.Install, "SoftwareUpdate", "notes.txt"), "hello");
            File.WriteAllText(Path.Combine(_service.Install, "SoftwareUpdate", "catalog.xml"), "<catalog/>");
            File.WriteAllText(Path.Combine(_service.Install, "Data", "SoftwareManifest.xml"), "<manifest/>");

            Assert.Equal("hello", _service.Get("SoftwareUpdate/notes.txt"));
            // catalog.xml is reached without its extension, and the SoftwareManifest route reads
            // from the Data folder.
            Assert.Equal("<catalog/>", _service.Get("SoftwareUpdate/catalog"));
            Assert.Equal("<manifest/>", _service.Get("SoftwareManifest/SoftwareManifest"));
            // Percent-encoded "../" segments that would climb out of a served folder must get 404
            // on all three routes.
            Assert.Equal(404, RawStatus("SoftwareUpdate/..%2F..%2F..%2F..%2F..%2Fetc%2Fpasswd"));
            Assert.Equal(404, RawStatus("SoftwareManifest/..%2FLogs%2FPelvoTia.log"));
            Assert.Equal(404, RawStatus("FileSize/..%2FData%2FSoftwareManifest"));

            // The sizes are the file lengths in bytes: "<manifest/>" has 11 characters and
            // "<catalog/>" has 10.
            Assert.Equal("{\"Data\":11}", _service.Get("FileSize/SoftwareManifest"));
            Assert.Equal("{\"Data\":10}", _service.Get("FileSize/catalog"));
            Assert.Equal("{\"Data\":\"en-US\"}", _service.Get("Language"));
            // The api/v2 route wraps the same value in "d" instead of "Data".
            Assert.Equal("{\"d\":\"en-US\"}", _service.Get("api/v2/Language"));
            Assert.Equal("{\"Data\":\"False\"}", _service.Get("ServerIsUpdating"));
        }

        [Fact]
        public void DrivesAndNetworkAreDescribed()
        {
            // The drive list must include the Unix root.
            Assert.Contains("/", JArray.Parse(_service.Get("Status/drives")).Select(drive => (string)drive["_name"]));
            var network = JObject.Parse(_service.Get("Status/network"));
            var addresses = network["ipAddresses"].Select(address => (string)address).ToList();
            // The host name comes last in ipAddresses, and the first address is reported as
            // primaryIp.
            Assert.Equal(Dns.GetHostName(), addresses.Last());
            Assert.Equal(addresses.First(), (string)network["primaryIp"]);
        }

        [Fact]
        public void FileVersionIsReadFromTheNamedFile()
        {
            // Converts the assembly's CodeBase URI to a local file path before sending it.
            var exe = new Uri(typeof(Updater).Assembly.CodeBase).LocalPath;
            Assert.Equal("1.0.0.0", _service.Post("Packages/getfileversion", "\"" + exe + "\""));
        }

        [Fact]
        public void IncoHelperIsUnpackedRunAndRemoved()
        {
            _service.WaitForLog("Inco Process complete");
            var log = _service.Log;
            // The log must show the helper starting, writing, and completing in that order.
            Assert.True(log.IndexOf("Starting noinco") < log.IndexOf("Wrote ") && log.IndexOf("Wrote ") < log.IndexOf("Inco Process complete"));
            Assert.Contains("IncoProcess stand-in ran", _service.Output.ToString());
            // Cleanup happens after the completion log line, so the removal of the unpacked folder
            // and the zip is polled rather than checked once.
            ServiceInstance.WaitFor(() => !Directory.Exists(Path.Combine(_service.Install, "Data", "Inco")) && !File.Exists(Path.Combine(_service.Install, "Data", "Inco.zip")), "the Inco files to go");
        }

        [Fact]
        public void UpdatesAreExportedToAFolderAndImportedFromIt()
        {
            var folder = Path.Combine(_service.Root, "usb");
            // A second service with no downloads. Its export answers false.
            using (var empty = new ServiceInstance().Start())
            {
                Assert.Equal("false", empty.Post("Packages/exportupdates", "\"" + folder + "\""));

                _service.Post("Packages/downloadWait", ExamFeedService.DownloadBody("FExam", "Compass"));
                Assert.Equal("true", _service.Post("Packages/exportupdates", "\"" + folder + "\""));
                Assert.True(File.Exists(Path.Combine(folder, "SoftwareUpdate", "FExam.1.0.0", "FExam.1.0.0.nupkg")));
                // The exam package is exported, but the System package Compass is not.
                Assert.False(Directory.Exists(Path.Combine(folder, "SoftwareUpdate", "Compass.1.0.0.9")));
                var blocked = Path.Combine(_service.Root, "blocked");
                // A file stands at the target path, so the export there fails.
                File.WriteAllText(blocked, "");
                Assert.Equal("false", _service.Post("Packages/exportupdates", "\"" + blocked + "\""));

                // Compass is copied into the folder by hand. After import, the exam is installed
                // and extracted, but Compass's content is not extracted into the install folder.
                File.Copy(Path.Combine(_service.Install, "SoftwareUpdate", "Compass.1.0.0.9", "Compass.1.0.0.9.nupkg"), Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "SoftwareUpdate", "Compass.1.0.0.9")).FullName, "Compass.1.0.0.9.nupkg"));
                Assert.Equal("true", empty.Post("Packages/importupdates", "\"" + folder + "\""));
                Assert.True(File.Exists(Path.Combine(empty.Install, "SoftwareUpdate", "FExam.1.0.0", "FExam.1.0.0.nupkg")));
                Assert.True(File.Exists(Path.Combine(empty.Install, "Exams", "FExam", "f", "f.txt")));
                Assert.False(File.Exists(Path.Combine(empty.Install, "Compass.txt")));
            }
        }
    }

    public class FolderRuleTests
    {
        [Fact]
        public void PathsCountAsInsideAFolderOnlyBelowIt()
        {
            // The folder need not exist. The checks compare paths only.
            var root = Path.Combine(Path.GetTempPath(), "root");
            // Each of the three helpers, taking (folder, path), must give the same answers.
            foreach (var check in new[] { (typeof(FileModule), "IsUnderFolder"), (typeof(PackagesModule), "IsUnderFolder"), (typeof(Updater).Assembly.GetType("PelvoTia.CertiNuPackageManager"), "IsInsideFolder") })
            {
                Func<string, bool> inside = path => (bool)InProcess.Call(check.Item1, check.Item2, null, root, path);
                Assert.True(inside(Path.Combine(root, "a", "b.txt")));
                // A ".." that leads back out of root counts as outside. A sibling such as "root2"
                // that merely shares the prefix is outside too. A path that differs from root only
                // in case counts as inside.
                Assert.False(inside(Path.Combine(root, "..", "b.txt")));
                Assert.False(inside(root + "2" + Path.DirectorySeparatorChar + "b.txt"));
                Assert.True(inside(Path.Combine(root.ToUpperInvariant(), "b.txt")));
            }
            // Extracting an entry named "../outside.txt" must be refused with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => InProcess.Call(typeof(Updater).Assembly.GetType("PelvoTia.CertiNuPackageManager"), "GetExtractedFilePath", null, root, "../outside.txt"));
        }
    }
}
