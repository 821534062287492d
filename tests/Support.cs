using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvoTia.Tests
{
    /// <summary>
    /// One PelvoTia service started as the README starts it, under mono-service in a working
    /// folder of its own, with its own feed folder and settings.
    /// </summary>
    public sealed class ServiceInstance : IDisposable
    {
        /// <summary>
        /// Set by Start; Stop and HasExited read it, and Start can run again after Stop to restart
        /// in the same folders.
        /// </summary>
        private Process _process;

        public ServiceInstance(Action<JObject> configure = null)
        {
            // An 8-character piece of a new GUID keeps the roots of different instances apart.
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelvotia-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
            Feed = Directory.CreateDirectory(Path.Combine(Root, "feed")).FullName;
            Directory.CreateDirectory(Path.Combine(Install, "Data"));
            // The port is chosen now so the URL can go into the settings before the service
            // starts.
            Url = "http://localhost:" + FreePort() + "/";
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConsoleSettings.json")));
            settings["ServerUrls"]["URL_ConsoleUpdateServices"] = Feed;
            settings["ServerUrls"]["UpdateServiceUrl"] = Url;
            settings["ServerUrls"]["ConsoleAPIUrl"] = StandIn.MetricsUrl;
            configure?.Invoke(settings);
            File.WriteAllText(SettingsFile, settings.ToString());
        }

        public string Root { get; }
        public string Feed { get; }
        public string Url { get; }
        /// <summary>
        /// The install folder sits under the root as C:/Obvorix/Compass; the settings, log and
        /// SoftwareUpdate folders are found beneath it.
        /// </summary>
        public string Install => Path.Combine(Root, "C:", "Obvorix", "Compass");
        public string SettingsFile => Path.Combine(Install, "Data", "ConsoleSettings.json");
        public string LogFile => Path.Combine(Install, "Logs", "PelvoTia.log");
        /// <summary>The settings file, read again while the service is rewriting it.</summary>
        public JObject Settings
        {
            get
            {
                JObject settings = null;
                // Retries every 250 ms until the text parses, because a read during a rewrite can
                // see a partial file; after 60 seconds it throws TimeoutException.
                WaitFor(() =>
                {
                    try { settings = JObject.Parse(ReadShared(SettingsFile)); return true; }
                    catch (JsonReaderException) { return false; }
                }, "a whole settings file");
                return settings;
            }
        }
        /// <summary>
        /// Empty until the service creates its log; the file is read with sharing so the service
        /// can keep writing.
        /// </summary>
        public string Log => File.Exists(LogFile) ? ReadShared(LogFile) : "";
        public bool HasExited => _process.HasExited;
        /// <summary>
        /// Collects both stdout and stderr lines from the handlers attached in Start.
        /// </summary>
        public StringBuilder Output { get; } = new StringBuilder();

        public ServiceInstance Start(params string[] args)
        {
            // The service assembly is the one that defines Updater, located from its code base.
            var exe = new Uri(typeof(Updater).Assembly.CodeBase).LocalPath;
            // --no-daemon keeps mono-service in the foreground, so this Process is the service,
            // and -l puts the lock file inside this root. Arguments follow the assembly path,
            // joined by spaces without quoting.
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Root, "PelvoTia.lock") + " " + exe + " " + string.Join(" ", args))
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Turns on Mono's path mapping for the Windows-style paths the service uses.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // InProcess sets this variable in the test process, so it is removed to keep the child
            // from inheriting it.
            info.EnvironmentVariables.Remove("OBVORIX_CONSOLE_LOCATION");
            info.EnvironmentVariables["OBVORIX_CONSOLE_URL"] = StandIn.ConsoleUrl;
            // Each root gets its own Mono registry store.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            _process = Process.Start(info);
            // Handlers are attached before BeginOutputReadLine starts the asynchronous reads, so
            // no line is missed.
            _process.OutputDataReceived += (sender, e) => Output.AppendLine(e.Data);
            _process.ErrorDataReceived += (sender, e) => Output.AppendLine(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Returns only once ServerIsRunning answers 200, polling for up to 60 seconds.
            WaitFor(() => TryGet("ServerIsRunning") != null, "the service to answer: " + Output);
            return this;
        }

        /// <summary>Stops the service as the service manager does, with SIGTERM.</summary>
        public void Stop()
        {
            // Does nothing if the service was never started or has already ended; after the kill
            // command finishes it waits up to 20 seconds for the exit.
            if (_process != null && !_process.HasExited)
            {
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                _process.WaitForExit(20000);
            }
        }

        public void Dispose()
        {
            // If SIGTERM did not end the process within Stop's wait, it is killed outright before
            // the root is deleted; an IOException on deletion is ignored.
            Stop();
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public void WaitForLog(string text, int count = 1, int seconds = 60)
        {
            // count waits for the nth occurrence, for example the second "Update Ended".
            WaitFor(() => Count(Log, text) >= count, "'" + text + "' in the log", seconds);
        }

        public static int Count(string text, string part)
        {
            // Counts non-overlapping occurrences by deleting them: "Update Ended" (12 characters)
            // twice shrinks the text by 24, and 24 / 12 = 2. An empty part makes Replace throw.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        public string Get(string path) => Send("GET", path, null).Body;

        public string Post(string path, string body) => Send("POST", path, body).Body;

        public string TryGet(string path)
        {
            try
            {
                var answer = Send("GET", path, null);
                // Any non-200 answer and any WebException, such as a refused connection before the
                // service listens, give null.
                return answer.Status == 200 ? answer.Body : null;
            }
            catch (WebException)
            {
                return null;
            }
        }

        public HttpAnswer Send(string method, string path, string body)
        {
            // The path is appended to the base URL, which ends in a slash, so paths are given
            // without a leading slash.
            var request = (HttpWebRequest)WebRequest.Create(Url + path);
            request.Method = method;
            // Two minutes, because some routes download and install packages before they answer.
            request.Timeout = 120000;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new HttpAnswer { Status = (int)response.StatusCode, Reason = response.StatusDescription, Headers = response.Headers, Body = reader.ReadToEnd() };
            }
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            // The condition is tested first, so one that already holds returns at once without
            // sleeping.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(250);
            }
        }

        public static string ReadShared(string file)
        {
            // ReadWrite and Delete sharing let the read go ahead while the service has the file
            // open for writing or replaces it.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose; the listener stops before returning, so the port is free
            // at that moment but not reserved.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>A service shared by a test class, started on a feed that the class fills.</summary>
    public abstract class StartedService : IDisposable
    {
        /// <summary>
        /// The feed is filled after its folder exists but before Start, so the first updates see
        /// the packages; construction returns after two "Update Ended" lines.
        /// </summary>
        protected StartedService(Action<string> fillFeed)
        {
            Service = new ServiceInstance();
            fillFeed(Service.Feed);
            Service.Start();
            Service.WaitForLog("Update Ended", 2);
        }

        public ServiceInstance Service { get; }

        public void Dispose() => Service.Dispose();
    }

    public class HttpAnswer
    {
        public int Status { get; set; }
        public string Reason { get; set; }
        public WebHeaderCollection Headers { get; set; }
        public string Body { get; set; }
    }

    /// <summary>The Console and metrics stand-in, run once for all tests.</summary>
    public static class StandIn
    {
        /// <summary>
        /// Lives for the whole test run; its thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        private static readonly global::ConsoleStandIn.Program Instance;

        static StandIn()
        {
            // The console and metrics URLs each get their own free port.
            ConsoleUrl = "http://localhost:" + ServiceInstance.FreePort() + "/";
            MetricsUrl = "http://localhost:" + ServiceInstance.FreePort() + "/";
            Instance = new global::ConsoleStandIn.Program(ConsoleUrl, MetricsUrl);
            new Thread(Instance.Run) { IsBackground = true }.Start();
        }

        public static string ConsoleUrl { get; }
        public static string MetricsUrl { get; }

        /// <summary>
        /// Downloads the whole list again on every read, so each access is a fresh snapshot;
        /// entries take the form "GET console/restartcompass".
        /// </summary>
        public static List<string> Received => JsonConvert.DeserializeObject<List<string>>(new WebClient().DownloadString(ConsoleUrl + "received"));

        public static void SetExamRunning(bool running) => new WebClient().UploadString(ConsoleUrl + "console", running ? "true" : "false");
    }

    /// <summary>Makes packages in a feed folder with NuGet's own PackageBuilder.</summary>
    public static class Feeds
    {
        /// <summary>
        /// Tags are separated by spaces; dependencies are comma-separated id:versionSpec pairs
        /// placed in one set with no target framework. Returns the package path, named
        /// id.version.nupkg.
        /// </summary>
        public static string Make(string feed, string id, string version, string tags = null, string dependencies = null, string summary = null, params string[] files)
        {
            var builder = new PackageBuilder { Id = id, Version = new SemanticVersion(version), Description = id + " description", Summary = summary };
            builder.Authors.Add("tests");
            if (tags != null) foreach (var tag in tags.Split(' ')) builder.Tags.Add(tag);
            if (dependencies != null)
            {
                builder.DependencySets.Add(new PackageDependencySet(null, dependencies.Split(',').Select(dependency =>
                    new PackageDependency(dependency.Split(':')[0], VersionUtility.ParseVersionSpec(dependency.Split(':')[1])))));
            }
            // A file given as "target=source" is copied from the source file.
            foreach (var file in files.DefaultIfEmpty("Exams/" + id + "/" + id + ".txt"))
            {
                var parts = file.Split('=');
                // A plain target gets a new temp file holding the id, version and target, so each
                // package's content differs.
                var source = parts.Length > 1 ? parts[1] : Path.GetTempFileName();
                if (parts.Length == 1) File.WriteAllText(source, id + " " + version + " " + file);
                builder.Files.Add(new PhysicalPackageFile { SourcePath = source, TargetPath = parts[0] });
            }
            var path = Path.Combine(feed, id + "." + version + ".nupkg");
            using (var stream = File.Create(path)) builder.Save(stream);
            return path;
        }
    }
}

namespace PelvoTia.Tests
{
    /// <summary>
    /// The program's own classes used in this process, with an install folder, settings and
    /// feed folder of their own.
    /// </summary>
    public static class InProcess
    {
        /// <summary>
        /// Runs once, the first time InProcess is touched. It sets OBVORIX_CONSOLE_LOCATION for
        /// this whole process and loads the configuration from the settings it writes, so the
        /// program's classes find this install and feed.
        /// </summary>
        static InProcess()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelvotia-inprocess-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
            Install = Path.Combine(root, "Compass");
            Feed = Directory.CreateDirectory(Path.Combine(root, "feed")).FullName;
            Directory.CreateDirectory(Path.Combine(Install, "Data"));
            Environment.SetEnvironmentVariable("OBVORIX_CONSOLE_LOCATION", Install);
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConsoleSettings.json")));
            settings["ServerUrls"]["URL_ConsoleUpdateServices"] = Feed;
            // Written under the file name ConfigManager expects, before LoadConfigurationSettings
            // reads it.
            File.WriteAllText(Path.Combine(Install, "Data", Obvorix.Common.ConfigManager.SettingsFileName), settings.ToString());
            Obvorix.Common.ConfigManager.LoadConfigurationSettings(Install, Path.Combine(Install, "Data"));
        }

        public static string Install { get; }
        public static string Feed { get; }

        /// <summary>Calls a member that is not public, as the program itself calls it.</summary>
        public static object Call(Type type, string method, object target, params object[] args)
        {
            try
            {
                // Finds a method of any visibility, static or instance; target is null for a
                // static method.
                return type.GetMethod(method, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance).Invoke(target, args);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Throws the method's own exception instead of the reflection wrapper, so asserts
                // see it directly.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// An in-memory package with only its id, version and tags set.
        /// </summary>
        public static IPackage Package(string id, string version, string tags = null) => new DataServicePackage { Id = id, Version = version, Tags = tags };
    }
}
