/*
 * Holds process-wide static state for an exam-package run: RemoveStarted marks a removal as
 * active, and RemoveCompleted cleans the exams directory, sends the completion notice and clears
 * the download packages before resetting the state.
 */
using System.Web;
using System.Reflection;
using log4net;
using Obvorix.Common;

namespace PelvoTia.ExamPackages
{
    public static class PackageOperationsStatus
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum PackageOperation
        {
            Download,
            Remove
        }

        public static string CurrentPackageName { get; set; }

        public static PackageOperation CurrentPackageOperation { get; set; }

        /// <summary>
        /// These static fields are shared by every caller, and ResetStatus puts each one back to
        /// its starting value.
        /// </summary>
        public static int PackagesCount = 0;
        public static int CompletedPackagesCount = 0;
        public static bool PackagesListBuilt = false;
        public static bool CleaningExamsDirectory = false;
        public static bool Active = false;

        public static void RemoveStarted()
        {
            Log.Info("Removing exam content started.");
            CurrentPackageOperation = PackageOperation.Remove;
            Active = true;
        }
        public static void RemoveCompleted()
        {
            Log.Info("Removing exam content completed.");
            InputOutputOperations.CleanupExamsDirectory();
            DownloadManager.SendDownloadComplete();
            InternetNugetManager.ClearDownloadPackages();
            // Reset runs last, so Active stays true until the cleanup and notification calls
            // return.
            ResetStatus();
        }

        private static void ResetStatus()
        {
            // CurrentPackageOperation is not reset here, so it still reads Remove after a removal
            // completes.
            CurrentPackageName = "";
            PackagesCount = 0;
            CompletedPackagesCount = 0;
            PackagesListBuilt = false;
            CleaningExamsDirectory = false;
            Active = false;
        }
    }
}
