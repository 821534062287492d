using System;
using System.Linq;
using log4net;
using Obvorix.Common.Web.Services;

namespace PelvoTia
{
    /// <summary>
    /// Sends what the service records to the metrics server (MetricsAPI.Server).
    /// </summary>
    public static class UploadManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UploadManager));

        /// <summary>
        /// Sends the download history. A failure is logged and the history is sent again next time.
        /// </summary>
        public static void UploadDownloadMetrics()
        {
            try
            {
                MetricsAPI.Post("metrics/downloads", PackageUtilities.PackageDownloadStatistics.ToList());
                Log.Info("Uploaded download metrics to " + MetricsAPI.Server);
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to upload download metrics to " + MetricsAPI.Server + ": " + ex.Message);
            }
        }

        public static void UploadAll()
        {
            UploadDownloadMetrics();
        }
    }
}
