/*
 * Holds one package's download and extraction record; DownloadSpeed divides SizeInMB by the
 * seconds from download start to end, e.g. 50 MB over 20 seconds gives "2.50 MB/s", and is null
 * when either time is missing.
 */
using System;

namespace PelvoTia
{
    public class DownloadedPackageHistory
    {
        public string InstallPath { get; set; }
        public string Version { get; set; }
        public double SizeInMB { get; set; }
        public bool Migrated { get; set; }
        public DateTime? DownloadStartTime { get; set; }
        public DateTime? DownloadEndTime { get; set; }
        public DateTime? ExtractionStartTime { get; set; }
        public DateTime? ExtractionEndTime { get; set; }
        public string Hash { get; set; }
        public string DownloadSpeed =>
            DownloadStartTime != null && DownloadEndTime != null
                ? ((double)SizeInMB /
                   (((DateTime)DownloadEndTime - (DateTime)DownloadStartTime)
                    .TotalSeconds)).ToString("F") + @" MB/s"
                : null;
    }
}
