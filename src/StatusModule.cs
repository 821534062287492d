/*
 * Serves the read-only status endpoints under the "Status" route prefix. They report service
 * uptime, package download and extraction counts, pending updates, the current download, exam
 * package progress, local drives, network addresses, per-exam estimates and GCO client readiness.
 * Most handlers read static state from the package and download managers and serialize it with
 * Json.NET. The GCO check also has a side effect: when the client is missing and nothing related
 * is downloading, it starts one background thread to fetch the client and Edge packages, guarded
 * by a static flag and lock.
 */
namespace PelvoTia
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obvorix.Common;
using Nancy;
using Newtonsoft.Json;
using NuGet;
using log4net;

public class StatusModule : NancyModule
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(StatusModule));
    /// <summary>
    /// Shared by all module instances; true from the moment a GCO fetch thread is started until
    /// that thread finishes, whether it succeeded or logged an error.
    /// </summary>
    private static bool IsExtracting = false;
    private static readonly object ExtractingLock = new object();
    
    /// <summary>
    /// Every route below is relative to the Status prefix, so an empty path and "service" both
    /// return the uptime.
    /// </summary>
    public StatusModule() : base("Status")
    {
      Get["" ] = GetServiceStatus;
      Get[ "service" ] = GetServiceStatus;
      Get[ "packages" ] = GetPackageStatus;
      Get[ "update" ] = GetUpdateStatus;
      Get[ "currentDownload" ] = GetCurrentDownload;
      Get[ "packageOperationStatus" ] = GetPackageOperationStatus;
      Get[ "drives" ] = GetDrives;
      Get[ "network" ] = GetNetwork;
      Get[ "examPackageStatuses/{idList}" ] = GetExamPackageStatuses;
      Get[ "GCOStatus" ] = GetGCOStatus;
    }

    /// <summary>
    /// Any exception from the readiness check, including one from reading the registry path or the
    /// file version, is logged and reported as not ready.
    /// </summary>
    private object GetGCOStatus(dynamic parameters)
    {
      try
      {
        return IsGCOReady();
      }
      catch (Exception exception)
      {
        Log.Warn("Unable to provide gco installation status. ", exception);
        return false;
      }
    }

    /// <summary>
    /// Picks the GCO build from the update services URL and checks its files on disk. If they are
    /// absent and neither related package is downloading, it starts a background fetch. The result
    /// reflects disk state at call time only, so a caller polls again to see what the fetch did.
    /// </summary>
    private bool IsGCOReady()
    {
      var rootPath = RegistryUtilities.ConsoleUninstallLocation;
      string executableFolder = "";
      string gcoPackageID = "";
      string edgePackageID = "";

      string consoleUpdateServices = ConfigManager.Instance.GetServerUrl("URL_ConsoleUpdateServices");
      
      if (consoleUpdateServices.TrimStart().StartsWith("https://test", StringComparison.CurrentCultureIgnoreCase) || 
          consoleUpdateServices.TrimStart().StartsWith("https://stag", StringComparison.CurrentCultureIgnoreCase))
      {
        executableFolder = System.IO.Path.Combine(rootPath, "gco_uat");
        gcoPackageID = "ITS_SB_UAT";
        edgePackageID = "ITS_SB_Edge_UAT";
      }
      else
      {
        executableFolder = System.IO.Path.Combine(rootPath, "gco");
        gcoPackageID = "ITS_SB";
        edgePackageID = "ITS_SB_Edge";
      }

      var gcoExists = false;

      if (System.IO.Directory.Exists(executableFolder))
      {
        // check the v5 executable first
        var v5Executable = System.IO.Path.Combine(executableFolder, "gco.exe");

        // Both checks below run only when gco.exe exists; with no folder or no executable,
        // gcoExists stays false.
        if (System.IO.File.Exists(v5Executable))
        {
          // Check the version of the executable
          Version requiredVersion = new Version("12.0.0.0");
          var currentVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(v5Executable).FileVersion.ToString());

          if (currentVersion < requiredVersion)
          {
            gcoExists = true;
          }

          // Check if the edge runtime exists
          var requiredEdgeRuntimeLocation = System.IO.Path.Combine(executableFolder, "runtimes", "FixedVersionEdge", "msedgewebview2.exe");

          // AND check if the edge runtimes exist
          var runtimeLibrary = System.IO.Path.Combine(executableFolder, "runtimes", "win-x86", "native", "WebView2Loader.dll");

          // The fixed WebView2 runtime executable and the x86 loader library must both be present
          // for this check to mark the install as ready.
          if (System.IO.File.Exists(requiredEdgeRuntimeLocation) &&
              System.IO.File.Exists(runtimeLibrary))
            gcoExists = true;
        }
      }

      // Check if anything is currently downloading
      if (DownloadManager.Instance.CurrentPackageDownloading != gcoPackageID && DownloadManager.Instance.CurrentPackageDownloading != edgePackageID)
      {
        // A fetch is skipped while either the GCO or the Edge package is the one currently
        // downloading.
        if (!gcoExists)
        {
          // The flag is checked and set under a lock before the thread starts, so two requests
          // arriving close together cannot both start a thread.
          lock (ExtractingLock)
          if (!IsExtracting)
          {
            IsExtracting = true;
            var downloadThread = new Thread(() =>
            {
              var pm = new PackagesModule();
              try
              {
                // check if the package is downloaded
                var gcoPackage = InternetNugetManager.DownloadedPackages.FirstOrDefault(m => m.Id == gcoPackageID);
                // A downloaded package is only extracted when it is the latest version. A missing
                // or outdated one goes through a full download and extract instead. The same
                // choice is then made for the Edge package.
                if (gcoPackage?.IsLatestVersion == true)
                {
                  // "Download" Exists, attempt to extract
                  InternetNugetManager.AttemptExtractPackages(new List<IPackage>()
                  {
                    InternetNugetManager.DownloadedPackages.FirstOrDefault(m => m.Id == gcoPackageID)
                  }, null, false);
                }
                else
                {
                  pm.DownloadExtractPackage(gcoPackageID, true, false);
                }

                var edgePackage = InternetNugetManager.DownloadedPackages.FirstOrDefault(m => m.Id == edgePackageID);
                if (edgePackage?.IsLatestVersion == true)
                {
                  // "Download" Exists, attempt to extract
                  InternetNugetManager.AttemptExtractPackages(new List<IPackage>()
                  {
                    InternetNugetManager.DownloadedPackages.FirstOrDefault(m => m.Id == edgePackageID)
                  }, null, false);
                }
                else
                {
                  pm.DownloadExtractPackage(edgePackageID, true, false);
                }
              }
              catch (Exception exception)
              {
                // A failure in the GCO step also skips the Edge step, because both share this one
                // try block.
                Log.Warn("Something went wrong while downloading or extracting GCO.", exception);
              }

              // Reset after the try and catch, so a later request can start a new fetch even when
              // this one failed.
              IsExtracting = false;
            });

            downloadThread.Start();
          }
        }
      }

      // Returned without waiting for the thread.
      return gcoExists;
    }

    /// <summary>
    /// Each count looks only at a package's last history entry; packages with no history are
    /// counted nowhere. A last entry with both download times and only an extraction start counts
    /// as Downloaded and Extracting at once.
    /// </summary>
    public string GetPackageStatus(dynamic parameters)
    {
      var results = JsonConvert.SerializeObject(new
      {
        Downloaded = PackageUtilities.PackageDownloadStatistics.Count(package => package.History?.LastOrDefault()?.DownloadEndTime != null),
        Downloading = PackageUtilities.PackageDownloadStatistics.Count(package => package.History?.LastOrDefault()?.DownloadStartTime != null && package.History.Last().DownloadEndTime == null),
        Extracted = PackageUtilities.PackageDownloadStatistics.Count(package => package.History?.LastOrDefault()?.ExtractionEndTime != null),
        Extracting = PackageUtilities.PackageDownloadStatistics.Count(package => package.History?.LastOrDefault()?.ExtractionStartTime != null && package.History.Last().ExtractionEndTime == null)
      });

      return results;
    }
    
    public string GetServiceStatus(dynamic parameters)
    {
      // Uptime is the local clock minus Updater.StartTime, serialized as a JSON value.
      var results = JsonConvert.SerializeObject(DateTime.Now - Updater.StartTime);
      
      return results;
    }

    public object GetUpdateStatus(dynamic parameters)
    {
      return JsonConvert.SerializeObject(InternetNugetManager.GetUpdates(false).Count + InternetNugetManager.GetUpdatesForMigratedPackages(false).Count);
    }

    private object GetCurrentDownload(dynamic parameters)
    {
      return JsonConvert.SerializeObject(DownloadManager.Instance);
    }

    private object GetPackageOperationStatus(dynamic parameters)
    {
      // Any operation value other than Remove is reported as "Download".
      return JsonConvert.SerializeObject(new
      {
        PackageBeingStarted = ExamPackages.PackageOperationsStatus.CurrentPackageName,
        ExamsInCurrentTask = ExamPackages.PackageOperationsStatus.PackagesCount,
        CompletedPackages = ExamPackages.PackageOperationsStatus.CompletedPackagesCount,
        CurrentPackageOperation = ExamPackages.PackageOperationsStatus.CurrentPackageOperation == ExamPackages.PackageOperationsStatus.PackageOperation.Remove ? "Remove" : "Download",
        ExamPackageListBuilt = ExamPackages.PackageOperationsStatus.PackagesListBuilt,
        CleaningExamsDirectory = ExamPackages.PackageOperationsStatus.CleaningExamsDirectory,
        // For backwards compatibility 
        Active = ExamPackages.PackageOperationsStatus.Active
      });
    }

    /// <summary>
    /// Network, optical and other drive types are left out, as are drives that are not ready.
    /// </summary>
    public object GetDrives(dynamic parameters)
    {
      // Each drive is written as .NET Framework's DriveInfo serializes itself, which Mono does not implement.
      return JsonConvert.SerializeObject(System.IO.DriveInfo.GetDrives().Where(drive => ( drive.DriveType == System.IO.DriveType.Removable || drive.DriveType == System.IO.DriveType.Fixed ) && drive.IsReady).Select(drive => new { _name = drive.Name }).ToArray());
    }

    /// <summary>
    /// Returns the host's IPv4 addresses and the first of them as the primary one. The object is
    /// returned unserialized and is left to Nancy's response handling.
    /// </summary>
    private object GetNetwork(dynamic parameters)
    {
      // FirstOrDefault yields null when the host has no IPv4 address, and primaryIp is then null.
      var primaryIp = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
          .FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
          ?.ToString();

      var ipAddresses = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
                              .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                              .Select(ip => ip.ToString()).ToList();
      // The host name is appended last, so the list is never empty even when no IPv4 address is
      // found.
      ipAddresses.Add(System.Net.Dns.GetHostName());

      return new
      {
        ipAddresses,
        primaryIp
      };
    }

    /// <summary>
    /// idList is a comma-separated list of exam IDs from the route; "A,B,C" gives three lookups. An
    /// exam whose lookup throws is logged and left out of both the list and the total size. Any
    /// other failure returns a 500 response.
    /// </summary>
    public object GetExamPackageStatuses(dynamic parameters)
    {
      try
      {
        string idList = (string)parameters.idList;

        // With no IDs, the handler returns null rather than an empty result.
        if (string.IsNullOrEmpty(idList))
        {
          return null;
        }
        
        string[] exams = idList.Split(',');

        var examStatuses = new List<Obvorix.Data.UpdateServices.ExamStatus>();

        // Cache our packages
        InternetNugetManager.CachePackages();

        // Read after caching and before clearing, so every exam in this request is checked against
        // the same package list.
        var downloadedPackages = InternetNugetManager.DownloadedPackages;
        var downloadedPackagesId = downloadedPackages.Select(package => package.Id).ToList();

        long examPackageSizes = 0;

        foreach (var exam in exams)
        {
          try
          {
            var status = PackageUtilities.GetExamPackageStatus(
                            new ExamPackage(exam, downloadedPackages), downloadedPackagesId);
            
            examPackageSizes += status.DownloadSize;
              
            examStatuses.Add(status);
          }
          catch (Exception ex) {
            Log.Info("Unable to get package status information for " + exam, ex);
          }
        }

        InternetNugetManager.ClearCachedPackages();

        var averageDownloadSpeed = GetAverageDownloadSpeed();

        return new
        {
          TotalDownloadSize = Obvorix.Data.UpdateServices.ExamStatus.FormatDownloadSize(examPackageSizes),
          EstimatedAverageSpeed = averageDownloadSpeed == 0 ? "N/A" : averageDownloadSpeed.ToString("F") + " MB/s",
          EstimatedTimeOfCompletion = averageDownloadSpeed == 0 ? "N/A" : ((examPackageSizes / 1024.0 / 1024.0) / averageDownloadSpeed / 60).ToString("F") + " Minutes",
          ExamStatuses = examStatuses
        };
      }
      catch (Exception ex) {
        Log.Warn("Unable provide Exam Package estimates.", ex);
        return new Response() { StatusCode = HttpStatusCode.InternalServerError };
      }
    }

    /// <summary>
    /// Computes throughput in MB per second from history entries that have a server URL. It pools
    /// total size over total time rather than averaging the rate of each download.
    /// </summary>
    public double GetAverageDownloadSpeed()
    {
      var cacheHistory = PackageUtilities.PackageDownloadStatistics.Where(statistic => !String.IsNullOrEmpty(statistic.ServerUrl)).ToList();
      
      double totalSize = 0;
      double totalTime = 0;

      int recordsUsed = 0;

      foreach (var packageHistory in cacheHistory)
      {
        foreach (var stat in packageHistory.History)
        {
          // Filter exceptions
          if (stat.Migrated)
            continue;
          // Downloads under 1 MB are skipped along with migrated entries and entries missing
          // either timestamp.
          if (stat.SizeInMB < 1)
            continue;
          if (stat.DownloadEndTime == null || stat.DownloadStartTime == null)
            continue;

          // Valid stat
          totalSize += stat.SizeInMB;
          totalTime += (((TimeSpan)(stat.DownloadEndTime - stat.DownloadStartTime)).TotalSeconds);
          recordsUsed++;
        }
      }

      // More than 10 valid records are required, so exactly 10 still returns 0. For example, 12
      // records totaling 600 MB over 300 seconds give 2 MB/s.
      if (recordsUsed > 10)
        return totalSize / totalTime;

      return 0;
    }
  }
}
