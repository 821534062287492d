using System.Collections.Generic;

namespace PelvoTia
{
    /// <summary>
    /// The download history of one package: every version installed, oldest first.
    /// </summary>
    public class DownloadedPackage
    {
        public string PackageID { get; set; }
        public string ServerUrl { get; set; }
        /// <summary>
        /// The registry data and process name the package was installed with, joined by "|".
        /// </summary>
        public string AppData { get; set; }
        public string Tags { get; set; }
        public List<DownloadedPackageHistory> History { get; set; } = new List<DownloadedPackageHistory>();
    }

    /// <summary>
    /// One record of the older flat history file, which held a record per package and version.
    /// </summary>
    public class PackageDownloadStats : DownloadedPackageHistory
    {
        public string PackageID { get; set; }
        public string ServerUrl { get; set; }
        public string AppData { get; set; }
    }
}
