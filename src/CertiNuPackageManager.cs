/*
 * Installs and removes NuGet packages by unpacking each .nupkg's content files into the console
 * install folder, or under the public profile folder for entries starting with Public\, rather
 * than leaving them in the packages folder. The package manager calls OnExpandFiles and
 * OnRemoveFiles; these record the package in the local repository and hand off to ExtractPackage
 * or RemovePackage. Extraction maps each zip entry to a target path, rejects any that resolves
 * outside its base folder, and retries files that fail to write. It then runs the package's tools
 * and applies the last-write times listed in a .timeStamps entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Obvorix.Common;
using log4net;
using Newtonsoft.Json;
using NuGet;

namespace PelvoTia
{
    /// <summary>
    /// A Class that overrides the behavior of the default Nuget Package Manager.
    /// </summary>
    internal class CertiNuPackageManager : PackageManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CertiNuPackageManager));

        public CertiNuPackageManager(IPackageRepository sourceRepository, IPackagePathResolver pathResolver, IFileSystem packagesFolderFileSystem, IPackageRepository localRepository) : base(sourceRepository, pathResolver, packagesFolderFileSystem, localRepository)
        {
            // Turns off NuGet's package target check for every install done through this manager.
            SkipPackageTargetCheck = true;
        }

        protected override void OnExpandFiles(PackageOperationEventArgs e)
        {
            try
            {
                // The package is recorded before extraction so the catch below can undo it; on
                // failure it is removed again and the exception rethrown.
                LocalRepository.AddPackage(e.Package);
                // Files are extracted unless this machine is configured as a LAN host; a null
                // LANConfiguration counts as not a host. Packages whose Tags string contains
                // "System" anywhere are extracted even on a host.
                if ((ConfigManager.Instance.LANConfiguration == null || (ConfigManager.Instance.LANConfiguration != null && ConfigManager.Instance.LANConfiguration.LANType != Obvorix.Data.Enums.LanType.Host) || e.Package.Tags?.Contains("System") == true))
                {
                    //Possible override here if we are a host.
                    ExtractPackage(e.InstallPath, e.Package);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to extract the package " + e.Package.Id + ".");
                LocalRepository.RemovePackage(e.Package);
                throw;
            }
        }

        protected override void OnRemoveFiles(PackageOperationEventArgs e)
        {
            try
            {
                // Files are deleted before the repository entry is dropped, so a failed delete
                // leaves the package still recorded.
                RemovePackage(e.InstallPath, e.Package);
                LocalRepository.RemovePackage(e.Package);
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to remove the package. ExceptionMessage=" + ex.Message + ",PackageId=" + e.Package.Id);
                throw;
            }
        }

        public static void ExtractPackage(string installPath, IPackage package)
        {
            // The .nupkg is looked for first directly in installPath, then inside an Id.Version
            // subfolder; e.g. Id A at version 1.0 tries installPath\A.1.0.nupkg, then
            // installPath\A.1.0\A.1.0.nupkg.
            var nugetPackage = Path.Combine(installPath, package.Id + "." + package.Version + ".nupkg");
            if (!File.Exists(nugetPackage))
            {
                nugetPackage = Path.Combine(installPath, package.Id + "." + package.Version, package.Id + "." + package.Version + ".nupkg");
            }
            var newExtractPath = RegistryUtilities.ConsoleUninstallLocation;
            PackageUtilities.ExtractStarted(package, InternetNugetManager.RepositoryUrl);
            var timeStampsFilePath = "";
            using (var nupkgArchive = ZipFile.OpenRead(nugetPackage))
            {
                foreach (var zipEntry in nupkgArchive.Entries)
                {
                    // Zip entry names use '/' and may carry %20; they become Windows-style
                    // relative paths before the metadata check and path mapping.
                    var virtualPath = zipEntry.FullName.Replace("%20", " ").Replace("/", "\\");
                    if (IsPackageMeta(virtualPath, package.Id)) continue;

                    var extractedFilePath = GetExtractedFilePath(newExtractPath, virtualPath);

                    ExtractArchiveFile(zipEntry, extractedFilePath);
                    // Only the path of the last entry named .timeStamps is kept; its times are
                    // applied only after every entry is written, so no later extraction overwrites
                    // them.
                    if (zipEntry.Name.Equals(".timeStamps", StringComparison.OrdinalIgnoreCase))
                    {
                        timeStampsFilePath = extractedFilePath;
                    }
                }
                Log.Debug("Completed unzipping " + nugetPackage);
            }
            PackageUtilities.ExtractCompleted(package);
            // The package's tools run from a new ZipPackage opened on the same file, after the
            // archive above has been closed.
            InternetNugetManager.RunTools(new ZipPackage(nugetPackage));
            RunTimeStampFile(timeStampsFilePath);
        }

        private static void RemovePackage(string installPath, IPackage package)
        {
            PackageUtilities.RemoveStarted(package);
            var nugetPackage = Path.Combine(installPath, package.Id + "." + package.Version + ".nupkg");
            // Only the flat installPath location is checked here; if the .nupkg is not there, no
            // files are deleted but completion is still reported.
            if (!File.Exists(nugetPackage))
            {
                PackageUtilities.RemoveCompleted(package);
                return;
            }
            using (var nupkgArchive = ZipFile.OpenRead(nugetPackage))
            {
                foreach (var zipEntry in nupkgArchive.Entries)
                {
                    var virtualPath = zipEntry.FullName.Replace("%20", " ").Replace("/", "\\");
                    if (IsPackageMeta(virtualPath, package.Id)) continue;

                    // Uses the same mapping as extraction, so each deleted path is where
                    // ExtractPackage would have written that entry; the mapping may also create
                    // the entry's directory.
                    var extractedFilePath = GetExtractedFilePath(RegistryUtilities.ConsoleUninstallLocation, virtualPath);

                    Log.Info("Removing exam file. File=" + extractedFilePath);
                    InputOutputOperations.DeleteFile(extractedFilePath);
                }
            }

            PackageUtilities.RemoveCompleted(package);
        }

        private static void RunTimeStampFile(string timeStampFile)
        {
            // Empty when the package had no .timeStamps entry.
            if (string.IsNullOrEmpty(timeStampFile)) return;

            var extractedPath = new FileInfo(timeStampFile).DirectoryName;
            // The file is a JSON object mapping relative paths to tick counts; each value v
            // becomes new DateTime(v, Utc). Paths resolve against the folder holding .timeStamps,
            // not the console root.
            var fileDictionary = JsonConvert.DeserializeObject<Dictionary<string, long>>(File.ReadAllText(timeStampFile));

            foreach (var kvp in fileDictionary)
            {
                var legacyFile = InputOutputOperations.CombinePaths(extractedPath, kvp.Key.Replace('/', '\\'));
                // An entry that escapes that folder, e.g. "../x", stops the run with
                // InvalidDataException; entries handled before it keep their new times.
                if (!IsInsideFolder(extractedPath, legacyFile))
                {
                    throw new InvalidDataException("Time stamp entry " + kvp.Key + " points outside of " + extractedPath + ".");
                }

                File.SetLastWriteTimeUtc(legacyFile, new DateTime(kvp.Value, DateTimeKind.Utc));
            }
        }

        private static bool IsPackageMeta(string virtualPath, string packageId)
        {
            // Skips the Open Packaging Conventions parts and the package's own .nuspec; the prefix
            // comparisons are case-sensitive.
            return virtualPath.StartsWith("_rels") || virtualPath.StartsWith("package\\services") || virtualPath.StartsWith("[Content_Types].xml") || virtualPath.StartsWith(packageId + ".nuspec");
        }

        private static string GetExtractedFilePath(string consoleRoot, string virtualPath)
        {
            // Entries under Public\ (any case) go below the parent of the all-users desktop, e.g.
            // C:\Users\Public\Desktop gives C:\Users\Public, with the Public\ prefix stripped; all
            // other entries go below consoleRoot.
            var isPublic = virtualPath.StartsWith(@"Public\", StringComparison.InvariantCultureIgnoreCase);
            string currentUserProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
            currentUserProfile = isPublic ? new DirectoryInfo(currentUserProfile).Parent.FullName : currentUserProfile;

            var baseFolder = isPublic ? currentUserProfile : consoleRoot;
            var extractedFilePath = isPublic ? Path.Combine(currentUserProfile, virtualPath.Substring(@"Public\".Length)) : Path.Combine(consoleRoot, virtualPath);

            // Rejects entries such as "..\x" that resolve outside their base folder before any
            // directory is created for them.
            if (!IsInsideFolder(baseFolder, extractedFilePath))
            {
                throw new InvalidDataException("Package entry " + virtualPath + " points outside of " + baseFolder + ".");
            }

            if (!Directory.Exists(Path.GetDirectoryName(extractedFilePath)))
            {
                Log.Debug("Creating directory " + Path.GetDirectoryName(extractedFilePath));
                Directory.CreateDirectory(Path.GetDirectoryName(extractedFilePath));
            }
            return extractedFilePath;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator stops a sibling sharing a prefix, e.g. C:\app2 for folder
            // C:\app, from passing; an empty folder means the current directory, and case is
            // ignored.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void ExtractArchiveFile(ZipArchiveEntry zipArchiveEntry, string extractedFilePath)
        {
            var retryCount = 0;
            var extractionCompleted = false;
            while (!extractionCompleted)
            {
                // ++retryCount < 10 makes attempts 1 to 9 retryable and lets the tenth throw, so
                // an entry gets at most ten tries about a second apart.
                extractionCompleted = SafeExtract(zipArchiveEntry, extractedFilePath, ++retryCount < 10);
            }
        }

        private static bool SafeExtract(ZipArchiveEntry zipArchiveEntry, string extractedFilePath, bool reAttempt)
        {
            try
            {
                Log.Debug("Unziping file to: " + extractedFilePath);
                // An existing file is removed first through InputOutputOperations.DeleteFile, and
                // ExtractToFile is also told to overwrite.
                if (File.Exists(extractedFilePath))
                {
                    Log.Debug("File " + extractedFilePath + " already exists. Deleting previous version.");
                    Obvorix.Common.InputOutputOperations.DeleteFile(extractedFilePath);
                }
                zipArchiveEntry.ExtractToFile(extractedFilePath, true);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Error extracting " + extractedFilePath, e);
                if (!reAttempt)
                    throw;

                // A failure that may still be retried waits one second and returns false so
                // ExtractArchiveFile loops again.
                Thread.Sleep(1000);
                return false;
            }
        }
    }
}
