using Obvorix.Common;
using Obvorix.Data;
using Obvorix.Data.Enums;
using Obvorix.Data.Exams;
using PelvoTia.ExamPackages;
using log4net;
using Newtonsoft.Json;
using NuGet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PelvoTia
{
    /// <summary>
    /// Class that handles all the NuGet interface calls
    /// </summary>
    public static class InternetNugetManager
    {
        #region Private Vars

        private static readonly ILog Log = LogManager.GetLogger(typeof(InternetNugetManager));

        /// <summary>
        /// Property to get and set the server is updating status.
        /// </summary>
        public static bool ServerisUpdating = false;

        /// <summary>
        /// Public property that gets set when diagnostics are run.
        /// </summary>
        public static bool IsDiagnostics = false;

        /// <summary>
        /// Public property that allows remote calls to indicate if the package need to be extracted or not.
        /// </summary>
        public static bool Extract = true;

        /// <summary>
        /// Repository object used to pull information from NuGet.
        /// </summary>
        public static IPackageRepository Repository;

        /// <summary>
        /// This is the NuGetPackageManager object. Pretty basic it gets packages.
        /// </summary>
        public static IPackageManager Manager;

        private static PhysicalFileSystem FileSystem;
        private static IPackageRepository LocalRepository;
        private static IPackagePathResolver PathResolver;

        /// <summary>
        /// Dictionary used to hold the application versioning key/value pairs. The one that retains the expected
        /// version of the application along with that application's registry keys
        /// </summary>
        public static Dictionary<string, string> AppVersionData = new Dictionary<string, string>();

        /// <summary>
        /// Where NuGet is configured to place temp files
        /// </summary>
        private static readonly string _tempFileSystem = Path.Combine(Path.GetTempPath(), "NuGetScratch");

        /// <summary>
        /// A private cash object so we don't have to call this everytime the property is referenced.
        /// </summary>
        private static List<IPackage> _downloadPackages = null;

        /// <summary>
        /// File sizes of the packages, keyed by package ID.
        /// </summary>
        private static Dictionary<string, long> PackageFileSizes = new Dictionary<string, long>();

        /// <summary>
        /// Package file size locking object.
        /// </summary>
        private static readonly Object _populatingFileSizeLock = new Object();

        private static string _softwareUpdatePath;

        private static string _diagnosticsPath = null;
        private static SemanticVersion _consoleVersion = null;
        private static SemanticVersion _compassVersion = null;

        private static bool? rethrowException = null;

        #endregion Private Vars

        #region Static Constructor

        /// <summary>
        /// Initalizes the Repository
        /// </summary>
        static InternetNugetManager()
        {
            // The path resolver, file system and local repository must exist before
            // InitializeRepository, which hands them to the package manager.
            PelvoTiaVersion = new SemanticVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            FileSystem = new PhysicalFileSystem(SoftwareUpdatePath);
            // FullName turns a relative SoftwareUpdatePath into an absolute one against the
            // current directory.
            LocalRepository = PackageRepositoryFactory.Default.CreateRepository((new FileInfo(SoftwareUpdatePath)).FullName);
            PathResolver = new DefaultPackagePathResolver(FileSystem);

            InitializeRepository();
        }

        #endregion Static Constructor

        #region Properties

        /// <supdatemanager="URL to our Update server"/>
        public static string RepositoryUrl { get; private set; }

        #endregion Properties

        public static void InitializeRepository()
        {

            Log.Info(string.Format("Initializing the PelvoTia package repositories. Currently on {0}", ConfigManager.Instance.SystemConfiguration.ObvorixServerType));
            // In theory, this should ONLY be true when it's a CLIENT LAN type.
            if ((ConfigManager.Instance?.LANConfiguration?.LANServerPort ?? 0) > 0)
            {
                if ((ConfigManager.Instance.LANConfiguration.LANType ?? LanType.Host) == LanType.Client)
                {
                    var ipForServer = Common.LanHelper.GetActiveServerIP(ConfigManager.Instance.LANConfiguration.LANServerAddress,
                        ConfigManager.Instance.LANConfiguration.LANServerPort);
                    RepositoryUrl = $"http://{ipForServer}:{ConfigManager.Instance.LANConfiguration.LANServerPort}/api/v2";
                }
                else
                {
                    RepositoryUrl = ConfigManager.Instance.GetServerUrl("URL_ConsoleUpdateServices");
                }
            }
            else
            {
                RepositoryUrl = ConfigManager.Instance.GetServerUrl("URL_ConsoleUpdateServices");
            }

            Log.Info($"Repository URL: {RepositoryUrl} - Initializing connection to the repository");
            Repository = PackageRepositoryFactory.Default.CreateRepository(RepositoryUrl);

            // Need to fetch this before instantiating the Manager, because the LocalRepository is the target repository that we use in the Manager.
            // It gets read from the FileSystem here once _only_. So by the time we download a new package, if we don't inject the new one here, the local file management is all out of sync.
            Log.Info("Setting up repository manager.");
            // The manager keeps this LocalRepository as its target, so packages are installed into
            // and read from the same SoftwareUpdatePath folder.
            Manager = new CertiNuPackageManager(Repository, PathResolver, FileSystem, LocalRepository);

            // Adding a PackageOperationEventHandler to track installed packages and fire a 
            // package installed event to notify the update service.
            Log.Info("Adding Event Handlers.");
            // Every call creates a new manager, so handlers are attached once per manager; an
            // earlier manager keeps its own.
            Manager.PackageInstalling += PackageUtilities.InstallStarted;
            Manager.PackageInstalled += PackageUtilities.InstallCompleted;

            Log.Info("Completed initializing the NuGet repository connection.");
        }

        /// <summary>
        /// Returns the file size of a package if it is found in the packages folder
        /// </summary>
        /// <param name="packageId">ID of the package whose file size we wish to know.</param>
        /// <returns>Returns the file size in bytes, or 0 if the file does not exist in the update packages directory</returns>
        public static long GetPackageFileSize(string packageId)
        {
            lock (_populatingFileSizeLock)
            {
                // Sizes exist only for ids seen by CachePackages from a non-remote repository;
                // anything else returns 0, the same as a missing file.
                if (PackageFileSizes.ContainsKey(packageId))
                {
                    return PackageFileSizes[packageId];
                }
            }

            return 0;
        }

        /// <summary>
        /// Public property that checks the backup path of the console update.
        /// </summary>
        public static string SoftwareUpdatePath
        {
            get
            {
                // Only a path under the uninstall location is stored. When that location is empty,
                // the relative "SoftwareUpdate" is returned and the lookup repeats on every read.
                return string.IsNullOrEmpty(_softwareUpdatePath) ? (string.IsNullOrEmpty(RegistryUtilities.ConsoleUninstallLocation) ? "SoftwareUpdate" : _softwareUpdatePath = Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "SoftwareUpdate")) : _softwareUpdatePath;
            }
            set
            { _softwareUpdatePath = value; }
        }

        #region NuGet Functions

        /// <supdatemanager="List of all packages that can be found in the package files."/>
        public static List<IPackage> AllPackages => Repository.GetPackages().ToList();

        /// <supdatemanager="List of all packages that can be found in the package files."/>
        public static List<IPackage> DownloadedPackages
        {
            get
            {
                if (_downloadPackages == null)
                {
                    IQueryable<IPackage> localRepoPackageQuery = LocalRepository.GetPackages();
                    // A statistics entry counts only if its first history item has a download
                    // start time, and it resolves to the local package whose version text equals
                    // the last history item's version exactly. Entries without such a local
                    // package are dropped. The list is built once and kept until
                    // ClearDownloadPackages.
                    _downloadPackages = PackageUtilities.PackageDownloadStatistics
                        .Where(packageStats => packageStats.History != null && packageStats.History.Count > 0 && packageStats.History.First().DownloadStartTime.HasValue)
                        .Select(packageStats => localRepoPackageQuery?.FirstOrDefault(package => package.Id == packageStats.PackageID && package.Version.ToString() == packageStats.History.Last().Version))
                        .Where(pkg => pkg != null)
                        .ToList();
                }

                return _downloadPackages;
            }
        }

        /// <summary>
        /// Clears the cached list of downloaded packages.
        /// </summary>
        public static void ClearDownloadPackages()
        {
            Log.Info("Clearing cached list of download packages");
            _downloadPackages = null;
        }

        /// <supdatemanager="Checks the internet for updates to the packages in the package files."/>
        public static List<IPackage> GetUpdates(bool prelease = false)
        {
            // includeAllVersions follows the prerelease flag. Updates are checked against the
            // cached DownloadedPackages list.
            return Repository.GetUpdates(DownloadedPackages, includePrerelease: prelease, includeAllVersions: prelease).ToList();
        }

        /// <summary>
        /// This list is used to identify the updates that are required on older or LAN
        /// server is NOT available.
        /// All packages that have the "required" tag.
        /// </summary>
        public static List<IPackage> GetRequiredUpdates
        {
            get
            {
                // LAN Clients never report required updates.
                if ((ConfigManager.Instance?.LANConfiguration?.LANType ?? LanType.Host) == LanType.Client)
                {
                    Log.Info($"Skipping checking for required updates because this machine is LAN Client enabled.");
                    return new List<IPackage>();
                }
                try
                {
                    // Ordering by version descending before DistinctBy keeps each id's highest
                    // returned version; that one must then be flagged latest, or the id is
                    // dropped. The Split check requires "Required" as a whole space-separated tag,
                    // so "NotRequired" passes the Contains test but is filtered out here.
                    return Repository.Search("Required", false).OrderByDescending(package => package.Version).DistinctBy(package => package.Id).Where(package => package.IsLatestVersion && package.Tags?.Contains("Required") == true).Where(package => package.Tags.Split(' ').Contains("Required")).ToList();
                }
                catch (Exception e)
                {
                    // Any failure yields an empty list, the same as having no required updates.
                    Log.Error("Unable to get required updates at this time.");
                    return new List<IPackage>();
                }
            }
        }

        public static List<IPackage> GetSystemUpdates()
        {
            Dictionary<string, string> packages = new Dictionary<string, string>();
            // Add throws if two statistics entries share a PackageID.
            PackageUtilities.PackageDownloadStatistics.Where(packageStat => packageStat.Tags.ContainsIgnoreCase("system") && packageStat.History?.Count > 0)
            .ToList().ForEach(pack => packages.Add(pack.PackageID, pack.History.Last().Version));

            List<IPackage> updates = new List<IPackage>();
            foreach (var package in packages)
            {
                // System.Version.Parse takes only two to four numeric parts, so a version with a
                // prerelease suffix throws FormatException here, and it is not caught.
                var pkg = Repository.FindPackagesById(package.Key)?.FirstOrDefault(pack => pack.IsLatestVersion && Version.Parse(pack.Version.ToString()) > Version.Parse(package.Value));
                if (pkg != null)
                    updates.Add(pkg);
            }

            return updates;
        }

        /// <supdatemanager="The function to run the Update operations."/>
        public static List<IPackage> DownloadPackageAndDependencies(string packageID, bool prelease = false)
        {
            // Returns null, not an empty list, when the server is unreachable.
            if (!Updater.ServerAvailable()) { return null; }
            string[] regProcessNames = null;
            string pkgId = packageID;
            // With a '|' the id must carry three parts, id|regValues|processName; indexes 1 and 2
            // are read, so fewer parts throw IndexOutOfRangeException.
            if (packageID.Contains("|"))
            {
                regProcessNames = packageID.Split('|');
                pkgId = regProcessNames[0];
            }
            // A package the server cannot find comes back null; GetDependencies returns an empty
            // list for it, and the null entry then fails in InstallNewPackage, so the call reports
            // failure.
            IPackage package = GetPackageByID(pkgId, prelease);
            List<IPackage> packagesToDownload = GetDependencies(package, regProcessNames?[1], regProcessNames?[2]);
            // The package goes after its dependencies so it installs last.
            packagesToDownload.Add(package);
            // Every package is tried even after an earlier one fails.
            if (!AttemptToDownloadPackages(packagesToDownload, regProcessNames?[1], regProcessNames?[2]))
            {
                Log.Warn("Not all packages completed downloading and installing correctly. Obvorix Console and its exams may not function correctly until this is resolved. Please check your connection to " + Repository.Source + " and restart the service to try again. Common issues include Firewalls, AntiVirus software, and Proxies. Contact Technical support if the issue persists.");
            }
            return packagesToDownload;
        }

        public static void DownloadMigratedPackages()
        {
            var migratedPackages = PackageUtilities.PackageDownloadStatistics.Where(packageStats => packageStats.History != null && packageStats.History.Count > 0 && packageStats.History.Last().Migrated).ToList();
            Log.Debug($"DOWNLOADING the following MIGRATED packages that were found in the Download Statistics file: {string.Join(", ", migratedPackages.Select(mp => mp.PackageID).ToList())}");
            // Migrated packages download without prerelease or registry values.
            migratedPackages.ForEach(s => InternetNugetManager.DownloadPackageAndDependencies(s.PackageID));
        }

        /// <supdatemanager="Downloads an exam package and its dependencies from the specified list of packages."/>
        public static void DownloadPackageAndDependencies(List<string> packageIDs, ManualResetEvent downloadStartedEvent)
        {
            DownloadManager.Instance.HasCompleted = false;
            CachePackages();
            // GetExamPackages fetches the cache again and clears it before returning.
            List<ExamPackage> examPackages = GetExamPackages(packageIDs);
            ClearCachedPackages();
            DownloadManager.Instance.DownloadPackages(examPackages, downloadStartedEvent);
        }

        /// <summary>
        /// Removes an exam package and its dependencies from the specified list of packages.
        /// </summary>
        /// <param name="packageIDs">List of the provided package IDs to remove.</param>
        public static void RemovePackageAndDependencies(List<string> packageIDs)
        {
            PackageOperationsStatus.RemoveStarted();
            var packagesToRemove = GetPackagesToRemove(GetExamPackages(packageIDs));
            // Set only after GetPackagesToRemove has counted the packages, before any removal
            // starts.
            PackageOperationsStatus.PackagesListBuilt = true;

            RemovePackages(packagesToRemove);

            PackageOperationsStatus.CleaningExamsDirectory = true;
            PackageOperationsStatus.RemoveCompleted();
        }

        /// <summary>
        /// Deletes and reinstalls an exam. This is a hard reset of the exam which can fix anomalies. It does not remove the exams dependencies.
        /// </summary>
        /// <param name="packageID">The package to reinstall.</param>
        public static void ReinstallExam(string packageID, ManualResetEvent downloadstartedEvent)
        {
            DownloadManager.Instance.HasCompleted = false;
            CachePackages();
            // The cache is set while the exam package is built, and an empty list is passed for
            // downloaded packages.
            ExamPackage examPackage = new ExamPackage(packageID, new List<IPackage>());
            ClearCachedPackages();
            // Every version of each package is deleted from disk before the download.
            foreach (IPackage package in examPackage.ExamPackages)
            {
                // Delete all versions of the package so it can be reinstalled.
                DeleteLocalPackage(package);
            }
            DownloadManager.Instance.DownloadPackage(examPackage, downloadstartedEvent);
        }

        /// <summary>
        /// Generates a list of ExamPackage objects from a list of Strings that represent Exam IDs.
        /// </summary>
        /// <param name="packageIDs"></param>
        /// <returns></returns>
        private static List<ExamPackage> GetExamPackages(List<string> packageIDs)
        {
            Log.Info("Creating a list of ExamPackage objecs from the list of Exam Package IDs");
            CachePackages();
            var examPackages = packageIDs.Select(packageId => new ExamPackage(packageId, DownloadedPackages)).ToList();
            ClearCachedPackages();
            return examPackages;
        }

        /// <summary>
        /// Gets the packages to remove from the exam package and consolidates dependencies that are not in on other exams.
        /// </summary>
        /// <param name="examPackages">List of exam package to look recurse all thier dependencies and compile a list of packages that need removing.</param>
        /// <returns>List of packages to remove.</returns>
        private static Dictionary<string, List<IPackage>> GetPackagesToRemove(List<ExamPackage> examPackages)
        {
            // Setup a dictionary mapping each exam to the packages to remove for it
            Dictionary<string, List<IPackage>> examPackageMapping = new Dictionary<string, List<IPackage>>();

            // Build a reverse dependency list which has a key of the item in the dependency list and a value of another list containing all the other things that package relies on.
            Dictionary<string, List<string>> reverseDependencyList = BuildReverseDependency();

            // Built a list of meta and package ids so that we can do additional checks.
            List<string> packagesToRemove = new List<string>();
            // Ids of every exam being removed are collected first, so packages shared only among
            // those exams do not keep one another installed.
            foreach (ExamPackage examPackage in examPackages)
            {
                packagesToRemove.Add(examPackage.ExamMetaPackage.Id);
                packagesToRemove.AddRange(examPackage.ExamPackages.Select(p => p.Id));
            }
            // Remove duplicates
            packagesToRemove = packagesToRemove.Distinct().ToList();

            foreach (ExamPackage examPackage in examPackages)
            {
                List<IPackage> packagesToRemoveForCurrentExam = new List<IPackage>();
                foreach (IPackage packageToRemove in examPackage.ExamPackages)
                {
                    // Only packages with some version on disk, and not needed by a package outside
                    // this removal, are removed.
                    if (AnyPackageVersionsExist(Manager, packageToRemove) && !PackageIsLocalDependency(packageToRemove.Id, reverseDependencyList, packagesToRemove))
                    {
                        packagesToRemoveForCurrentExam.Add(packageToRemove);
                        PackageOperationsStatus.PackagesCount++;
                    }
                }
                // Keyed by the meta package's Description; two exams with the same description
                // make Add throw.
                examPackageMapping.Add(examPackage.ExamMetaPackage.Description, packagesToRemoveForCurrentExam);
            }
            return examPackageMapping;
        }


        /// <summary>
        /// Checks the internet for updates to the packages in the package files
        /// </summary>
        /// <param name="prelease">Filters for prelease packages. Off by default. </param>
        /// <returns>All packages that are able to be updated. </returns>
        /// <remarks>This is used for migrated packages only. </remarks>
        public static List<IPackage> GetUpdatesForMigratedPackages(bool prelease = false)
        {
            Dictionary<string, string> packages = new Dictionary<string, string>();
            // Only entries with exactly one history item, and that item migrated, qualify; once a
            // real download adds history, the package leaves this check. A repeated PackageID
            // makes Add throw.
            PackageUtilities.PackageDownloadStatistics.Where(packageStat => packageStat.History?.Count == 1 && packageStat.History.First().Migrated)
                .ToList().ForEach(pack => packages.Add(pack.PackageID, pack.History.Last().Version));

            List<IPackage> updates = new List<IPackage>();
            foreach (var package in packages)
            {
                // The server version loses its suffix before System.Version parsing, so 2.1.0-beta
                // compares as 2.1.0 against a stored 2.0.0 and counts as newer. The stored version
                // is parsed uncleaned and must be purely numeric.
                IPackage pkg = prelease ? Repository.FindPackagesById(package.Key)?.Where(pack => pack.IsAbsoluteLatestVersion).FirstOrDefault(pack => Version.Parse(CleanVersion(pack.Version.ToString())) > Version.Parse(package.Value)) : Repository.FindPackagesById(package.Key)?.Where(pack => pack.IsLatestVersion).FirstOrDefault(pack => Version.Parse(CleanVersion(pack.Version.ToString())) > Version.Parse(package.Value));
                if (pkg != null)
                    updates.Add(pkg);
            }

            return updates;
        }

        private static string CleanVersion(string packageVersion)
        {
            // The index must be greater than zero, so text starting with '-' comes back unchanged.
            if (packageVersion.IndexOf("-") > 0)
            {
                return packageVersion.Substring(0, packageVersion.IndexOf("-"));
            }
            else
            {
                return packageVersion;
            }
        }

        internal static bool AttemptToDownloadPackages(List<IPackage> packages, string RegValues = null, string ProcessName = null)
        {
            bool returnvalue = true;
            foreach (var package in packages)
            {
                try
                {
                    InstallNewPackage(package, RegValues, ProcessName);
                }
                catch (Exception)
                {
                    // The exception is dropped without logging; callers learn of failure only from
                    // the return value.
                    returnvalue = false;
                    continue;
                }
            }
            return returnvalue;
        }

        private static Dictionary<string, string> AddDependencies(Dictionary<string, string> packagenames)
        {
            Dictionary<string, string> downloadpackages = new Dictionary<string, string>();
            foreach (var customer in packagenames)
            {
                var package = GetPackageByID(customer.Key);
                // Ids the server cannot find are left out of the result entirely.
                if (package != null)
                {
                    var packages = GetDependencies(package, null, "");
                    // An empty requested version falls back to the server's current version. If an
                    // earlier request's dependency already added this id, Add throws
                    // ArgumentException.
                    downloadpackages.Add(customer.Key, string.IsNullOrEmpty(customer.Value) ? package.Version.ToString() : customer.Value);
                    packages.ForEach(p =>
                    {
                        if (!downloadpackages.ContainsKey(p.Id))
                        {
                            if (p.Tags.ContainsIgnoreCase("system") || p.Tags.ContainsIgnoreCase("driver"))
                            {
                                downloadpackages.Add(p.Id, "1.0.0.0");
                            }
                            else
                            {
                                downloadpackages.Add(p.Id, p.Version.ToString());
                            }
                        }
                    });
                }
            }
            return downloadpackages;
        }

        internal static bool MigratePackages(Dictionary<string, string> packages, bool dependencies = true)
        {
            if (dependencies)
            {
                packages = AddDependencies(packages);
            }
            foreach (var package in packages)
            {
                var downloadedpackage = PackageUtilities.PackageDownloadStatistics.FirstOrDefault(packageStat => packageStat.PackageID == package.Key);
                // Existing statistics entries are left as they are; no history is appended for
                // them.
                if (downloadedpackage == null)
                {
                    downloadedpackage = new DownloadedPackage()
                    {
                        PackageID = package.Key,
                        ServerUrl = InternetNugetManager.RepositoryUrl,
                        History = new List<DownloadedPackageHistory>()
                        {
                            new DownloadedPackageHistory()
                            {
                                // All four times are set to now, so the entry passes the
                                // DownloadStartTime check in DownloadedPackages once a matching
                                // local package exists.
                                Version = package.Value,
                                Migrated = true,
                                InstallPath = Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "SoftwareUpdate", package.Key + "." + package.Value),
                                DownloadStartTime = DateTime.Now,
                                DownloadEndTime = DateTime.Now,
                                ExtractionStartTime = DateTime.Now,
                                ExtractionEndTime = DateTime.Now
                            }
                        }
                    };
                    PackageUtilities.PackageDownloadStatistics.Add(downloadedpackage);
                }
            }
            PackageUtilities.SaveStats();
            // Always true, even when no entry was added.
            return true;
        }

        internal static void InstallNewPackage(IPackage package, string regValues = null, string processName = null)
        {
            PackageUtilities.CurrentDownloadPackageName = package?.Id;
            // The first registry and process values recorded for an id are kept; later calls for
            // the same id do not replace them.
            if (AppVersionData?.ContainsKey(package.Id) == false)
            {
                // With both values null this stores "|", the value InstallPackage treats like
                // having no registry data.
                AppVersionData.Add(package.Id, string.Join("|", regValues, processName));
            }
            InstallPackageSafetyNet(Manager, package);
        }
        /// <supdatemanager="Attempts to install a given package in the supplied PackageManager"/>
        private static void InstallPackageSafetyNet(IPackageManager manager, IPackage package)
        {
            // Only ArgumentNullException triggers the cleanup and a single retry; a second
            // failure, or any other exception, propagates.
            try
            {
                // Attempt to update the package
                InstallPackage(manager, package);
            }
            catch (ArgumentNullException)
            {
                // Clear downloaded package
                DeleteLocalPackage(package);
                // Attempt again
                InstallPackage(manager, package);
            }
        }

        private static void InstallPackage(IPackageManager manager, IPackage package)
        {
            if (AnyPackageVersionsExist(manager, package))
            {
                Log.Info($"Checking for old package files for {package.Id}");
                PackagesModule pm = new PackagesModule();
                pm.DeleteOldFiles(package);
                Log.Info($"Updating package {package.Id} - {package.Title}");
                // If its an update for a package that has already been migrated, we need to preserve the registry info by not reinstalling all its dependencies.
                // We can find the registry information in the package's app data.
                string appData = PackageUtilities.PackageDownloadStatistics?.FirstOrDefault(packagestat => packagestat.PackageID == package.Id)?.AppData;
                if (!string.IsNullOrEmpty(appData))
                {
                    // "|" carries no registry values or process name, so dependencies are updated
                    // as for a package without app data. Any other app data leaves the
                    // dependencies as installed to keep their registry setup.
                    if (appData == "|")
                    {
                        manager.UpdatePackage(package, updateDependencies: true, allowPrereleaseVersions: false);
                    }
                    else
                    {
                        manager.UpdatePackage(package, updateDependencies: false, allowPrereleaseVersions: false);
                    }
                }
                else
                {
                    Log.Info($"Package : {package.GetFullName()} updated with dependencies");
                    manager.UpdatePackage(package, updateDependencies: true, allowPrereleaseVersions: false);
                }
            }
            else
            {
                Log.Info($"Installing new package {package.Id} - {package.Title}");
                // Setting the fourth parameter to true means it ignores dependencies.
                // It was set to false so it would pull the license package. Installing the exams is moved to the Package Utilities so that we can pass the package ourselves.
                manager.InstallPackage(package, ignoreDependencies: true, allowPrereleaseVersions: false);
                Log.Info(package.Id);
            }
        }

        /// <supdatemanager="Function that takes a list of packages and removes them"/>
        private static void RemovePackages(Dictionary<string, List<IPackage>> examPackageMapping)
        {
            foreach (KeyValuePair<string, List<IPackage>> examPackageList in examPackageMapping)
            {
                PackageOperationsStatus.CurrentPackageName = examPackageList.Key;
                foreach (IPackage package in examPackageList.Value)
                {
                    // forceRemove lets the uninstall proceed even though other local packages
                    // depend on it; removeDependencies is false because GetPackagesToRemove
                    // already chose exactly which packages go.
                    Manager.UninstallPackage(package, forceRemove: true, removeDependencies: false);
                    PackageOperationsStatus.CompletedPackagesCount++;
                }
            }
        }

        /// <supdatemanager="Checks if the current package is required by another package or exam."/>
        private static bool PackageIsLocalDependency(string currentPackageId, Dictionary<string, List<string>> reverseDependencyList, List<string> packagesToRemove)
        {
            // A package stays installed if any chain of dependents ends at a root package (one
            // with no dependents) that is not being removed. For example, with C needed by A and
            // D, removing A's exam keeps C when D is not in packagesToRemove. The indexer throws
            // KeyNotFoundException for an id absent from the reverse list, and a dependency cycle
            // recurses without end.
            if (reverseDependencyList[currentPackageId].Count == 0 && !packagesToRemove.Contains(currentPackageId))
            {
                return true;
            }
            else
            {
                foreach (string dependentPackageId in reverseDependencyList[currentPackageId])
                {
                    if (PackageIsLocalDependency(dependentPackageId, reverseDependencyList, packagesToRemove))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <supdatemanager="Builds a complete list of dependencies for the packages in a given manager's repo"/>
        private static Dictionary<string, List<String>> BuildReverseDependency()
        {
            // GetDependencies flattens dependencies, so each id maps to every local package
            // needing it directly or transitively. This queries the repository for every local
            // package unless the cache is set.
            List<IPackage> localPackages = Manager.LocalRepository.GetPackages().ToList();
            Dictionary<string, List<string>> reverseDependencyList = new Dictionary<string, List<string>>();
            foreach (IPackage package in localPackages)
            {
                if (!reverseDependencyList.ContainsKey(package.Id))
                {
                    reverseDependencyList[package.Id] = new List<string>();
                }
                List<IPackage> packageDependencies = GetDependencies(package);
                foreach (IPackage dependency in packageDependencies)
                {
                    if (!reverseDependencyList.ContainsKey(dependency.Id))
                    {
                        reverseDependencyList[dependency.Id] = new List<string>();
                    }
                    reverseDependencyList[dependency.Id].Add(package.Id);
                }
            }
            return reverseDependencyList;
        }

        /// <supdatemanager="Checks if any version of a package exists in the manager's local repository"/>
        /// <param name="package">Package to look for.</param>
        private static bool AnyPackageVersionsExist(IPackageManager manager, IPackage package)
        {
            try
            {
                return manager.LocalRepository.Exists(package.Id);
            }
            catch (Exception e)
            {
                Log.Info($"Local repo manager threw this exception when testing if a package exists locally: {e.Message}");
                // A local repository that cannot answer is treated as holding no copy, after the
                // package's folders are deleted so the install starts clean.
                DeleteLocalPackage(package);
                return false;
            }
        }

        /// <supdatemanager="Deletes a local package of a certain version from the Repository's FileSystem Root."/>
        /// <param name="package">Package to delete.</param>
        internal static void DeleteLocalPackage(IPackage package)
        {
            // The text after "Id." must parse as a SemanticVersion, so deleting "Foo" removes
            // "Foo.1.2.0" but leaves "Foo.Bar.1.0", whose remainder "Bar.1.0" does not parse.
            // Every matching version is removed, not just package.Version. A missing
            // SoftwareUpdatePath throws DirectoryNotFoundException.
            foreach (string dir in Directory.GetDirectories(SoftwareUpdatePath, package.Id + ".*", SearchOption.TopDirectoryOnly).Where(dir => SemanticVersion.TryParse(Path.GetFileName(dir).Substring(package.Id.Length + 1), out _)))
            {
                InputOutputOperations.DeleteDirectory(dir, true);
            }
        }

        /// <supdatemanager="Attempts to extract packages on the service startup. Might need to be cleaned up to remove the first hard coded part of it as well as to spit back the values"/>
        internal static void AttemptExtractPackages(List<IPackage> packages = null, string src = null, bool import = false)
        {
            List<string> excludevalues = new List<string>() { "Compass", "ObvorixUpdateService" };
            if (packages == null)
            {
                // A null list means every package in the local repository.
                packages = Manager.LocalRepository.GetPackages().ToList();
            }
            foreach (IPackage package in packages)
            {
                try
                {
                    if (import)
                    {
                        // The exclusion applies only on import and is a case-sensitive substring
                        // match, so any id containing "Compass" is skipped.
                        if (excludevalues.Any(s => package.Id.Contains(s)))
                        {
                            continue;
                        }
                    }
                    ExtractPackage(package, src);
                }
                catch (Exception e) //failed while attempting to extract package
                {
                    Log.Error("Extraction for package " + package.Id + " failed. Exception Details:", e);
                    continue;
                }
            }
        }

        #region Installing Packages Stuff That's not built for multi versioning

        /// <supdatemanager="Extracts a package from the managers local repository. Does not verify that it's there in case it wasn't downloaded properly or its not in the repo some other way"/>
        private static void ExtractPackage(IPackage package, string src = null)
        {
            try
            {
                // These three ids are matched exactly and case-insensitively. Errors in this
                // method are logged and swallowed, so the caller's catch does not see them.
                if (package.Id.Equals("Console", StringComparison.InvariantCultureIgnoreCase) || package.Id.Equals("ObvorixUpdateService", StringComparison.InvariantCultureIgnoreCase) || package.Id.Equals("Compass", StringComparison.InvariantCultureIgnoreCase))
                {
                    Log.Info("Not going to extract " + package.Id + " at this time");
                    return;
                }
                // Moved this function to the certiNuGetManager, so that we could make it extract to the proper package path.
                CertiNuPackageManager.ExtractPackage(LocalRepository.Source, package);
                // After extraction, every file except .nupkg files is deleted from the package
                // folder under FileSystem.Root, and emptied folders are removed.
                CleanupPackageContents(package);
            }
            catch (System.Exception e)
            {
                Log.Error($"Unable extract '{package.Id}'. Error:\r\n", e);
            }
        }

        /// <supdatemanager="Deletes extra dependency files after they are extracted."/>
        private static void CleanupPackageContents(IPackage package)
        {
            // Delete the extra files so we don't try to install non-executable files down the rabbit hole.
            foreach (var path in Directory.GetFiles(Path.Combine(FileSystem.Root, package.Id + "." + package.Version?.ToString()), "*.*", SearchOption.AllDirectories).Where(path => !path.EndsWith(".nupkg", StringComparison.CurrentCultureIgnoreCase))) //Only needs to ignore nupkg
            {
                Log.Debug($"Deleting {path} after extracting {package.Id}");
                File.Delete(path);
            }

            DeleteEmptySubDirectories(Path.Combine(FileSystem.Root, package.Id + "." + package.Version?.ToString()));
        }

        private static void DeleteEmptySubDirectories(string startLocation)
        {
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                // Children are cleared first, so a parent emptied by that is deleted too;
                // startLocation itself is kept.
                DeleteEmptySubDirectories(directory);
                if (Directory.GetFiles(directory).Length == 0 && Directory.GetDirectories(directory).Length == 0)
                {
                    Log.Debug($"Deleting Empty Sub-Directory Directory {directory}");
                    Directory.Delete(directory, false);
                }
            }
        }

        /// <supdatemanager="Attemps to run a 3rd party tool provided by a bundled package."/>
        internal static void RunTools(IPackage package)
        {
            // Returns early for Console, Compass or ObvorixUpdateService at or below the installed
            // version; tools run only for a newer version or for any other package.
            if (IsNewerSystemVersion(package))
            {
                return;
            }
            bool OKtorestart = false;
            var tools = package.GetToolFiles().ToList();
            var installedLocation = RegistryUtilities.ConsoleUninstallLocation;
            foreach (var packageFile in tools)
            {
                // Waits at most once, for five seconds, when the file cannot be opened
                // exclusively, then continues whether or not it is free. Errors other than
                // IOException propagate.
                WaitForFileLock(new System.IO.FileInfo(packageFile.Path));
                // Do MSI Files First because their command line syntax doesn't really matter at this point.
                if (packageFile.Path.EndsWith("msi", StringComparison.InvariantCultureIgnoreCase))
                {
                    // MSI files run quietly through msiexec, with the path resolved under the
                    // install location.
                    RunCmdProcess("MSIEXEC", $"/package \"{Path.Combine(installedLocation, packageFile.Path)}\" /quiet");
                }
                else
                {
                    // If updating the Console, determine if the Console is running and place the command line syntax so that the installer will not attempt to relaunch the console. We will have to manually relaunch it after the install process completes.
                    if (package.Id.Equals("Console", StringComparison.InvariantCultureIgnoreCase) || package.Id.Equals("Compass", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Only set for Console or Compass, and once true it stays true for the
                        // remaining tool files of this package. The Compass check's result is not
                        // used.
                        OKtorestart = Updater.IsConsoleRunning();
                        Updater.IsCompassLocalRunning();
                    }
                    string lang = ConfigManager.Instance.SystemConfiguration.CTCLanguageCode;
                    // Console gets query-style arguments with the install path and language:
                    // imode=update when it was running, imode=silent otherwise. Every other
                    // package, including Compass, gets "/S" either way.
                    string argument = OKtorestart ? String.Compare(package.Id, "Console", StringComparison.OrdinalIgnoreCase) == 0 ? "path=\"" + installedLocation + "\"&lang=" + lang + "&imode=update" : "/S" : String.Compare(package.Id, "Console", StringComparison.OrdinalIgnoreCase) == 0 ? "path=\"" + installedLocation + "\"&lang=" + lang + "&imode=silent" : "/S";

                    RunCmdProcess(Path.Combine(installedLocation, packageFile.Path), argument);
                }
            }
        }

        private static SemanticVersion ConsoleVersion
        {
            get
            {
                if (_consoleVersion == null)
                {
                    string consoleExe = Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "ObvorixConsole.exe");
                    return File.Exists(consoleExe)
                        ? _consoleVersion = new SemanticVersion(System.Diagnostics.FileVersionInfo.GetVersionInfo(consoleExe).FileVersion)
                        : (new SemanticVersion("0.0.0.0"));
                }
                else
                {
                    return _consoleVersion;
                }
            }
        }

        private static SemanticVersion CompassVersion
        {
            get
            {
                if (_compassVersion == null)
                {
                    string compassExe = Path.Combine(RegistryUtilities.CompassUninstallLocation, "Compass.exe");
                    return File.Exists(compassExe)
                        ? _compassVersion = new SemanticVersion(System.Diagnostics.FileVersionInfo.GetVersionInfo(compassExe).FileVersion)
                        : (new SemanticVersion("0.0.0.0"));
                }
                else
                {
                    return _compassVersion;
                }
            }
        }

        public static SemanticVersion PelvoTiaVersion { get; }

        /// <summary>
        /// True means the package is not newer than what is installed (less than or equal), which
        /// tells RunTools to skip it. Ids other than these three return false.
        /// </summary>
        private static bool IsNewerSystemVersion(IPackage package)
        {
            if (package.Id.EqualsIgnoreCase("Console") && package.Version <= ConsoleVersion)
            {
                return true;
            }
            else if (package.Id.EqualsIgnoreCase("Compass") && package.Version <= CompassVersion)
            {
                return true;
            }
            else if (package.Id.EqualsIgnoreCase("ObvorixUpdateService") && package.Version <= PelvoTiaVersion)
            {
                return true;
            }

            return false;
        }
        private static void WaitForFileLock(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                // the file is unavailable because it is:
                // still being written to
                // or being processed by another thread
                // or does not exist (has already been processed)
                Thread.Sleep(5000);
            }
            finally
            {
                stream?.Close();
            }
        }

        /// <supdatemanager="Runs the command process. Basically kicking off an MSI."/>
        private static void RunCmdProcess(string processName, string argument = "")
        {
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo(processName, argument);
                // Shell execute must be off to redirect output; ReadToEnd then blocks until the
                // process closes its output, normally when it exits.
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(startInfo))
                {
                    using (StreamReader standardOutput = p.StandardOutput)
                    {
                        string output = standardOutput.ReadToEnd();
                        Log.Info($"Ran '{processName} {argument}'. CMD output: {output}");
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Error("Unable to execute '" + processName + " " + argument + "'. Error:", e);
                // Failures are logged and rethrown, so RunTools stops at the first tool that
                // cannot start.
                throw;
            }
        }

        #endregion Installing Packages Stuff That's not built for multi versioning

        public static void CachePackages()
        {
            // Only latest versions are cached, which both GetPackageByID overloads rely on. File
            // sizes are never removed, so ClearCachedPackages leaves earlier sizes readable
            // through GetPackageFileSize.
            CachedPackages = Repository.GetPackages().Where(package => package.IsLatestVersion).ToList();
            // Sizes are read from package files the repository holds; a remote feed's packages
            // would have to be downloaded for it, so they are left out.
            lock (_populatingFileSizeLock)
            {
                foreach (var package in CachedPackages.Where(package => !(package is DataServicePackage)))
                {
                    using (var stream = package.GetStream())
                    {
                        PackageFileSizes[package.Id] = stream.Length;
                    }
                }
            }
        }

        public static void ClearCachedPackages()
        {
            CachedPackages = null;
        }

        /// <supdatemanager="Function to get a package off our internal server based on its ID"/>
        /// <param name="prelease">Whether to look for the absolute latest (prerelease) version.</param>
        public static IPackage GetPackageByID(string id, bool prelease = false)
        {
            try
            {
                // While a cache is set, the prerelease flag is ignored and the cached latest
                // version is returned; otherwise prerelease selects IsAbsoluteLatestVersion and
                // the default selects IsLatestVersion.
                return prelease ? (CachedPackages != null ? CachedPackages.FirstOrDefault(package => package.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase)) : Repository.FindPackagesById(id)?.FirstOrDefault(package => package.IsAbsoluteLatestVersion)) : (CachedPackages != null ? CachedPackages.FirstOrDefault(package => package.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase)) : Repository.FindPackagesById(id)?.FirstOrDefault(package => package.IsLatestVersion));
            }
            catch (InvalidOperationException e)
            {
                Log.Error($"Unable to get package. {e.Message}");
                //Cache the whether to re-throw an exception to reduce the amount of calls to IsConnectedToInternet.
                //Since the Console updates the server on a timer once an hour it still may be running after internet connection is lost.
                //IsConnectedToInternet uses the network API or the windows API to see if it's connected at all.
                if (rethrowException == null)
                {
                    rethrowException = WebUtilities.IsConnectedToInternet();
                }
                if (rethrowException ?? true)
                {
                    throw;
                }
                else
                {
                    Log.Warn($"Attempted to get package {id} from the repository but could not connect.");
                    return null;
                }
            }
        }


        private static List<IPackage> CachedPackages = null;

        // The version of the package is sometimes specific and not just the minimum acceptable version.
        // For example
        // Max: 2017.300104.1542
        // ADT: [2017.300104.1542]
        // as compared to 2016.200159.1101 (which is the older version)
        // We need to specify the minimum and maximum compatible version for some packages.
        private static IPackage GetPackageByID(string id, SemanticVersion minVersion, SemanticVersion maxVerison)
        {
            // The cache holds the latest versions; it answers only when its version fits the range.
            var cachedPackage = CachedPackages?.FirstOrDefault(package => package.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase));
            // The cache answers when it exists and either lacks the id (null is then returned
            // without asking the repository) or holds a latest version inside the range. Otherwise
            // the repository is searched from the highest version down. For the spec
            // [2017.300104.1542], min and max are both that version, so a cached 2018 release
            // misses and the repository must supply exactly 2017.300104.1542.
            if (CachedPackages != null && (cachedPackage == null || ((minVersion == null || cachedPackage.Version >= minVersion) && (maxVerison == null || cachedPackage.Version <= maxVerison))))
            {
                return cachedPackage;
            }
            else
            {
                return Repository.FindPackagesById(id)?.OrderByDescending(package => package.Version).FirstOrDefault(package => (minVersion == null || package.Version >= minVersion) && (maxVerison == null || package.Version <= maxVerison));
            }
        }

        /// <supdatemanager="Function to get all dependancies for a given packages."/>
        public static List<IPackage> GetDependencies(IPackage package, string RegValues = null, string Process = "")
        {
            List<IPackage> dependencies = new List<IPackage>();

            try
            {
                // Only the first dependency set is read; any further sets are ignored.
                var packageDependency = package?.DependencySets?.FirstOrDefault()?.Dependencies;
                if (packageDependency == null || !packageDependency.Any())
                {
                    Log.Info($"Package {package?.Id} does not have any dependencies");
                    return dependencies;
                }
                Log.Info($"Package {package.Id} has {packageDependency.ToList().Count} dependencies");

                foreach (PackageDependency nuget in packageDependency.ToList())
                {
                    var dependencyPackage = GetPackageByID(nuget.Id, nuget.VersionSpec.MinVersion, nuget.VersionSpec.MaxVersion);
                    if (dependencyPackage != null)
                    {
                        // If we're on a LAN CLient Machine, we want to setup the LAN Client without all this other nonsense.
                        if (ConfigManager.Instance.LANConfiguration == null || (ConfigManager.Instance.LANConfiguration != null && (ConfigManager.Instance.LANConfiguration.LANType ?? LanType.Host) != LanType.Host))
                        {
                            // Registry filtering applies only to direct dependencies that have a
                            // Summary, and only when RegValues is given; recursive calls pass no
                            // RegValues. RegValues is a JSON object keyed by the process file name
                            // without extension, whose value is a list of ApplicationVersion; the
                            // entry whose Type equals the Summary supplies the registry keys. The
                            // dependency is added once per registry entry whose resolved folder
                            // contains Process, so it can appear more than once, or not at all
                            // when none match. A missing process key makes the indexer yield null
                            // and the ToString call throw, which the catch below rethrows.
                            if ((!string.IsNullOrEmpty(dependencyPackage.Summary)) && (!string.IsNullOrEmpty(RegValues)))
                            {
                                dynamic packageAppData = Newtonsoft.Json.JsonConvert.DeserializeObject(RegValues);
                                List<ApplicationVersion> versions = JsonConvert.DeserializeObject<List<ApplicationVersion>>(packageAppData[Path.GetFileNameWithoutExtension(Process)].ToString());
                                List<ApplicationRegistry> registries = versions.Find(m => m.Type == dependencyPackage.Summary)?.RegData.ToList();

                                if (registries != null)
                                {
                                    foreach (ApplicationRegistry reg in registries)
                                    {
                                        string path = RegistryUtilities.GetRegistryKeyValue(reg.Path, reg.Subkey, false);
                                        if (!string.IsNullOrEmpty(path))
                                        {

                                            var filepath = !string.IsNullOrEmpty(reg.Extension) ? Path.Combine(path, reg.Extension, Process) : InputOutputOperations.CombinePaths(path, Process);
                                            if (File.Exists(filepath))
                                            {
                                                dependencies.AddRange(GetDependencies(dependencyPackage));
                                                dependencies.Add(dependencyPackage);
                                            }
                                        }
                                    }
                                }
                                // Skips the unconditional add below, so a registry-filtered
                                // dependency is never added merely for being found.
                                continue;
                            }
                        }
                        // Each dependency's own dependencies go in before it, so installing the
                        // list in order puts the deepest packages first. Duplicates are not
                        // removed.
                        dependencies.AddRange(GetDependencies(dependencyPackage));
                        dependencies.Add(dependencyPackage);
                    }
                    else
                    {
                        // A dependency missing from the server is only logged; the rest of the
                        // list is still returned.
                        Log.Error(("Package " + nuget.Id + " not found! Please contact Obvorix Support."));
                    }

                }
            }
            catch (System.Exception ex)
            {
                Log.Error("Error in downloading package " + ex.Message);
                throw;
            }

            return dependencies;
        }

        /// <supdatemanager="Function to see if a given package is installed."/>
        public static bool IsLocalPackage(string packageId)
        {
            // Check if the package has been migrated. Need to do this check due to the removal of the versions folder
            if (String.IsNullOrEmpty(GetMigratedVersion(packageId)) && GetLatestLocalPackage(packageId) == null)
            {
                Log.Info("Package " + packageId + " was not found in the local repository");
                return false;
            }
            else
            {
                return true;
            }
        }

        public static string GetMigratedVersion(string packageId)
        {
            return PackageUtilities.PackageDownloadStatistics.FirstOrDefault(packageStat => packageStat.PackageID == packageId && packageStat.History?.LastOrDefault()?.Migrated == true)?.History.Last().Version;
        }

        public static IPackage GetLatestLocalPackage(string packageId)
        {
            return Manager.LocalRepository.FindPackagesById(packageId)?.ToList().OrderByDescending(package => package.Version).FirstOrDefault();
        }

        /// <supdatemanager="Function to see if an update for our packages exists on the internet."/>
        public static bool IsUpdateAvailable(string id)
        {
            IPackage package = GetPackageByID(id);

            if (package == null)
            {
                Log.Info("Package " + id + " was not found on the server");
                return false;
            }

            // The reason to return true instead of checking the versions is because we need to install all
            // the dependencies first which are not there. So upon installing this package the dependencies will
            // automatically get downloaded
            if (!IsLocalPackage(id))
            {
                return true;
            }

            string migratedVersion = GetMigratedVersion(id);
            IPackage localPackage = GetLatestLocalPackage(id);


            foreach (IPackage dependencyPackage in GetDependencies(package))
            {
                // Dependencies pinned to an older version are skipped.
                if (!dependencyPackage.IsLatestVersion)
                    continue;

                if (!IsLocalPackage(dependencyPackage.Id))
                {
                    return true;
                }

                IPackage localDependencyPackage = GetLatestLocalPackage(dependencyPackage.Id);

                // A dependency known only through migration has no local copy and is not
                // version-compared.
                if (localDependencyPackage != null && localDependencyPackage.Version < dependencyPackage.Version)
                {
                    return true;
                }
            }

            // Without a local copy, the migrated version from statistics is compared instead.
            if ((localPackage != null && localPackage.Version < package.Version) || (localPackage == null && !String.IsNullOrEmpty(migratedVersion) && new SemanticVersion(migratedVersion) < package.Version))
            {
                return true;
            }

            return false;
        }

        public static IPackage UpdatePackage(string packageId)
        {
            try
            {
                if (IsUpdateAvailable(packageId))
                {
                    // Looked up again, then installed without registry values or process name.
                    IPackage package = GetPackageByID(packageId);
                    InstallNewPackage(package);
                    return package;
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception)
            {
                Log.Error("Package " + packageId + " failed to update.");
                throw;
            }
        }

        /// <supdatemanager="Tries to delete the temp directory so we know what packages are part of a given operation and can cache what we've downloaded as the package list that we're migrating."/>
        public static void DeleteNuGetTemp()
        {
            try
            {
                // A failure to clear is only logged.
                InputOutputOperations.RecursiveDelete(new DirectoryInfo(_tempFileSystem));
            }
            catch (System.Exception e)
            {
                Log.Warn("Unable to clear the NuGet Temp.", e);
            }
        }

        public static bool ExportUpdates(string drive)
        {
            List<string> excludevalues = new List<string>() { "Console", "ObvorixUpdateService", "Compass" };
            try
            {
                // Nothing is exported when the local repository is empty.
                if (Manager.LocalRepository.GetPackages().Count() > 0) //if we have something other than whats already on the drive
                {
                    //copy packages directory to drive and cleanup local & server packages minus update, console and compass packages
                    DirectoryInfo source = new DirectoryInfo(FileSystem.Root);
                    foreach (DirectoryInfo dir in source.GetDirectories())
                    {
                        // A case-sensitive substring match on folder names.
                        if (excludevalues.Any(s => dir.Name.Contains(s)))
                        {
                            continue;
                        }
                        // Only the files directly in each package folder are copied; subfolders
                        // are not.
                        CopyDirectory(dir.FullName, Path.Combine(drive, "SoftwareUpdate", dir.Name), true, true);
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception) //overwriting packages
            {
                // Any failure returns false and leaves whatever was already copied on the drive.
                return false;
            }
        }

        private static void CopyDirectory(string src, string dest, Boolean overwrite = true, Boolean create = false)
        {
            try
            {
                var source = new DirectoryInfo(src);
                if (source.Exists)
                {
                    // Without create, a missing destination folder makes CopyTo throw. A missing
                    // source is a silent no-op.
                    if (create == true)
                        Directory.CreateDirectory(dest);

                    foreach (var file in source.GetFiles()) // Copy each file into its new directory.
                    {
                        string destFileName = Path.Combine(dest, file.Name);
                        file.CopyTo(destFileName, true);
                    }
                }
            }
            catch (Exception)
            {
                // Passed on, so that export and import report the failure.
                throw;
            }
        }

        public static bool ImportUpdates(string drive)
        {
            try
            {
                //grab packages directory in root of drive and copy it up to our file new system
                DirectoryInfo source = new DirectoryInfo(Path.Combine(drive, "SoftwareUpdate"));
                // A drive without a SoftwareUpdate folder throws here, and the import returns
                // false.
                foreach (DirectoryInfo dir in source.GetDirectories())
                { //if we reinstall the console then all will be well on the LAN migrated server- since we won't need to copy it since it's already there and updated
                    // Copies under the uninstall location directly, not through
                    // SoftwareUpdatePath.
                    CopyDirectory(dir.FullName, Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "SoftwareUpdate", dir.Name), true, true);
                }
                // Extracts every local package, skipping ids containing Compass or
                // ObvorixUpdateService.
                AttemptExtractPackages(null, null, true); //extract what we copied
                return true;
            }
            catch (Exception)
            { //overwriting packages
                return false;
            }
        }

        #endregion
    }
}
