/*
 * Serves LAN clients a NuGet v2-style API under api/v2/, built from the packages held by
 * InternetNugetManager. Each route maps to an async handler, and the handlers return one of three
 * things: a JSON string, the text of an embedded resource, or an Atom/OData XML feed streamed
 * through StreamResponse. Feeds built by ToODataFeed and ToODataEntryXElement are stored as
 * strings in a static MemoryCache, with one key per query, until ClearFeedCache empties it.
 * FindPackageById can start a download of a package and its dependencies under a static lock, and
 * it sets ServerisUpdating while the download runs. While that flag is set, GetPackages answers
 * null.
 */
using Obvorix.DataLibrary.Models;
using log4net;
using NuGet;
using Nancy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Caching;
using MemoryCache = System.Runtime.Caching.MemoryCache;
using System.Web;
using HttpUtility = System.Web.HttpUtility;
using System.Xml;
using System.Xml.Linq;
using Obvorix.Common;

using Nancy.Responses;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace PelvoTia
{
    public class LANModule : NancyModule
  {
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(LANModule));
    /// <summary>
    /// Static, so cached feed strings outlive each module instance and are shared by every request.
    /// Entries are added with a default CacheItemPolicy, which sets no expiration, so they stay
    /// until removed here or evicted by the cache.
    /// </summary>
    private static MemoryCache FeedCache = new MemoryCache("LAN");
    /// <summary>
    /// Shared by all requests, so only one FindPackageById call at a time can check and set the
    /// updating flag.
    /// </summary>
    private static readonly object DownloadLock = new object();
    /// <summary>
    /// The base path is prefixed to every route below, so for example "/packages" is served at
    /// api/v2/packages.
    /// </summary>
    public LANModule() : base("api/v2/")
    {
            Get["", true] = async (x, ct) =>
            {
                return await GetNuGetDefaultResponse(x);
            };
            Get["/Language", true] = async (x, ct) =>
            {
                return await GetLanguage(x);
            };
            Get["/ServerIsUpdating", true] = async (x, ct) => {
                return await ServerIsUpating(x);
            };
            Get["/ServerIsRunning", true] = async (x, ct) => {
             return await ServerIsRunning(x);
            };
            Get["/package/{id}/{version}", true] = async (x, ct) =>
            {
                return await DownloadPackage(x.id, x.version);
            };
            Get["/FindPackagesById()", true] = async (x, ct) => {
                return await FindPackageById(x);
            };
            Get["/packages", true] = async (x, ct) =>
            {
                return await GetPackages(x);
            };
            Get["/GetUpdates()", true] = async (x, ct) =>
            {
                return await GetUpdates(x);
            };
            Get["/$metadata", true] = async (x,ct) =>
            {
                return await GetMetadata(x);
            };
            // Returns JSON rather than Atom, listing the packages currently held in memory.
            Get["AllPackages", true] = async (x, ct) =>
            {
                return await GetAllDownloadedPackages(x);
            };
    }
    
    /// <summary>
    /// Removes every cached feed, so the next GetPackages, FindPackageById or GetUpdates call
    /// rebuilds its feed from the current DownloadedPackages.
    /// </summary>
    public static void ClearFeedCache()
    {
        foreach (var item in FeedCache)
        {
            FeedCache.Remove(item.Key);
        }
    }
    private object LANConfig(dynamic arg)
    {
      // Writes ClientUrl into the shared configuration object before serializing it, so this call
      // changes what later readers of LANConfiguration see.
      ConfigManager.Instance.LANConfiguration.ClientUrl = String.Format("http://{0}:{1}", ConfigManager.Instance.LANConfiguration?.LANServerAddress, ConfigManager.Instance.LANConfiguration?.LANServerPort);
      return JsonConvert.SerializeObject(ConfigManager.Instance.LANConfiguration);
    }

    private async Task<string> GetAllDownloadedPackages(dynamic parameters)
    {
        // Awaiting a 1 ms delay makes the handler yield once before its synchronous work; the
        // other async handlers here do the same.
        await Task.Delay(1);
        try
        {
            return JsonConvert.SerializeObject(InternetNugetManager.DownloadedPackages, typeof(NuGet.IPackage), Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings{});
        }catch(Exception e){
            // On a serialization failure the error is logged, ClearDownloadPackages is called, and
            // the collection is serialized again without the IPackage type hint.
            Log.Error("Error getting the list of currently downloaded packages.", e);
            InternetNugetManager.ClearDownloadPackages();
            return JsonConvert.SerializeObject(InternetNugetManager.DownloadedPackages);
        }
    }

    private async Task<string> ServerIsRunning(dynamic arg)
    {
        await Task.Delay(1);
        // Always answers "True" wrapped in V2Response, so a reply at all shows the server is
        // reachable.
        return JsonConvert.SerializeObject(new V2Response<string>("True"));
    }
    private async Task<Object> ServerIsUpating(dynamic arg)
    {
        await Task.Delay(1);
        // The bool becomes "True" or "False" inside the V2Response wrapper.
        return JsonConvert.SerializeObject(new V2Response<string>(InternetNugetManager.ServerisUpdating.ToString()));
    }
    private async Task<Object> GetLanguage(dynamic arg)
    {
        await Task.Delay(1);
        return JsonConvert.SerializeObject(new V2Response<string>(ConfigManager.Instance.SystemConfiguration.CTCLanguageCode));
    }
        private async Task<object> DownloadPackage(string id, string version)
        {
            await Task.Delay(1);
            // The match is on Id alone, so the first loaded package with that id is returned.
            var package = InternetNugetManager.DownloadedPackages.FirstOrDefault(m => m != null && m.Id == id);

            if (package != null)
            {
                // The stream factory is only invoked when the response is written. The MIME type
                // is looked up from the package's full name.
                return new StreamResponse(() => package.GetStream(), MimeTypes.GetMimeType(package.GetFullName()));
            }
            // When no package has that id, the handler returns null.
            return null;
        }

        private async Task<Object> GetPackages(dynamic arg)
        {
            await Task.Delay(1);
            Log.Info("Client Get Packages, Server Updating::" + InternetNugetManager.ServerisUpdating.ToString());
            if (!InternetNugetManager.ServerisUpdating)
            {
                List<IPackage> examPackages = InternetNugetManager.DownloadedPackages.ToList<IPackage>();
                // There is one fixed key for the whole package list, so the cached feed stays as
                // first built until ClearFeedCache runs.
                var cacheKey = "GetPackages";
                string feed = "";
                if (FeedCache.Contains(cacheKey))
                {
                    feed = (string)FeedCache.Get(cacheKey);
                }
                else
                {
                    // No examPackages list is passed here, so the entries in this feed carry no
                    // Dependencies element.
                    feed = ToODataFeed(examPackages.Where(m => m != null), "Packages");
                    FeedCache.Set(cacheKey, feed, new CacheItemPolicy());
                }

                string contentType = "application/atom+xml;charset=utf-8";
                return new StreamResponse(() => feed.AsStream(), contentType);
            }
            else
            {
                Log.Info("Server is downloading/updating pacakges");
                return null;
            }

        }

        private async Task<Object> FindPackageById(dynamic arg)
        {
            try
            {
                List<IPackage> examPackages = null;
                // Retreives the id from querystring parameters
                var packageid = HttpUtility.UrlDecode(Request.Query["id"].ToString()).Replace("'", "");

                // The key holds the id after URL-decoding and quote removal, so ?id='My.Pkg' gives
                // "FindPackageById:My.Pkg". Both the key and the Id match below are
                // case-sensitive.
                var cacheKey = string.Format("FindPackageById:{0}", packageid);
                string feed = "";

                if (FeedCache.Contains(cacheKey))
                {
                    feed = (string)FeedCache.Get(cacheKey);
                }
                else
                {
                    // A download starts only when no loaded package has this id and no other
                    // update is running. While the flag is set, GetPackages answers null. The
                    // lock lets one request at a time check and set the flag, and the flag is
                    // cleared even when the download throws.
                    lock (DownloadLock)
                    {
                        if (InternetNugetManager.DownloadedPackages.Where(m => m != null && m.Id == packageid).Count() == 0 && !InternetNugetManager.ServerisUpdating)
                        {
                            InternetNugetManager.ServerisUpdating = true;
                            try
                            {
                                // The list returned here is kept only to build the Dependencies
                                // string for the feed entries.
                                examPackages = InternetNugetManager.DownloadPackageAndDependencies(packageid);
                                InternetNugetManager.ClearDownloadPackages();
                            }
                            finally
                            {
                                InternetNugetManager.ServerisUpdating = false;
                            }
                        }
                    }

                    // DownloadedPackages is read again after the download. examPackages stays null
                    // when no download ran, either because the id was already loaded or because
                    // another update was running, and in that case the entries have no
                    // Dependencies element.
                    feed = ToODataFeed(InternetNugetManager.DownloadedPackages.Where(m => m != null && m.Id == packageid).AsEnumerable(), "FindPackageById", examPackages);

                    FeedCache.Set(cacheKey, feed, new CacheItemPolicy());
                }

                string contentType = "application/atom+xml;charset=utf-8";
                return new StreamResponse(() => feed.AsStream(), contentType);
            }
            catch (Exception ex)
            {
                // Any failure, including the query lookup, is logged at Info level with its
                // message only, and the route answers null.
                Log.Info(ex.Message);
                return null;
            }
         }

        private async Task<Object> GetUpdates(dynamic arg)
        {
            await Task.Delay(1);
            try
            {
                // Parses the packageIds and versions removing quotes
                var packageid = HttpUtility.UrlDecode(Request.Query["packageIds"].ToString()).Replace("'", "").Split('|');
                string[] versions = HttpUtility.UrlDecode(Request.Query["versions"].ToString()).Replace("'", "").Split('|');
                List<IPackage> examPackages = new List<IPackage>();
                for (int i = 0; i < packageid.Length; i++)
                {
                    // Ids are compared ignoring case. A loaded package is reported when its
                    // version string differs in any way from the one the client sent, not only
                    // when it is newer.
                    var updated = InternetNugetManager.DownloadedPackages.FirstOrDefault(m => m != null && m.Id.Equals(packageid[i].ToString(), StringComparison.InvariantCultureIgnoreCase));
                    if (updated != null && !(updated.Version.ToString() == versions[i])){
                        examPackages.Add(updated);
                    }
                }

                // The key repeats both lists, for example "GetUpdates:A|B:1.0|2.0", so each
                // distinct query gets its own cached feed.
                string cacheKey = string.Format("GetUpdates:{0}:{1}", string.Join("|", packageid), string.Join("|", versions));
                string feed = "";

                if (FeedCache.Contains(cacheKey))
                {
                    feed = (string)FeedCache.Get(cacheKey);
                }
                else
                {
                    feed = ToODataFeed(examPackages.AsEnumerable(), "GetUpdates");
                    FeedCache.Set(cacheKey, feed, new CacheItemPolicy());
                }

                string contentType = "application/atom+xml;charset=utf-8";
                return new StreamResponse(() => feed.AsStream(), contentType);
            }catch(Exception ex)
            {
                Log.Info(ex.Message);
                return null;
            }
        }
        
        private async Task<Object> GetMetadata(dynamic arg)
        {
            await Task.Delay(1);
            try
            {
                Log.Info("MetaData request recieved, creating response");
                // Returns the OData metadata document stored as an embedded resource string.
                return PelvoTia.Properties.Resources.MetaData;
            }catch(Exception e)
            {
                Log.Error(e);
                return null;
            }
        }

        private async Task<Object> GetNuGetDefaultResponse(dynamic arg)
        {
            await Task.Delay(1);
            try
            {
                Log.Info("Default MetaData");
                // The service root document also comes from an embedded resource.
                return PelvoTia.Properties.Resources.NuGetDefaultApiResponse;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return null;
            }
        }

    private string ToODataFeed(IEnumerable<IPackage> packages, string title, List<IPackage> examPackages = null)
    {
            try
            {
                string atom = "http://www.w3.org/2005/Atom";
                string id = String.Format(CultureInfo.InvariantCulture, "{0}/api/v2/{1}", String.Format("http://{0}:{1}", ConfigManager.Instance.LANConfiguration?.LANServerAddress, ConfigManager.Instance.LANConfiguration?.LANServerPort), title);
                XDocument document = new XDocument(
                    new XElement(XName.Get("feed", atom),
                        new XElement(XName.Get("id", atom), id),
                        new XElement(XName.Get("title", atom), title)));

                foreach (var package in packages)
                {
                    if (package != null)
                    {
                        // The same examPackages list is passed to every entry, so when it is set,
                        // all entries get the same Dependencies text.
                        document.Root.Add(ToODataEntryXElement(package, examPackages));
                    }
                }
                return document.ToString();
            }catch(Exception e)
            {
                // Any exception while building the feed is logged, and null is returned in place
                // of the XML.
                Log.Error(e);
                return null;
            }
    }

    private XElement ToODataEntryXElement(IPackage package, List<IPackage> examPackages = null)
    {
        string atom = "http://www.w3.org/2005/Atom";
        XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        string m = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        // contentUrl points at the package/{id}/{version} route of this module, so clients fetch
        // the package file through DownloadPackage.
        string contentUrl = String.Format(CultureInfo.InvariantCulture, "{0}/api/v2/package/{1}/{2}",
            String.Format("http://{0}:{1}", ConfigManager.Instance?.LANConfiguration?.LANServerAddress, ConfigManager.Instance?.LANConfiguration?.LANServerPort),
            package.Id,
            package.Version);
        string id = String.Format(CultureInfo.InvariantCulture, "{0}/api/v2/Packages(Id='{1}',Version='{2}')",
                    String.Format("http://{0}:{1}", ConfigManager.Instance?.LANConfiguration?.LANServerAddress, ConfigManager.Instance?.LANConfiguration?.LANServerPort),
                    package.Id,
                    package.Version);
            // The hash comes from the first statistic with the same PackageID whose latest history
            // entry has this version. When no such statistic exists, the hash is computed from the
            // package with SHA512.
            var packageStatistic = PackageUtilities.PackageDownloadStatistics.FirstOrDefault(packageStat => 
            packageStat.PackageID == package.Id
            && packageStat.History.Last().Version == package.Version.ToString() );
        var node = new XElement(XName.Get("entry", atom),
            new XAttribute(XNamespace.Xmlns + "d", d.ToString()),
            new XAttribute(XNamespace.Xmlns + "m", m.ToString()),
            new XElement(XName.Get("id", atom), id),
            new XElement(XName.Get("title", atom), package.Id),
            new XElement(XName.Get("content", atom),
                new XAttribute("type", "application/zip"),
                new XAttribute("src", contentUrl)),
            new XElement(XName.Get("properties", m),
                new XElement(d + "Version", package.Version),
                new XElement(d + "PackageHash", packageStatistic?.History.Last().Hash ?? package.GetHash("SHA512")),
                new XElement(d + "PackageHashAlgorithm", "SHA512"),
                new XElement(d + "Description", package.Description),
                new XElement(d + "IsLatestVersion", true),
                new XElement(d + "Listed", package.Listed)         
                ));
        if (examPackages != null)
        {
            // The last child of the entry is the m:properties element, so Dependencies is added
            // inside the properties, next to Version and the other fields.
            node.Elements().Last().Add(new XElement(d + "Dependencies", AddDependencies(examPackages)));
        }
        return node;
    }

    public string ToOData(IPackage package)
    {
        // Builds a standalone entry document without a Dependencies element.
        return new XDocument(ToODataEntryXElement(package)).ToString();
    }

    public string AddDependencies(List<IPackage> examPackages)
    {
        string dependencyValue = string.Empty;
        // Distinct removes repeated packages from the list. Only the first dependency set of each
        // package is read, and packages with no sets add nothing.
        examPackages.Distinct().ToList().ForEach(exam =>
        {
            if(exam.DependencySets.Count() > 0)
            {
                exam.DependencySets.First().Dependencies.ToList().ForEach(dependency =>
                {
                    // Each dependency is written as "Id:[MinVersion, ):|". Dependencies A 1.0 and
                    // B 2.0 give "A:[1.0, ):|B:[2.0, ):|".
                    dependencyValue += $"{dependency.Id}:[{dependency.VersionSpec.MinVersion.ToString()}, ):|";
                });
            }          
        });

        if (dependencyValue.EndsWith("|"))
        {
            // Dropping the final separator turns that example into "A:[1.0, ):|B:[2.0, ):". An
            // empty list or no dependencies gives an empty string.
            dependencyValue = dependencyValue.TrimEnd('|');
        }

        return dependencyValue;
    }
  }
}
