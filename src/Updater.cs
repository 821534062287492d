/*
 * Runs as a Windows service that hosts the update web server and keeps installed packages current.
 * The constructor loads configuration, applies command-line arguments and starts ObvorixSetup on a
 * background thread. That thread configures the API and proxy, starts the server host, migrates
 * old download statistics once, sets up LAN hosting and, when auto-update is on, runs an update
 * and the required updates. OnStart adds a daily required-update timer and an update timer.
 * Update, ReqUpdate and Upload share _lockObj, so they never overlap. After each update
 * InitializeSchedule records LastUpdate and NextUpdate and resets the timer. The LAN type decides
 * the path: clients pull from a LAN server, and any other machine updates online.
 */
using Obvorix.Common;
using Obvorix.Common.Web;
using Obvorix.Common.Web.Services;
using Obvorix.Data;
using Obvorix.Data.Enums;
using Obvorix.Data.UpdateServices;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace PelvoTia
{
    public class Updater : ServiceBase
    {
        /// <summary>
        /// Set in StartUpdateService right after the server host starts.
        /// </summary>
        public static DateTime StartTime;
        /// <summary>
        /// Built by SetTimer, or by InitializeSchedule if still null. InitializeSchedule rewrites
        /// its interval after every update and reads it to compute NextUpdate.
        /// </summary>
        private static Timer _updateTimer;
        /// <summary>
        /// Created in OnStart with a one-day period and disposed in OnStop.
        /// </summary>
        private static Timer reqTimer;
        private IContainer components;

        private static readonly ILog Log = LogManager.GetLogger(typeof(Updater));
        /// <summary>
        /// True only between SetTimer choosing a time-of-day-aligned first tick and that tick
        /// firing.
        /// </summary>
        public static bool UpdateFirst = false;
        /// <summary>
        /// Shared by Update, ReqUpdate and Upload, so uploads, updates and required updates run one
        /// at a time across all threads and timer callbacks.
        /// </summary>
        private static readonly object _lockObj = new object();

        /// <summary>
        /// Config must be loaded before the arguments are applied, and UpdateSettings must be
        /// defaulted before the setup thread starts. The setup thread then runs alongside the rest
        /// of service start-up.
        /// </summary>
        public Updater(string[] args = null)
        {
            Bootstrapper.OverrideRootPath = false;
            Log.Info("Loading Config data");
            // There is no retry limit and no delay, so construction waits here until a load
            // produces a SystemConfiguration.
            while (ConfigManager.Instance?.SystemConfiguration == null)
            {
                Log.Info("System Configuration was null, reloading config");
                Obvorix.Common.ConfigManager.LoadConfigurationSettings(RegistryUtilities.ConsoleUninstallLocation, Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data"));
            }
            Log.Info("Config data load Complete");
            // A failure while parsing arguments is only logged, and the service carries on with
            // the configuration as loaded.
            try
            {
                if (args != null && args.Length != 0)
                {
                    Log.Info("PelvoTia was started with arguments");
                    Log.Info("Args:" + string.Join(",", args));
                    ArgumentParser parser = new ArgumentParser(args);
                    parser.UpdateConfigFromArgs(ConfigManager.Instance);
                    // Parser feedback goes both to the log and to a console writer, padded with
                    // blank lines on each side.
                    if (!string.IsNullOrEmpty(parser.UserFeedback))
                    {
                        Log.Info("\r\n\r\n" + parser.UserFeedback + "\r\n\r\n");
                        Common.GUIConsoleWriter writer = new Common.GUIConsoleWriter();
                        writer.WriteLine("\r\n\r\n" + parser.UserFeedback + "\r\n\r\n");
                    }
                    Log.Info("PelvoTia was started with arguments complete");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in Argument Parser in Service:" + ex.Message);
            }
            // Later code, the setup thread's and OnStart's, reads UpdateSettings without null
            // checks, so a default Scheduling is put in place before either runs.
            if (ConfigManager.Instance != null && ConfigManager.Instance.UpdateSettings == null)
            {
                ConfigManager.Instance.UpdateSettings = new Scheduling();
            }
            // The thread starts before InitializeComponent and before OnStart. Setup, including
            // the first update, can therefore run while the service is still starting.
            new Thread(ObvorixSetup).Start();
            InitializeComponent();
        }

        /// <summary>
        /// Neither timer fires at once. The first required-update tick comes one day after start,
        /// because the startup required update already runs from ObvorixSetup.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Log.Info("Updater Service Started");
            reqTimer = new Timer(TimeSpan.FromDays(1).TotalMilliseconds);
            reqTimer.Elapsed += onReqTimedEvent;
            reqTimer.AutoReset = true;
            reqTimer.Enabled = true;
            // With a zero UpdateInterval no update timer is set here, and scheduled updates depend
            // on the setup run only.
            if (ConfigManager.Instance != null && ConfigManager.Instance.UpdateSettings.UpdateInterval != TimeSpan.Zero)
            {
                SetTimer();
            }
        }

        /// <summary>
        /// The order matters. StartUpdateService configures the API and starts the server host
        /// before the stats migration and the LAN listener setup use them. The update and the
        /// required update then run on separate threads, and the lock keeps them one at a time.
        /// </summary>
        public static void ObvorixSetup()
        {
            StartUpdateService();
            // The flag is set only at the end of a successful migration. The migration is
            // therefore retried on every start until it completes.
            if (!ConfigManager.Instance.UpdateSettings.IsPackageFormateUpdated)
            {
                UpgradeDownloadsJson();
            }
            SetUpLAN();
            // An unset AutoUpdate counts as on.
            if (ConfigManager.Instance.UpdateSettings.AutoUpdate.GetValueOrDefault(true))
            {
                new Thread(() => Update(null)).Start();
                new Thread(ReqUpdate).Start();
                UploadManager.UploadDownloadMetrics();
            }
        }

        /// <summary>
        /// Picks one of two schedules. With no UpdateTime, or with auto-update off, the timer
        /// simply repeats every UpdateInterval. Otherwise the first tick is aligned to the
        /// UpdateTime time of day.
        /// </summary>
        private void SetTimer()
        {
            if (ConfigManager.Instance != null && ConfigManager.Instance.UpdateSettings.UpdateInterval != TimeSpan.Zero)
            {
                Scheduling settings = ConfigManager.Instance.UpdateSettings;
                if (settings.UpdateTime == TimeSpan.Zero || !settings.AutoUpdate.GetValueOrDefault(true))
                {
                    _updateTimer = new Timer(settings.UpdateInterval.TotalMilliseconds);
                    _updateTimer.Elapsed += OnTimedEvent;
                    _updateTimer.AutoReset = true;
                }
                else
                {
                    double interval = 0d;
                    DateTime now = DateTime.Now;
                    // The TimeSpan's string, such as "02:30:00", parses as that time on today's
                    // date.
                    DateTime updateTime = Convert.ToDateTime(settings.UpdateTime.ToString());
                    // Example with UpdateInterval one day and UpdateTime 02:30. At 01:00 the first
                    // tick comes in 1.5 h. At 14:00, 02:30 has passed, so the target is tomorrow's
                    // 02:30 and the interval is 12.5 h, or 45,000,000 ms.
                    if (now <= updateTime)
                    {
                        interval = updateTime.Subtract(now).TotalMilliseconds;
                    }
                    else
                    {
                        // Only whole days of UpdateInterval are added. With a 6 h interval the day
                        // count is 0: at 14:00 and 02:30 this gives −11.5 h, so the code below
                        // falls back to 21,600,000 ms.
                        interval = updateTime.AddDays(settings.UpdateInterval.Days).Subtract(now).TotalMilliseconds;
                        if (interval < 0d)
                        {
                            Log.Info(string.Format("Interval was {0}. Setting to UpdateInterval: {1}", interval, settings.UpdateInterval.TotalMilliseconds));
                            interval = settings.UpdateInterval.TotalMilliseconds;
                        }
                    }
                    _updateTimer = new Timer(interval);
                    _updateTimer.Elapsed += OnTimedEvent;
                    _updateTimer.AutoReset = true;
                    // Until this aligned tick, InitializeSchedule reports its interval as
                    // NextUpdate; the tick clears the flag, and the timer is then switched to
                    // UpdateInterval.
                    UpdateFirst = true;
                }
                // Enabled in both branches. AutoReset keeps it firing at whatever interval
                // InitializeSchedule later sets.
                _updateTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread. If an update outlasts the interval, ticks can
        /// overlap, but they queue on _lockObj inside Update.
        /// </summary>
        private static void OnTimedEvent(object souce, ElapsedEventArgs e)
        {
            UpdateFirst = false;
            Update(null);
        }

        /// <summary>
        /// Fired once a day by reqTimer. Required updates follow ReqUpdate's own LAN and lock
        /// rules.
        /// </summary>
        private static void onReqTimedEvent(object souce, ElapsedEventArgs e)
        {
            ReqUpdate();
        }

        /// <summary>
        /// Stops and releases both timers. Threads already started for setup, updates or uploads
        /// are not joined here.
        /// </summary>
        protected override void OnStop()
        {
            reqTimer?.Dispose();
            if (_updateTimer != null)
            {
                _updateTimer.Enabled = false;
                _updateTimer.Stop();
                _updateTimer.Dispose();
            }
        }

        /// <summary>
        /// Converts the older flat download-stats file into per-package histories. A missing file,
        /// a null list or a parse failure leaves IsPackageFormateUpdated unset, so the conversion
        /// is tried again on the next start.
        /// </summary>
        private static void UpgradeDownloadsJson()
        {
            if (File.Exists(PackageUtilities.StatsFile))
            {
                try
                {
                    Log.Info("Reading list of previously downloaded packages from " + PackageUtilities.StatsFile);
                    List<PackageDownloadStats> statsList = JsonConvert.DeserializeObject<List<PackageDownloadStats>>(File.ReadAllText(PackageUtilities.StatsFile));
                    if (statsList == null)
                    {
                        Log.Info("No existing package information found. PackageUtilities was null");
                        return;
                    }
                    Log.Info(string.Format("Found {0} packages in the list. Updating package list.", statsList.Count()));
                    UpgradePackageHistories(statsList);
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to parse or update downloadjson package history.", ex);
                }
            }
        }

        /// <summary>
        /// Merges old entries into PackageDownloadStatistics, matched by package ID. An unknown
        /// package gets a new entry with one history record. A known package gets a history record
        /// appended only if no record has that version, so a repeated run or a duplicate entry adds
        /// nothing.
        /// </summary>
        private static void UpgradePackageHistories(List<PackageDownloadStats> packageStatsList)
        {
            foreach (PackageDownloadStats packageStat in packageStatsList)
            {
                // The old entry's ID is compared in its string form.
                DownloadedPackage package = PackageUtilities.PackageDownloadStatistics.Find(s => s.PackageID == packageStat.PackageID.ToString());
                if (package == null)
                {
                    package = new DownloadedPackage
                    {
                        PackageID = packageStat.PackageID,
                        ServerUrl = packageStat.ServerUrl,
                        AppData = packageStat.AppData,
                        History = new List<DownloadedPackageHistory>
                        {
                            new DownloadedPackageHistory
                            {
                                Version = packageStat.Version,
                                Migrated = packageStat.Migrated,
                                InstallPath = packageStat.InstallPath,
                                SizeInMB = packageStat.SizeInMB,
                                DownloadStartTime = packageStat.DownloadStartTime,
                                DownloadEndTime = packageStat.DownloadEndTime,
                                ExtractionStartTime = packageStat.ExtractionStartTime,
                                ExtractionEndTime = packageStat.ExtractionEndTime,
                                Hash = packageStat.Hash
                            }
                        }
                    };
                    PackageUtilities.PackageDownloadStatistics.Add(package);
                }
                else if (package.History.LastOrDefault(hist => hist.Version == packageStat.Version) == null)
                {
                    package.History.Add(new DownloadedPackageHistory
                    {
                        Version = packageStat.Version,
                        Migrated = packageStat.Migrated,
                        InstallPath = packageStat.InstallPath,
                        SizeInMB = packageStat.SizeInMB,
                        DownloadStartTime = packageStat.DownloadStartTime,
                        DownloadEndTime = packageStat.DownloadEndTime,
                        ExtractionStartTime = packageStat.ExtractionStartTime,
                        ExtractionEndTime = packageStat.ExtractionEndTime,
                        Hash = packageStat.Hash
                    });
                }
            }
            Log.Info("Saving updated package download information.");
            // Drops every package left without history records, including ones that were empty
            // before the migration, before the stats are written.
            PackageUtilities.PackageDownloadStatistics.RemoveAll(s => s.History == null || s.History.Count == 0);
            PackageUtilities.SaveStats();
            // The flag is set and saved only after SaveStats returns. A failure before this point,
            // caught in UpgradeDownloadsJson, leaves the migration to rerun.
            ConfigManager.Instance.UpdateSettings.IsPackageFormateUpdated = true;
            ConfigManager.Instance.Save(false);
        }

        /// <summary>
        /// ConfigureAPI runs first, so the proxy and auth tokens are in place before the server
        /// host or NuGet are used. On a LAN host the configured address is added before the host
        /// starts.
        /// </summary>
        public static void StartUpdateService()
        {
            ConfigureAPI();
            string url = "";
            CreateSoftwareDirectory();
            if (ConfigManager.Instance.LANConfiguration != null && ConfigManager.Instance.LANConfiguration.LANType.GetValueOrDefault() == LanType.Host)
            {
                url = string.Format("http://{0}:{1}", ConfigManager.Instance.LANConfiguration?.LANServerAddress, ConfigManager.Instance.LANConfiguration?.LANServerPort);
                ServerHost.AddUrlToListenTo(url);
            }
            ServerHost.Instance.Start();
            // The host's console URI is written to the registry as UpdateServiceUrl and replaces
            // the LAN URL in the log line.
            string consoleUri = ServerHost.ConsoleUri.AbsoluteUri;
            RegistryUtilities.UpdateServiceUrl = consoleUri;
            url = consoleUri;
            Log.Info("UpdateService (PelvoTia) started on port " + url);
            StartTime = DateTime.Now;

            LanType? lanType = ConfigManager.Instance?.LANConfiguration?.LANType;
            // Standalone and host machines seed and update the built-in system packages. LAN
            // clients instead normalize package tags and pull updates from the LAN server.
            if (lanType.GetValueOrDefault() == LanType.None || lanType.GetValueOrDefault() == LanType.Host)
            {
                AddSystemPackages();
            }
            else if (ConfigManager.Instance.LANConfiguration?.LANType.GetValueOrDefault() == LanType.Client)
            {
                PackageUtilities.PackageDownloadStatistics.ForEach(pack =>
                {
                    // Null tags become empty strings before the stats are saved again.
                    if (string.IsNullOrEmpty(pack.Tags))
                    {
                        pack.Tags = string.Empty;
                    }
                });
                PackageUtilities.SaveStats();
                // Update runs synchronously on the setup thread here, so the repository below is
                // initialized only after it returns.
                Update(null);
            }
            InternetNugetManager.InitializeRepository();
        }

        /// <summary>
        /// Builds a name-to-version map of built-in packages. The update service and Compass use
        /// this assembly's version, and the ITS_SB packages use 1.0.0.0. Test and staging servers
        /// also get the UAT variants. The map is passed to the migration and then to Update as
        /// systemDefaults.
        /// </summary>
        private static void AddSystemPackages()
        {
            Dictionary<string, string> systemDefaults = new Dictionary<string, string>();
            systemDefaults.Add("ObvorixUpdateService", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            systemDefaults.Add("Compass", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            string serverUrl = ConfigManager.Instance.GetServerUrl("URL_ConsoleUpdateServices");
            systemDefaults.Add("ITS_SB", "1.0.0.0");
            systemDefaults.Add("ITS_SB_Edge", "1.0.0.0");
            if (serverUrl.TrimStart().StartsWith("https://test", StringComparison.CurrentCultureIgnoreCase) || serverUrl.TrimStart().StartsWith("https://stag", StringComparison.CurrentCultureIgnoreCase))
            {
                systemDefaults.Add("ITS_SB_UAT", "1.0.0.0");
                systemDefaults.Add("ITS_SB_Edge_UAT", "1.0.0.0");
            }
            if (ConfigManager.Instance.LANConfiguration != null && ConfigManager.Instance.LANConfiguration.LANType.GetValueOrDefault() == LanType.Client)
            {
                InternetNugetManager.InitializeRepository();
            }
            InternetNugetManager.MigratePackages(systemDefaults, false);
            Update(systemDefaults);
        }

        /// <summary>
        /// Ensures the SoftwareUpdate folder exists under the install location. Running it again
        /// when the folder exists does nothing.
        /// </summary>
        private static void CreateSoftwareDirectory()
        {
            string softwareDirectory = Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "SoftwareUpdate");
            if (!Directory.Exists(softwareDirectory))
            {
                Directory.CreateDirectory(softwareDirectory);
            }
        }

        /// <summary>
        /// A LAN client is available only if an active server IP is found and a connection to it
        /// succeeds. Every other machine checks for internet access.
        /// </summary>
        public static bool ServerAvailable()
        {
            if (ConfigManager.Instance.LANConfiguration != null && ConfigManager.Instance.LANConfiguration.LANType.GetValueOrDefault() == LanType.Client)
            {
                string serverIp = Common.LanHelper.GetActiveServerIP(ConfigManager.Instance.LANConfiguration.LANServerAddress, ConfigManager.Instance.LANConfiguration.LANServerPort);
                if (!string.IsNullOrEmpty(serverIp))
                {
                    string serverAddress = string.Format("http://{0}:{1}", serverIp, ConfigManager.Instance.LANConfiguration.LANServerPort);
                    Log.Info("Currently configured as a LAN client. Server is address is " + serverAddress);
                    return Common.LanHelper.CanTalkToServer(serverIp, ConfigManager.Instance.LANConfiguration.LANServerPort);
                }
                Log.Info("Cannot connect to LAN Server " + ConfigManager.Instance.LANConfiguration.LANServerAddress);
                return false;
            }
            return WebUtilities.IsConnectedToInternet();
        }

        /// <summary>
        /// Upload always starts first on its own thread, even when QAUpdate is off. Because it
        /// takes the same lock, it runs wholly before or after the update block. systemDefaults is
        /// null for timer-driven runs.
        /// </summary>
        internal static void Update(Dictionary<string, string> systemDefaults = null)
        {
            new Thread(Upload).Start();
            // With QAUpdate off, the method returns without touching the schedule.
            if (!ConfigManager.Instance.UpdateSettings.QAUpdate)
            {
                return;
            }
            if (!ServerAvailable())
            {
                Log.Info("Unable to connect to server. Can not update at this time.");
                // InitializeSchedule checks the server again itself and leaves the schedule alone
                // if it is still unreachable.
                InitializeSchedule();
                return;
            }
            lock (_lockObj)
            {
                Log.Info("Update Started");
                try
                {
                    PackagesModule packages = new PackagesModule();
                    // While an exam runs nothing is updated, but the schedule below is still
                    // reset, so the next attempt waits a full interval.
                    if (IsExamrunning())
                    {
                        Log.Info("Currently unable to update packages because Console is running an exam");
                    }
                    else if (ServerAvailable())
                    {
                        if (ConfigManager.Instance != null && ConfigManager.Instance.LANConfiguration != null && ConfigManager.Instance.LANConfiguration.LANType.GetValueOrDefault() == LanType.Client)
                        {
                            Log.Info("Updating packages from LAN Server");
                            packages.UpdatePackagesFromLANServer();
                        }
                        else
                        {
                            Log.Info("Updating as if we are online. Here's why:\r\n"
                                + string.Format("Settings.Instance is null? {0}\r\n", ConfigManager.Instance == null)
                                + string.Format("ConfigManager.Instance.LanConfig is null? {0}\r\n", ConfigManager.Instance?.LANConfiguration == null)
                                + string.Format("ConfigManager.Instance.LanType: {0}", ConfigManager.Instance?.LANConfiguration?.LANType));
                            // The ITS_SB packages are checked first, then Compass and the update
                            // service, and finally all packages together with any system defaults.
                            CheckForGCOUpdate(packages);
                            CheckForUpdateServiceUpdate(packages);
                            Log.Info("Attempting to update all packages.");
                            packages.UpdateAllPackages(systemDefaults, false);
                            if (ConfigManager.Instance != null && ConfigManager.Instance.LANConfiguration != null && ConfigManager.Instance.LANConfiguration.LANType.GetValueOrDefault() == LanType.Host)
                            {
                                // A host also fetches migrated packages, so it can serve them to
                                // its clients.
                                InternetNugetManager.DownloadMigratedPackages();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error updating the diagnostics package or the PelvoTia service.", ex);
                }
                // Runs after both success and a caught failure, while the lock is still held.
                InitializeSchedule();
                Log.Info("Update Ended");
            }
        }

        /// <summary>
        /// A Compass update is applied only when a test center is set and auto-update is on.
        /// Otherwise it is only logged.
        /// </summary>
        private static void CheckForUpdateServiceUpdate(PackagesModule packages)
        {
            if (InternetNugetManager.IsUpdateAvailable("Compass"))
            {
                Log.Info("Compass and Updateservice update available");
                if (!ConfigManager.Instance.CurrentTestCenter.ToString().IsNullOrEmpty() && ConfigManager.Instance.UpdateSettings.AutoUpdate.GetValueOrDefault(true))
                {
                    packages.UpdateExtractPackage("Compass", false);
                    Log.Info("Compass and Updateservice updated");
                    return;
                }
                Log.Info("Compass and Updateservice not updated due to manual setting");
                return;
            }
            Log.Info("No update for Compass");
        }

        /// <summary>
        /// Only the main package's availability is checked, and its edge variant is extracted along
        /// with it. Test and staging servers use the UAT pair, and all others use the production
        /// pair.
        /// </summary>
        private static void CheckForGCOUpdate(PackagesModule packages)
        {
            string serverUrl = ConfigManager.Instance.GetServerUrl("URL_ConsoleUpdateServices");
            if (serverUrl.TrimStart().StartsWith("https://test", StringComparison.CurrentCultureIgnoreCase) || serverUrl.TrimStart().StartsWith("https://stag", StringComparison.CurrentCultureIgnoreCase))
            {
                if (InternetNugetManager.IsUpdateAvailable("ITS_SB_UAT"))
                {
                    packages.UpdateExtractPackage("ITS_SB_UAT", false);
                    packages.UpdateExtractPackage("ITS_SB_Edge_UAT", false);
                }
            }
            else if (InternetNugetManager.IsUpdateAvailable("ITS_SB"))
            {
                packages.UpdateExtractPackage("ITS_SB_Edge", false);
                packages.UpdateExtractPackage("ITS_SB", false);
            }
        }

        /// <summary>
        /// Records LastUpdate and NextUpdate and resets the update interval, then saves the
        /// settings. It does nothing when auto-update is off or the server is unreachable. Any
        /// failure is logged and swallowed.
        /// </summary>
        private static void InitializeSchedule()
        {
            try
            {
                Log.Info("In Initialize");
                if (ConfigManager.Instance.UpdateSettings.AutoUpdate.GetValueOrDefault(true))
                {
                    if (!ServerAvailable())
                    {
                        return;
                    }
                    if (ConfigManager.Instance.UpdateSettings == null)
                    {
                        ConfigManager.Instance.UpdateSettings = new Scheduling
                        {
                            AutoUpdate = true,
                            LastReqUpdate = DateTime.MinValue,
                            UpdateInterval = TimeSpan.FromDays(1)
                        };
                    }
                    Log.Info("In Initialize updatesettings");
                    ConfigManager.Instance.UpdateSettings.LastUpdate = DateTime.Now;
                    // A zero interval is replaced with one day (86,400,000 ms) and saved with the
                    // rest.
                    if (ConfigManager.Instance.UpdateSettings.UpdateInterval.TotalMilliseconds == 0d)
                    {
                        ConfigManager.Instance.UpdateSettings.UpdateInterval = TimeSpan.FromDays(1);
                    }
                    if (UpdateFirst)
                    {
                        // During the aligned first period, NextUpdate is now plus the timer's full
                        // interval, not the time left on it.
                        ConfigManager.Instance.UpdateSettings.NextUpdate = DateTime.Now + TimeSpan.FromMilliseconds(_updateTimer.Interval);
                    }
                    else
                    {
                        if (_updateTimer == null)
                        {
                            // A timer created here only holds the interval used for NextUpdate. It
                            // has no Elapsed handler and is not enabled.
                            _updateTimer = new Timer(ConfigManager.Instance.UpdateSettings.UpdateInterval.TotalMilliseconds);
                        }
                        else
                        {
                            // Setting Interval on an enabled System.Timers.Timer restarts its
                            // count. After an aligned 02:30 tick and a one-day interval, the next
                            // tick is one day after this call, not exactly 02:30.
                            _updateTimer.Interval = ConfigManager.Instance.UpdateSettings.UpdateInterval.TotalMilliseconds;
                        }
                        ConfigManager.Instance.UpdateSettings.NextUpdate = DateTime.Now + TimeSpan.FromMilliseconds(_updateTimer.Interval);
                    }
                    ConfigManager.Instance.Save(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to set update intervals.", ex);
            }
        }

        public static void ReqUpdate()
        {
            // Required updates are skipped on LAN clients. A machine with no LAN configuration is
            // standalone, so it takes them.
            if (ConfigManager.Instance != null && (ConfigManager.Instance.LANConfiguration == null || ConfigManager.Instance.LANConfiguration.LANType.GetValueOrDefault() != LanType.Client))
            {
                // The same lock as Update, so required updates never change packages or save the
                // settings while an update runs.
                lock (_lockObj)
                {
                    PackagesModule packages = new PackagesModule();
                    packages.UpdateRequiredPackages();
                    // There is no exception handling here. If UpdateRequiredPackages throws,
                    // LastReqUpdate is not recorded and nothing is saved.
                    ConfigManager.Instance.UpdateSettings.LastReqUpdate = DateTime.Now;
                    Log.Info("Completed required updates.");
                    ConfigManager.Instance.Save(false);
                }
            }
        }

        /// <summary>
        /// Asks the Console's "console" endpoint, which answers with a JSON boolean. Any failure,
        /// or a Console process that is not running, counts as no exam.
        /// </summary>
        public static dynamic IsExamrunning()
        {
            try
            {
                // The Console is not queried on LAN hosts, or when its process is not running. A
                // machine with no LAN configuration is standalone, so it is queried.
                if (ConfigManager.Instance != null && (ConfigManager.Instance.LANConfiguration == null || ConfigManager.Instance.LANConfiguration.LANType.GetValueOrDefault() != LanType.Host) && Program.IsConsoleRunning())
                {
                    Client client = new Client(RegistryUtilities.ConsoleUrl, "console", null, null);
                    Log.Info("Console Url: " + RegistryUtilities.ConsoleUrl);
                    return JsonConvert.DeserializeObject<bool>(client.Get(true));
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("Update Services response from " + RegistryUtilities.ConsoleUrl + " : server not responding. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the JSON boolean from the Console's "console/ConsoleRunning" endpoint, and asks
        /// only when the Console process is running. Any failure returns false.
        /// </summary>
        public static bool IsConsoleRunning()
        {
            try
            {
                if (Program.IsConsoleRunning())
                {
                    Client client = new Client(RegistryUtilities.ConsoleUrl, "console/ConsoleRunning", null, null);
                    Log.Info("Console Url:" + RegistryUtilities.ConsoleUrl);
                    return JsonConvert.DeserializeObject<bool>(client.Get(true));
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Info("Update Services response from " + RegistryUtilities.ConsoleUrl + ": server not responding", ex);
                Log.Debug(RegistryUtilities.ConsoleUrl + "console");
                return false;
            }
        }

        /// <summary>
        /// Uses the same endpoint, checks and failure handling as IsConsoleRunning.
        /// </summary>
        public static bool IsCompassLocalRunning()
        {
            try
            {
                if (Program.IsConsoleRunning())
                {
                    Client client = new Client(RegistryUtilities.ConsoleUrl, "console/ConsoleRunning", null, null);
                    Log.Info("Console Url:" + RegistryUtilities.ConsoleUrl);
                    return JsonConvert.DeserializeObject<bool>(client.Get(true));
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Info("Update Services response from " + RegistryUtilities.ConsoleUrl + ": server not responding", ex);
                Log.Debug(RegistryUtilities.ConsoleUrl + "console");
                return false;
            }
        }

        /// <summary>
        /// LAN hosting is set up only for a host configuration with a positive port.
        /// </summary>
        private static void SetUpLAN()
        {
            if (ConfigManager.Instance != null)
            {
                LANConfig lanConfig = ConfigManager.Instance.LANConfiguration;
                if (lanConfig != null && lanConfig.LANServerPort > 0 && lanConfig.LANType.GetValueOrDefault() == LanType.Host)
                {
                    SetUpLANServer(lanConfig);
                }
            }
        }

        /// <summary>
        /// Registers the listener first, then recomputes package hashes on a background thread, so
        /// setup does not wait for them.
        /// </summary>
        private static void SetUpLANServer(LANConfig lanConfig)
        {
            RegisterServerListener(lanConfig);
            new Thread(PackageUtilities.UpdateHashes).Start();
        }

        /// <summary>
        /// First adds URLs for the configured LAN address. If ServerHost.Urls then holds at most
        /// one URL, the addresses of this machine's host name are added as well.
        /// </summary>
        public static void RegisterServerListener(LANConfig lanConfig)
        {
            int port = lanConfig.LANServerPort;
            AddIpAddressesToNancy(Common.LanHelper.GetIPAdress(lanConfig.LANServerAddress), port);
            if (ServerHost.Urls.Count <= 1)
            {
                AddIpAddressesToNancy(Common.LanHelper.GetIPAdress(Dns.GetHostName()), port);
            }
            Log.Info("PelvoTia was set up as a LAN Server. Here are the TCP/IP IP and ports that PelvoTia is listening to:\r\n\t" + string.Join("\r\n\t", ServerHost.Urls));
        }

        private static void AddIpAddressesToNancy(string[] ipAddresses, int port)
        {
            foreach (string ipAddress in ipAddresses)
            {
                string url = string.Format("http://{0}:{1}", ipAddress, port);
                string localUrl = string.Format("http://localhost:{0}", port);
                if (ServerHost.Instance.IsRunning || !FileServerHelper.PortInUse(port))
                {
                    ServerHost.AddUrlToListenTo(url, localUrl);
                }
            }
        }

        /// <summary>
        /// Points ConsoleAPI and MetricsAPI at the ConsoleAPIUrl server and applies the configured
        /// proxy. A proxy with an address also becomes the process-wide default and NuGet's cached
        /// proxy, is set in both proxy environment variables, and gets its credentials wired in.
        /// Auth tokens are set with or without a proxy. Any failure is only logged, so settings
        /// made before it stay in place.
        /// </summary>
        public static void ConfigureAPI()
        {
            try
            {
                Log.Info("Configure API Initialized");
                string serverUrl = ConfigManager.Instance.GetServerUrl("ConsoleAPIUrl");
                ConsoleAPI.Server = serverUrl;
                MetricsAPI.Server = serverUrl;
                Log.Debug(string.Format("was ConsoleAPI.Proxy null?  {0}", ConsoleAPI.Proxy == null));
                ConsoleAPI.Proxy = ConfigManager.Instance.GetWebProxy();
                if (ConsoleAPI.Proxy != null && !string.IsNullOrEmpty(ConsoleAPI.Proxy.Address?.AbsoluteUri))
                {
                    Log.Info("Proxy Address: " + ConsoleAPI.Proxy.Address.AbsoluteUri);
                    WebRequest.DefaultWebProxy = ConfigManager.Instance.GetWebProxy();
                    NuGet.ProxyCache.Instance.Add(ConfigManager.Instance.GetWebProxy());
                    try
                    {
                        Environment.SetEnvironmentVariable("http_proxy", ConsoleAPI.Proxy.Address.AbsoluteUri);
                        Environment.SetEnvironmentVariable("https_proxy", ConsoleAPI.Proxy.Address.AbsoluteUri);
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only a warning, and the credential provider below is
                        // still installed.
                        Log.Warn("unable to set environment variable http_proxy or https_proxy.", ex);
                    }
                    InitializeCredentialProvider();
                }
                Log.Debug(string.Format("ConsoleAPI proxy was just set. Is ConsoleAPI.Proxy now set to null?  {0}", ConsoleAPI.Proxy == null));
                ConsoleAPI.Authorization = ConfigManager.Instance.GetAuthToken();
                ConsoleAPI.AuthorizationCompass = ConfigManager.Instance.GetCompassAuthToken();
                Log.Info("Configure API Complete");
            }
            catch (Exception ex)
            {
                Log.Error("Error in configureAPI:" + ex.Message);
            }
        }

        /// <summary>
        /// Makes NuGet's HTTP client take credentials through a settings-based provider. That
        /// provider is built from the default NuGet settings' package sources and
        /// SharpDevelopCredentialProvider, which returns the ConsoleAPI proxy credentials.
        /// </summary>
        private static void InitializeCredentialProvider()
        {
            NuGet.PackageSourceProvider sourceProvider = new NuGet.PackageSourceProvider(NuGet.Settings.LoadDefaultSettings(null, null, null));
            NuGet.HttpClient.DefaultCredentialProvider = new NuGet.SettingsCredentialProvider(new SharpDevelopCredentialProvider(), sourceProvider);
        }

        /// <summary>
        /// Uploads everything queued under the shared lock, so it never overlaps an update.
        /// Failures are logged and do not reach the calling thread.
        /// </summary>
        private static void Upload()
        {
            lock (_lockObj)
            {
                Log.Info("Upload Started");
                try
                {
                    UploadManager.UploadAll();
                }
                catch (Exception ex)
                {
                    Log.Error("Error uploading.", ex);
                }
                Log.Info("Upload Ended");
            }
        }

        /// <summary>
        /// Releases the component container created in InitializeComponent before the base service
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container that Dispose releases and sets the service name to
        /// "Updater".
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Updater";
        }
    }
}
