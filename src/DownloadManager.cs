/*
 * Runs batches of package downloads one at a time through a single shared instance. Callers hand
 * in exams or plain packages; the batch is queued into PackagesToDownload, the caller's
 * ManualResetEvent is set once queueing ends, and each exam's packages are installed through
 * InternetNugetManager. _downloadLock and the IsDownloading flag, polled by
 * WaitForDownloadComplete, keep batches apart. Failed installs are retried after waiting for the
 * server, skipping packages already in CompletedPackages. Every batch ends in
 * ResetDownloadManager, which notifies the console and clears per-batch state, while
 * CompletedExams and the status properties let callers report progress per exam.
 */
using Obvorix.Common;
using Obvorix.Data.UpdateServices;
using log4net;
using Newtonsoft.Json;
using NuGet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obvorix.Common.Web;

namespace PelvoTia
{
    public class DownloadManager : DownloadStatus
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DownloadManager));
        /// <summary>
        /// The private constructor leaves this as the only instance, and all batch state lives on
        /// it.
        /// </summary>
        public static DownloadManager Instance { get; } = new DownloadManager();
        private static readonly object _downloadLock = new object();

        private List<ExamPackage> ExamsToDownload { get; set; }
        public bool IsDownloading { get; private set; }
        /// <summary>
        /// Both are null while no exam is being worked on, including for the whole of the
        /// plain-package overload.
        /// </summary>
        public string CurrentExamDownloading => _currentDownloadingExam?.ExamMetaPackage.Description;
        public string CurrentExamPackage => _currentDownloadingExam?.ExamMetaPackage.Id;
        public string CurrentPackageDownloading { get; private set; }
        /// <summary>
        /// Set at the first failed check in WaitTillServerIsAvailable and used to report how long
        /// the server has been unreachable.
        /// </summary>
        private static DateTime _disconnectTime { get; set; }
        private ExamPackage _currentDownloadingExam;

        public override int DownloadedPackages => CompletedPackages.Count;

        public override int PackagesToDownloadCount => PackagesToDownload.Count;

        public int PackagesToRemoveCount => PackagesToRemove.Count;

        /// <summary>
        /// Null before the first exam batch; afterwards it still lists the last exam batch, since
        /// the reset does not clear ExamsToDownload.
        /// </summary>
        public List<ExamStatus> ExamStatusReport => ExamsToDownload?.Select(CreateStatusReport).ToList();

        private ExamStatus CreateStatusReport(ExamPackage examPackage)
        {
            // A copy, because the download thread adds to CompletedPackages meanwhile.
            var completedPackageIds = CompletedPackages.ToArray().Select(package => package.Id);

            // Matches by Id only, so a completed package with the same Id but another version
            // still counts toward the exam.
            var packagesDownloaded = examPackage.ExamPackages.Where(package => completedPackageIds.Contains(package.Id)).Count();
            var totalPackagesForTheExam = examPackage.ExamPackages.Count;
            // A batch that failed also ends; only its exams that completed are downloaded.
            var examCompleted = HasCompleted && CompletedExams.Contains(examPackage.ExamMetaPackage.Id);

            // While downloading, an exam is Downloaded when all its packages are done, Downloading
            // when some are, else Queued; e.g. 3 of 4 gives Downloading at 75 percent. When idle
            // it shows Downloaded at 100 only if its id is in CompletedExams.
            return new ExamStatus
            {
                MetaPackageID = examPackage.PackageId,
                CurrentStatus = IsDownloading ? (packagesDownloaded == totalPackagesForTheExam ? "Downloaded" :
                                                    packagesDownloaded > 0 ? "Downloading" : "Queued") :
                                                    examCompleted ? "Downloaded" : "Queued",
                
                DownloadPercent = IsDownloading ? (int)(100 * ((packagesDownloaded == 0 ? 0 : (float)(packagesDownloaded) / (float)totalPackagesForTheExam))) :
                                                    examCompleted ? 100 : 0,
                ExamDescription = examPackage.ExamMetaPackage.Description,
                DownloadSize =  examPackage.DownloadSize,
            };
        }

        private List<IPackage> PackagesToDownload { get; set; } = new List<IPackage>();
        private List<IPackage> PackagesToRemove { get; set; } = new List<IPackage>();
        private List<IPackage> CompletedPackages { get; set; } = new List<IPackage>();
        /// <summary>
        /// Not cleared by ResetDownloadManager, so exam ids from earlier batches stay listed.
        /// </summary>
        public List<string> CompletedExams { get; private set; } = new List<string>();



        private DownloadManager()
        {
        }

        /// <summary>
        /// Queues the given exams as one batch and installs them in order; downloadStarted is set
        /// once the batch is queued so the caller can stop waiting before the installs finish.
        /// </summary>
        public void DownloadPackages(List<ExamPackage> examPackages, ManualResetEvent downloadStarted)
        {
            try
            {
                lock (_downloadLock)
                {
                    // Polls until any running batch ends. The wait is inside the lock, so no two
                    // callers can both pass it before one of them sets IsDownloading.
                    WaitForDownloadComplete();
                    IsDownloading = true;
                        HasCompleted = false;
                    Log.Info($"Download Manager was given {examPackages.Count} exams to download.");

                    ExamsToDownload = new List<ExamPackage>();
                    foreach (var package in examPackages)
                    {
                        if (package.ExamPackages != null)
                        {
                            // Leaves out packages already queued by an earlier exam of this batch,
                            // matching Id case-insensitively; an exam with nothing new is not
                            // added, and an exam with no ExamPackages (its meta package was not
                            // found) is skipped.
                            var packages = package.PackagesToDownload.Where(package1 => !PackagesToDownload.Any(packageToDownload => packageToDownload.Id.Equals(package1.Id, StringComparison.InvariantCultureIgnoreCase))).ToList();
                            if (packages.Any())
                            {
                                Log.Info($"Exam Package {package.ExamMetaPackage.Id}: {package.ExamMetaPackage.Description} requires {packages.Count} packages to be downloaded.");
                                ExamsToDownload.Add(package);
                                PackagesToDownload.AddRange(packages);
                            }
                            else
                            {
                                Log.Info(package.PackageId + " - " + package.ExamMetaPackage?.Description +
                                         " and all of its packages have already been downloaded.");
                            }
                        }
                        else
                        {
                            Log.Info(package.PackageId + " -No Package found to Download.");
                        }
                    }
                }
                Log.Info($"There are a total of {PackagesToDownload.Count} packages to be downloaded.");
                // Set after the lock is released and before any install, so the caller is freed as
                // soon as the batch is queued.
                downloadStarted.Set();
                if (ExamsToDownload.Any())
                {
                    foreach (var examToDownload in ExamsToDownload)
                    {
                        _currentDownloadingExam = examToDownload;
                        // Installs the exam's full PackagesToDownload list; packages already
                        // installed earlier in this batch are skipped by Id and version in
                        // DownloadPackages.
                        RetryDownloadPackage();
                        // An exam is recorded only once all its packages are installed; a thrown
                        // failure skips this line and ends the loop at that exam.
                        CompletedExams.Add(examToDownload.ExamMetaPackage.Id);
                    }
                }
            }
            catch (Exception e)
            {
                // The batch runs on a thread of its own that nothing joins, so a failure ends
                // the batch here instead of the service.
                Log.Error("The download batch stopped before all of its packages were installed.", e);
            }
            finally
            {
                ResetDownloadManager();
            }
        }

        /// <summary>
        /// Queues and installs the given exams the same way as DownloadPackages, but waits for a
        /// running batch before taking the lock and has no catch, so a failure reaches the caller
        /// after ResetDownloadManager has run.
        /// </summary>
        public void RemovePackages(List<ExamPackage> examPackages, ManualResetEvent downloadStarted)
        {
            try
            {
                WaitForDownloadComplete();

                lock (_downloadLock)
                {
                    ExamsToDownload = new List<ExamPackage>();
                    foreach (var package in examPackages)
                    {
                        if (package.ExamPackages != null)
                        {
                            var packages = package.PackagesToDownload.Where(package1 => !PackagesToDownload.Any(packageToDownload => packageToDownload.Id.Equals(package1.Id, StringComparison.InvariantCultureIgnoreCase))).ToList();
                            if (packages.Any())
                            {
                                Log.Info($"Exam Package {package.ExamMetaPackage.Id}: {package.ExamMetaPackage.Description} requires {packages.Count} packages to be downloaded.");
                                ExamsToDownload.Add(package);
                                PackagesToDownload.AddRange(packages);
                            }
                            else
                            {
                                Log.Info(package.PackageId + " - " + package.ExamMetaPackage?.Description +
                                         " and all of its packages have already been downloaded.");
                            }
                        }
                        else
                        {
                            Log.Info(package.PackageId + " -No Package found to Download.");
                        }
                    }
                }
                Log.Info($"There are a total of {PackagesToDownload.Count} packages to be downloaded.");
                downloadStarted.Set();
                if (ExamsToDownload.Any())
                {
                    foreach (var examToDownload in ExamsToDownload)
                    {
                        _currentDownloadingExam = examToDownload;
                        RetryDownloadPackage();
                        CompletedExams.Add(examToDownload.ExamMetaPackage.Id);
                    }
                }
            }
            finally
            {
                ResetDownloadManager();
            }
        }

        /// <summary>
        /// Installs all of one exam's missing packages as a batch, with the whole install inside
        /// _downloadLock; these packages are not filtered against the queue first.
        /// </summary>
        public void DownloadPackage(ExamPackage examPackage, ManualResetEvent downloadStarted)
        {
            try
            {
                lock (_downloadLock)
                {
                    WaitForDownloadComplete();
                    IsDownloading = true;
                        HasCompleted = false;
                    Log.Info("Download Manager was given an exam to download and re-install.");
                    _currentDownloadingExam = examPackage;
                    Log.Info($"Exam Package {examPackage.ExamMetaPackage.Id}: {examPackage.ExamMetaPackage.Description} requires {examPackage.PackagesToDownload.Count} packages to be downloaded.");                
                    PackagesToDownload.AddRange(examPackage.PackagesToDownload);
                    Log.Info($"There are a total of {PackagesToDownload.Count} packages to be downloaded.");
                    downloadStarted.Set();
                    RetryDownloadPackage();
                    CompletedExams.Add(examPackage.ExamMetaPackage.Id);
                }
            }
            catch (Exception e)
            {
                Log.Error("The download batch stopped before all of its packages were installed.", e);
            }
            finally
            {
                ResetDownloadManager();
            }
        }

        /// <summary>
        /// Installs a plain package list with no exam, so DownloadPackages() falls back to the
        /// batch-wide list and passes a null registry key and process name. A null or empty list
        /// ends the batch at once, still through the reset.
        /// </summary>
        public void DownloadPackages(List<IPackage> packages)
        {
            try
            {
                lock (_downloadLock)
                {
                    WaitForDownloadComplete();
                    IsDownloading = true;
                        HasCompleted = false;
                    Log.Info($"Download Manager was given {packages?.Count ?? 0} exams to download.");
                    if (packages != null && packages.Any())
                    {
                        PackagesToDownload.AddRange(packages);
                        RetryDownloadPackage();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("The download batch stopped before all of its packages were installed.", e);
            }
            finally
            {
                ResetDownloadManager();
            }
        }

        /// <summary>
        /// Each failure waits 10 seconds and for the server, then retries recursively; the first
        /// failure is logged as a warning, and the failure of attempt 11 is rethrown, so there are
        /// at most eleven attempts.
        /// </summary>
        private void RetryDownloadPackage(int attempt = 1)
        {
            try
            {
                DownloadPackages();
            }
            catch (Exception e)
            {
                if (attempt == 1)
                {
                    Log.Warn(e);
                }
                if (attempt > 10)
                {
                    Log.Error(
                               @"Unable to download or install all system and exam packages at this time. Please check network, firewall, or proxy settings. Information for support: ",
                               e);
                    throw;
                }
                Log.Warn(
                          @"System and Exam package installation has been interrupted. Testing server connection and attempting again.");
                Thread.Sleep(10000);
                WaitTillServerIsAvailable();
                // A retry walks the whole list again, but packages finished before the failure are
                // in CompletedPackages and are skipped.
                RetryDownloadPackage(++attempt);
            }
        }

        /// <summary>
        /// Blocks with no limit, checking every second, and logs a warning every 5th failed check.
        /// It loops, so a long outage does not grow the stack.
        /// </summary>
        public static void WaitTillServerIsAvailable(int attempt = 1)
        {
            // Returns at once, without touching _disconnectTime, when the first check succeeds.
            while (!Updater.ServerAvailable())
            {
                if (attempt == 1)
                {
                    _disconnectTime = DateTime.Now;
                }
                // With the default start, warnings come at checks 5, 10, 15 and so on, giving the
                // minutes since the first failed check.
                if (attempt % 5 == 0)
                    Log.Warn(
                              @"PelvoTia has been unable to connect to the server. Time disconnected: " +
                              (DateTime.Now - _disconnectTime).TotalMinutes + @" minutes.");

                Thread.Sleep(1000);
                ++attempt;
            }
        }

        private void DownloadPackages()
        {
            // Takes the current exam's list when one is set, otherwise the batch-wide list;
            // installs run in list order, and the first exception stops the loop and goes to
            // RetryDownloadPackage.
            foreach (var package in _currentDownloadingExam?.PackagesToDownload ?? PackagesToDownload)
            {
                if (IsPackageCompleted(package))
                    continue;
                CurrentPackageDownloading = package.Id;
                InternetNugetManager.InstallNewPackage(package, _currentDownloadingExam?.RegistryKey, _currentDownloadingExam?.ApplicationProcessName);
                // Marked complete only after InstallNewPackage returns, so a package that failed
                // is tried again on the next attempt.
                CompletedPackages.Add(package);
            }
        }

        private bool IsPackageCompleted(IPackage package)
        {
            // The Id match here is case-sensitive, unlike the queueing filter, and the version
            // must be equal.
            return CompletedPackages.Any(completed => package.Id.Equals(completed.Id) && package.Version == completed.Version);
        }

        private void ResetDownloadManager()
        {
            Log.Info(@"DownloadManager has completed and is being reset for the next batch of downloads.");
            // The console is told the batch ended before any state is cleared; its answer is
            // ignored.
            SendDownloadComplete();
            _currentDownloadingExam = null;
            PackagesToDownload = new List<IPackage>();
            CompletedPackages = new List<IPackage>();
            CurrentPackageDownloading = "";
            // HasCompleted comes from DownloadStatus; CreateStatusReport needs it true to show
            // finished exams as Downloaded.
            HasCompleted = true;
            InternetNugetManager.ClearDownloadPackages();
            // Last, so that a batch waiting for this one starts only once it is reset.
            IsDownloading = false;
        }

        public static bool SendDownloadComplete()
        {
            try
            {
                var client = new Client(RegistryUtilities.ConsoleUrl, "console/DownloadComplete");
                Log.Info("Console Url:" + RegistryUtilities.ConsoleUrl);
                // The console's reply body is read as a JSON boolean; any exception, including an
                // unreachable console, gives false.
                return JsonConvert.DeserializeObject<bool>(client.Get());
            }
            catch (Exception e)
            {
                Log.Info("Update Services response from " + RegistryUtilities.ConsoleUrl + ": server not responding", e);
                Log.Debug(RegistryUtilities.ConsoleUrl + "console");
                return false;
            }
        }

        private void WaitForDownloadComplete()
        {
            if (IsDownloading)
            {
                Log.Info("Waiting for current downloads to complete");
            }
            // Polls every 1.5 seconds with no limit and never takes the lock itself, so callers
            // that hold _downloadLock while waiting keep other callers queued behind them.
            while (IsDownloading)
            {
                Thread.Sleep(1500);
            }
            Log.Info(@"DownloadManager is ready to download a new batch of exam packages.");
        }
    }
}
