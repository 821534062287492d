/*
 * Lets an entry from a LAN host's package list act as a NuGet IPackage. Only Id and Version are
 * serialised, because the class opts in member by member. Every other member and method forwards
 * to the package in InternetNugetManager.Repository with the same Id and an equal Version. That
 * package is looked up on first use and then kept. The lookup uses First, so the first forwarded
 * call throws when the repository lists no such version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Newtonsoft.Json;
using NuGet;

namespace PelvoTia
{
    /// <summary>
    /// A package as a LAN host lists it in its AllPackages JSON. Only the Id and Version are read
    /// from the list; everything else, the package file included, comes from the host's feed.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PackageInfo : IPackage
    {
        /// <summary>
        /// Null until a forwarded member is first used, then kept for the object's life. Changing
        /// Id or Version afterwards does not redirect later calls.
        /// </summary>
        private IPackage _feedPackage;

        [JsonProperty]
        public string Id { get; set; }
        /// <summary>
        /// Must equal a version the feed lists for this Id, or the first forwarded call fails. The
        /// lookup compares SemanticVersion values, not their text.
        /// </summary>
        [JsonProperty]
        public SemanticVersion Version { get; set; }

        /// <summary>
        /// Looked up through FindPackagesById(), which a LAN host's feed serves.
        /// </summary>
        private IPackage FeedPackage => _feedPackage ?? (_feedPackage = InternetNugetManager.Repository.FindPackagesById(Id).First(package => package.Version == Version));

        public string Title => FeedPackage.Title;
        public IEnumerable<string> Authors => FeedPackage.Authors;
        public IEnumerable<string> Owners => FeedPackage.Owners;
        public Uri IconUrl => FeedPackage.IconUrl;
        public Uri LicenseUrl => FeedPackage.LicenseUrl;
        public Uri ProjectUrl => FeedPackage.ProjectUrl;
        public bool RequireLicenseAcceptance => FeedPackage.RequireLicenseAcceptance;
        public bool DevelopmentDependency => FeedPackage.DevelopmentDependency;
        public string Description => FeedPackage.Description;
        public string Summary => FeedPackage.Summary;
        public string ReleaseNotes => FeedPackage.ReleaseNotes;
        public string Language => FeedPackage.Language;
        public string Tags => FeedPackage.Tags;
        public string Copyright => FeedPackage.Copyright;
        public IEnumerable<FrameworkAssemblyReference> FrameworkAssemblies => FeedPackage.FrameworkAssemblies;
        public ICollection<PackageReferenceSet> PackageAssemblyReferences => FeedPackage.PackageAssemblyReferences;
        public IEnumerable<PackageDependencySet> DependencySets => FeedPackage.DependencySets;
        public Version MinClientVersion => FeedPackage.MinClientVersion;
        public Uri ReportAbuseUrl => FeedPackage.ReportAbuseUrl;
        public int DownloadCount => FeedPackage.DownloadCount;
        public IEnumerable<IPackageAssemblyReference> AssemblyReferences => FeedPackage.AssemblyReferences;
        public bool IsAbsoluteLatestVersion => FeedPackage.IsAbsoluteLatestVersion;
        public bool IsLatestVersion => FeedPackage.IsLatestVersion;
        public bool Listed => FeedPackage.Listed;
        public DateTimeOffset? Published => FeedPackage.Published;

        /// <summary>
        /// These methods go through the same cached lookup as the properties, so whichever member
        /// is used first pays for the repository query.
        /// </summary>
        public void ExtractContents(IFileSystem fileSystem, string extractPath) => FeedPackage.ExtractContents(fileSystem, extractPath);
        public IEnumerable<IPackageFile> GetFiles() => FeedPackage.GetFiles();
        public IEnumerable<FrameworkName> GetSupportedFrameworks() => FeedPackage.GetSupportedFrameworks();
        public Stream GetStream() => FeedPackage.GetStream();

        /// <summary>
        /// Gives, for example, "Foo 1.2.0". It reads only Id and Version, so it never triggers the
        /// feed lookup.
        /// </summary>
        public override string ToString() => Id + " " + Version;
    }
}
