/*
 * Keeps one in-memory list of DownloadedPackage records, loaded from HistoryFile on first read;
 * SaveStats writes the whole list back. Each package Id has a single record, found or created by
 * GetRecord. Each version gets entries in the record's History, and GetHistory returns the last
 * entry for a version, so a reinstall adds an entry rather than overwriting one. InstallStarted
 * opens an entry and InstallCompleted stamps its end time, size and hash from the .nupkg; the
 * extract methods stamp extraction times, and RemoveCompleted deletes the version's entries. One
 * re-entrant lock guards the list, so GetHistory can call GetRecord while holding it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using NuGet;
using Obvorix.Common;
using Obvorix.Data.UpdateServices;

namespace PelvoTia
{
    /// <summary>
    /// Keeps the download history of every package (Data\DownloadHistory.json in the install
    /// folder) from NuGet's install events and the extraction and removal steps.
    /// </summary>
    public static class PackageUtilities
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PackageUtilities));
        private static readonly object _statsLock = new object();
        /// <summary>
        /// Null until PackageDownloadStatistics is first read, and never reloaded from disk
        /// afterwards. Edits to the file made while the program runs are not seen, and the next
        /// SaveStats overwrites them.
        /// </summary>
        private static List<DownloadedPackage> _statistics;

        /// <summary>
        /// The older flat history file, a list of PackageDownloadStats.
        /// </summary>
        public static string StatsFile => Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data", "Downloads.json");

        public static string HistoryFile => Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data", "DownloadHistory.json");

        public static string CurrentDownloadPackageName { get; set; }

        public static List<DownloadedPackage> PackageDownloadStatistics
        {
            get
            {
                lock (_statsLock)
                {
                    // A missing file, or JSON that is just null, gives an empty list. Malformed
                    // JSON throws and leaves _statistics null, so the next read tries the file
                    // again.
                    return _statistics ?? (_statistics = File.Exists(HistoryFile)
                        ? JsonConvert.DeserializeObject<List<DownloadedPackage>>(File.ReadAllText(HistoryFile)) ?? new List<DownloadedPackage>()
                        : new List<DownloadedPackage>());
                }
            }
        }

        public static void SaveStats()
        {
            lock (_statsLock)
            {
                File.WriteAllText(HistoryFile, JsonConvert.SerializeObject(PackageDownloadStatistics, Formatting.Indented));
            }
        }

        public static void InstallStarted(object sender, PackageOperationEventArgs e)
        {
            Log.Info("Downloading " + e.Package.Id + " " + e.Package.Version);
            // The install repository's URL becomes the record's ServerUrl, replacing any earlier
            // one.
            var record = GetRecord(e.Package.Id, InternetNugetManager.RepositoryUrl);
            string appData;
            // AppData is replaced only when AppVersionData has an entry for this Id. Otherwise the
            // earlier value stays, which is null for a new record.
            record.AppData = InternetNugetManager.AppVersionData.TryGetValue(e.Package.Id, out appData) ? appData : record.AppData;
            record.Tags = e.Package.Tags ?? string.Empty;
            // Appends a new entry even when this version is already in History; later lookups by
            // version take this last one.
            record.History.Add(new DownloadedPackageHistory
            {
                Version = e.Package.Version.ToString(),
                InstallPath = e.InstallPath,
                DownloadStartTime = DateTime.Now
            });
            SaveStats();
        }

        public static void InstallCompleted(object sender, PackageOperationEventArgs e)
        {
            // GetHistory adds an entry when none exists, so a completion with no matching start
            // still gets recorded, just without a start time.
            var history = GetHistory(e.Package);
            var file = GetPackageFile(e.Package);
            history.DownloadEndTime = DateTime.Now;
            if (File.Exists(file))
            {
                // Size is in mebibytes: a 5,242,880-byte file gives 5.0. Size and Hash stay unset
                // when the .nupkg is not at the expected path.
                history.SizeInMB = new FileInfo(file).Length / 1024.0 / 1024.0;
                history.Hash = GetHash(file);
            }
            Log.Info("Downloaded " + e.Package.Id + " " + e.Package.Version);
            SaveStats();
        }

        public static void ExtractStarted(IPackage package, string serverUrl)
        {
            Log.Info("Extracting " + package.Id + " " + package.Version);
            // Makes sure a record exists for this Id before the history lookup below.
            GetRecord(package.Id, serverUrl);
            var history = GetHistory(package);
            history.ExtractionStartTime = DateTime.Now;
            // Cleared so the entry reads as extracting until ExtractCompleted stamps a new end
            // time. No save happens here.
            history.ExtractionEndTime = null;
        }

        public static void ExtractCompleted(IPackage package)
        {
            GetHistory(package).ExtractionEndTime = DateTime.Now;
            Log.Info("Extracted " + package.Id + " " + package.Version);
            SaveStats();
        }

        public static void RemoveStarted(IPackage package)
        {
            Log.Info("Removing " + package.Id + " " + package.Version);
        }

        /// <summary>
        /// Drops the removed version from the package's history, and the package once no version
        /// is left.
        /// </summary>
        public static void RemoveCompleted(IPackage package)
        {
            lock (_statsLock)
            {
                // Strips this version's entries from every record with this Id, comparing the
                // version text that ToString gives.
                PackageDownloadStatistics.Where(stat => stat.PackageID == package.Id).ToList().ForEach(stat =>
                    stat.History.RemoveAll(history => history.Version == package.Version.ToString()));
                // Removes the record only when no entry is left. For example, with versions 1.0
                // and 1.1 recorded, removing 1.0 keeps the record for 1.1; removing 1.1 as well
                // drops the record.
                PackageDownloadStatistics.RemoveAll(stat => stat.PackageID == package.Id && stat.History.Count == 0);
            }
            Log.Info("Removed " + package.Id + " " + package.Version);
            SaveStats();
        }

        /// <summary>
        /// Records the hash of every downloaded package file, which a LAN host's feed publishes.
        /// </summary>
        public static void UpdateHashes()
        {
            // GetHistory adds an entry for a version that has none, so this loop can create
            // entries that carry only a hash and no times.
            foreach (var package in InternetNugetManager.DownloadedPackages)
            {
                var file = GetPackageFile(package);
                if (File.Exists(file))
                {
                    GetHistory(package).Hash = GetHash(file);
                }
            }
            // Saved once after the loop, even when no file was found.
            SaveStats();
            Log.Info("Updated the package hashes.");
        }

        /// <summary>
        /// An exam's status for the Console: downloaded when all its packages are, otherwise as
        /// the running download reports it; the size is what is left to download.
        /// </summary>
        public static ExamStatus GetExamPackageStatus(ExamPackage examPackage, List<string> downloadedPackageIds)
        {
            // Ids are compared exactly and case-sensitively. For an exam with three packages of
            // which two are downloaded, one remains, and only its size counts.
            var remaining = examPackage.ExamPackages.Where(package => !downloadedPackageIds.Contains(package.Id)).ToList();
            // The report is read only while a download runs. Otherwise, or when the report has no
            // entry for this exam, running is null.
            var running = DownloadManager.Instance.IsDownloading ? DownloadManager.Instance.ExamStatusReport?.FirstOrDefault(status => status.MetaPackageID == examPackage.PackageId) : null;
            // With nothing remaining, the result is Downloaded at 100 whatever the download
            // reports. With packages remaining and no running report, it is NotDownloaded at 0.
            return new ExamStatus
            {
                MetaPackageID = examPackage.PackageId,
                ExamDescription = examPackage.ExamMetaPackage.Description,
                CurrentStatus = remaining.Count == 0 ? "Downloaded" : running?.CurrentStatus ?? "NotDownloaded",
                DownloadPercent = remaining.Count == 0 ? 100 : running?.DownloadPercent ?? 0,
                DownloadSize = remaining.Sum(package => InternetNugetManager.GetPackageFileSize(package.Id))
            };
        }

        /// <summary>
        /// The file version of the file that the request names.
        /// </summary>
        public static string GetFileVersion(dynamic fileName)
        {
            // The dynamic argument is cast to string, so a value of another type throws at run
            // time. A missing file throws FileNotFoundException, and FileVersion can be null for a
            // file without version information.
            return FileVersionInfo.GetVersionInfo((string)fileName).FileVersion;
        }

        private static DownloadedPackage GetRecord(string packageId, string serverUrl)
        {
            lock (_statsLock)
            {
                // The ordinal, case-sensitive comparison gives Ids that differ only in case
                // separate records.
                var record = PackageDownloadStatistics.FirstOrDefault(stat => stat.PackageID == packageId);
                if (record == null)
                {
                    record = new DownloadedPackage { PackageID = packageId };
                    PackageDownloadStatistics.Add(record);
                }
                // Overwritten on every lookup, so it holds the URL from the most recent caller for
                // this Id.
                record.ServerUrl = serverUrl;
                return record;
            }
        }

        /// <summary>
        /// The latest history entry of this package version, added when there is none.
        /// </summary>
        private static DownloadedPackageHistory GetHistory(IPackage package)
        {
            lock (_statsLock)
            {
                var record = GetRecord(package.Id, InternetNugetManager.RepositoryUrl);
                // The last matching entry is the newest, since InstallStarted appends.
                var history = record.History.LastOrDefault(entry => entry.Version == package.Version.ToString());
                if (history == null)
                {
                    history = new DownloadedPackageHistory { Version = package.Version.ToString() };
                    record.History.Add(history);
                }
                return history;
            }
        }

        private static string GetPackageFile(IPackage package)
        {
            // Id Foo at version 1.2.0 gives SoftwareUpdatePath\Foo.1.2.0\Foo.1.2.0.nupkg. A file
            // is found only when the folder name matches the version's ToString text.
            var name = package.Id + "." + package.Version;
            return Path.Combine(InternetNugetManager.SoftwareUpdatePath, name, name + ".nupkg");
        }

        private static string GetHash(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                // Base64 of the file's SHA512 digest; the 64-byte digest always encodes to 88
                // characters.
                return Convert.ToBase64String(new CryptoHashProvider("SHA512").CalculateHash(stream));
            }
        }
    }
}
