/*
 * Resolves an exam id into its meta package, its dependencies and their total download size at
 * construction by querying InternetNugetManager. It then works out which of those packages still
 * need downloading by comparing them with the downloaded list passed in. An id of the form
 * Id|RegistryKey|ProcessName also carries a registry key and process name used for the dependency
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuGet;

namespace PelvoTia
{
    public class ExamPackage
    {
        public string PackageId { get; }
        public string RegistryKey { get; }
        public string ApplicationProcessName { get; }
        public IPackage ExamMetaPackage { get; }
        public List<IPackage> ExamPackages { get; }
        private List<IPackage> DownloadedPackages { get; }

        public long DownloadSize { get; set; } = 0;

        public ExamPackage(string packageId, List<IPackage> downloadedPackages)
        {
            DownloadedPackages = downloadedPackages;
            PackageId = packageId;

            // A piped id needs at least three parts, e.g. "Exam|Key|app.exe"; parts after the
            // third are ignored.
            if (packageId.Contains("|"))
            {
                var packageArray = packageId.Split('|');
                PackageId = packageArray[0];
                RegistryKey = packageArray[1];
                ApplicationProcessName = packageArray[2];
            }

            ExamMetaPackage = InternetNugetManager.GetPackageByID(PackageId, false);
            // When the meta package is not found, ExamPackages stays null and DownloadSize stays
            // 0; DownloadManager skips such exams before reading PackagesToDownload.
            if (ExamMetaPackage != null)
            {
                ExamPackages = InternetNugetManager.GetDependencies(ExamMetaPackage, RegistryKey, ApplicationProcessName);
                // The meta package itself joins the list, so it is downloaded and counted in
                // DownloadSize too.
                ExamPackages.Add(ExamMetaPackage);
                foreach (var package in ExamPackages)
                {
                    DownloadSize += GetPackageSize(package);
                }
            }
        }

        /// <summary>
        /// A package is needed unless a downloaded one has the same Id (case-sensitive) and an
        /// equal or higher version; e.g. needing 1.2 with 1.1 downloaded keeps it, while 1.2 or 1.3
        /// drops it. Null entries are dropped, and the list is rebuilt on every read.
        /// </summary>
        public List<IPackage> PackagesToDownload =>
            ExamPackages.Where(
                                examPackage =>
                                    // ReSharper disable once ConvertClosureToMethodGroup
                                    examPackage != null && !DownloadedPackages.Any(
                                                                                    downloadedPackage =>
                                                                                        examPackage.Id.Equals(downloadedPackage.Id) &&
                                                                                        examPackage.Version <= downloadedPackage.Version)).ToList();

        private long GetPackageSize(IPackage package)
        {
            return InternetNugetManager.GetPackageFileSize(package.Id);
        }
    }
}
