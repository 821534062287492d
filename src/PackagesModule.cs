/*
 * Serves package management over HTTP routes under "Packages": downloading, removing, reinstalling
 * and updating NuGet packages, listing downloaded or available ones, and pulling updates from a
 * LAN server. Most handlers that change packages run their work inside one static lock and set
 * InternetNugetManager.ServerisUpdating while a LAN host is busy. Heavy work is handed to
 * InternetNugetManager, sometimes on a background thread that the handler waits on briefly through
 * a ManualResetEvent. Update runs take their list from GetAllUpdates and call
 * DownloadExtractPackage for each package, which turns every outcome into an APIResult instead of
 * throwing. After a run, the code saves statistics or settings, uploads metrics and clears the LAN
 * feed cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Nancy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet;
using Nancy.Extensions;
using System.Diagnostics;
using log4net;
using Obvorix.Common;
using Obvorix.Data;
using Obvorix.Data.Enums;
using Common;
using Common.Web.Services;

namespace PelvoTia
{
	public class PackagesModule : NancyModule
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(PackagesModule));
		/// <summary>
		/// Static, so every instance of the module shares one lock; only one locked handler section
		/// runs at a time, but work started on a background thread keeps going after the lock is
		/// released.
		/// </summary>
		private static object _updateLock = new object();
		/// <summary>
		/// Set while UpdateAllPackages holds the lock and cleared in its finally block.
		/// </summary>
		private static bool _isDownloading;

		/// <summary>
		/// Routes are relative to the "Packages" base path, so "download" is served at POST
		/// /Packages/download.
		/// </summary>
		public PackagesModule()
			: base("Packages")
		{
			Post["download"] = DownloadExams;
			Post["downloadWait"] = DownloadWait;
			Get["downloaded"] = GetDownloadedPackages;
			Post["remove"] = RemoveExams;
			Post["updateexamavailable"] = IsExamUpdateAvailable;
			Get["sysupdates"] = SystemUpdates;
			Get["availableUpdates"] = GetAvailableUpdates;
			Post["update"] = UpdatePackages;
			Post["updatePackageList"] = UpdateSpecificPackages;
			Get["updatelan"] = UpdateAllPackagesFromLANServer;
			Post["exportupdates"] = ExportUpdates;
			Post["importupdates"] = ImportUpdates;
			Post["getfileversion"] = GetFileVersion;
			Post["isexaminstalled"] = IsExamInstalled;
			Get["ReinstallExam/{packageID}"] = ReinstallExam;
		}

		private object IsExamInstalled(dynamic parameters)
		{
			// The body must be a JSON array of strings, and only its first Id is checked; an empty
			// array throws an index error, and a non-array body makes the cast null and throws.
			var ids = (JsonConvert.DeserializeObject(this.Request.Body.AsString()) as JArray).ToObject<List<string>>();
			return InternetNugetManager.IsLocalPackage(ids[0]);
		}

		public object GetFileVersion(dynamic parameters)
		{
			try
			{
				dynamic data = JsonConvert.DeserializeObject(Request.Body.AsString());

				return PackageUtilities.GetFileVersion(data);
			}
			catch (Exception ex)
			{

				Log.Error(ex);
				throw;
			}



		}

		private object UpdateSpecificPackages(dynamic parameters)
		{
			try
			{
				// An empty array gives an empty dictionary, which UpdateAllPackages treats like no
				// list and updates every available package.
				var packages = (JsonConvert.DeserializeObject(this.Request.Body.AsString()) as JArray).ToObject<List<string>>();
				var updateList = new Dictionary<string, string>();
				foreach (var update in packages)
				{
					// Add throws on a duplicate Id in the request, and the request then fails with
					// its message.
					updateList.Add(update, update);
				}
				// Keys and values are both the Id, matching the shape UpdateAllPackages builds
				// from available updates, because it intersects the two as key/value pairs; case
				// must match exactly.
				return UpdateAllPackages(updateList);
			}

			catch (Exception ex)
			{

				Log.Error(ex);
				throw;
			}

			
		}

		private object UpdatePackages(dynamic parameters)
		{
			return UpdateAllPackages();
		}
		
		private object SystemUpdates(dynamic parameters)
		{
			return InternetNugetManager.GetSystemUpdates();
		}

		private object UpdateAllPackagesFromLANServer(dynamic parameters)
		{
			return UpdatePackagesFromLANServer();
		}

		/// <summary>
		/// This is used for forced LAN updates
		/// </summary>
		/// <returns></returns>
		public bool UpdatePackagesFromLANServer()
		{
			// Returns false when a download is started or one is already running, and true only
			// when there is nothing to fetch and the downloader is idle.
			var packagesToUpdateOrInstall = GetLanPackages();

			if (packagesToUpdateOrInstall.Any() && !DownloadManager.Instance.IsDownloading)
			{
				// The download runs in the background, so the settings below are stamped when it
				// starts, not when it finishes.
				var updateThread = new Thread(() =>
				{
					DownloadManager.Instance.DownloadPackages(packagesToUpdateOrInstall);
				});
				updateThread.Start();

				ConfigManager.Instance.UpdateSettings.LastUpdate = DateTime.Now;
				// Next update is now plus the configured interval, e.g. a 6-hour interval at 10:00
				// gives 16:00.
				ConfigManager.Instance.UpdateSettings.NextUpdate = DateTime.Now +
														 TimeSpan.FromMilliseconds(
															 ConfigManager.Instance.UpdateSettings.UpdateInterval.TotalMilliseconds);
				ConfigManager.Instance.Save(true);
				UploadManager.UploadDownloadMetrics();
				return false; //Downloader is busy
			}

			return !DownloadManager.Instance.IsDownloading;
		}

		/// <summary>
		/// Retries by recursion: attempt starts at 1 and grows on each failure, so the fifth
		/// failure makes it 6 and rethrows, giving at most five calls.
		/// </summary>
		private string GetLanPackagesFromServer(int attempt = 1)
		{
			try
			{
				var lanAPI = new LANAPI();
				return lanAPI.GetIt("AllPackages").ToString();
			}
			catch (Exception ex)
			{
				++attempt;
				if (attempt > 5)
				{
					// If we fail 5 times, then throw the exception back up the stack
					throw;
				}
				// If the server answers, the failure is logged and retried at once; otherwise the
				// code first waits for the server to come back.
				if (Updater.ServerAvailable())
				{
					Log.Warn(ex);
					return GetLanPackagesFromServer(attempt); // Try again
				}
				else
				{
					DownloadManager.WaitTillServerIsAvailable(1);
					return GetLanPackagesFromServer(attempt); // Try again
				}
			}
		}

		private List<IPackage> GetLanPackages()
		{
			try
			{
				// Any failure here, including five failed fetches or unreadable JSON, is logged
				// and yields an empty list, so the LAN update starts nothing.
				var serverPackages = JsonConvert.DeserializeObject<List<PackageInfo>>(GetLanPackagesFromServer());

				return PackagesToUpdateOrInstall(serverPackages);
			}
			catch (Exception ex)
			{
				Log.Error("Unable to get a list of LAN packages from the server. Skipping LAN updates.", ex);
			}

			return new List<IPackage>(); //Return no updates if there was a problem
		}

		private List<IPackage> PackagesToUpdateOrInstall(List<PackageInfo> serverPackages)
		{
			var localPackages = InternetNugetManager.Manager.LocalRepository.GetPackages().ToList();
			// Keeps a server package unless a local one has the same Id and an equal or higher
			// version: server Foo 2.0 against local Foo 1.5 is kept, against local Foo 2.0 is
			// dropped. Id comparison is case-sensitive, so "foo" and "Foo" do not match.
			var serverFilteredPackages = serverPackages.Where(serverPackage => !IsSameOrNewerOnLocal(localPackages, serverPackage)).ToList<IPackage>();

			Log.Info(String.Join("\r\n", serverFilteredPackages));

			return serverFilteredPackages;
		}

		private bool IsSameOrNewerOnLocal(List<IPackage> localPackages, PackageInfo serverPackage)
		{
			return localPackages.Any(localPackage => ArePackagesTheSame(serverPackage, localPackage));
		}

		private bool ArePackagesTheSame(PackageInfo sourcePackage, IPackage localPackage)
		{
			return sourcePackage.Id.Equals(localPackage.Id) && localPackage.Version >= sourcePackage.Version;
		}

		public object UpdateAllPackages(Dictionary<string, string> updateList = null, bool prelease = false)
		{
			// This return comes before the try, so the finally cleanup does not run when an exam
			// is running or the server is unavailable.
			if (Updater.IsExamrunning() || Updater.ServerAvailable() == false)
			{
				return null;
			}
			try
			{
				lock (_updateLock)
				{
					_isDownloading = true;

					// On a LAN host the flag tells clients the host is updating; the finally block
					// clears it.
					if (ConfigManager.Instance != null && ConfigManager.Instance.LANConfiguration != null)
					{
						if (ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)
						{
							InternetNugetManager.ServerisUpdating = true;
						}
					}

					// ToDictionary throws if two updates share the same Id, and the exception
					// leaves through the finally block.
					var UpdatePkgs = GetAllUpdates(prelease).ToDictionary(package => package.Id, package => package.Id);
					Dictionary<string, string> packagesToDownload;

					if (updateList != null && updateList.Count > 0)
					{
						// Requested Ids with no available update are dropped: a request for A and
						// X with updates A and B downloads only A.
						packagesToDownload = updateList.Intersect(UpdatePkgs).ToDictionary(x => x.Key, y => y.Value);
					}
					else
					{
						packagesToDownload = UpdatePkgs;
					}

					if (packagesToDownload != null && packagesToDownload.Count > 0)
					{
						// If the package's statistic has AppData other than "|", the argument
						// becomes "Id|AppData", e.g. "Foo|abc"; otherwise it is just the Id. The
						// second argument is false on a LAN host and true elsewhere.
						var downloadResult =
							packagesToDownload.ToDictionary(
								package => package.Key,
								package => DownloadExtractPackage(
								PackageUtilities.PackageDownloadStatistics?.FirstOrDefault(packagestat => packagestat.PackageID == package.Key)?.AppData != null ?
								(
									PackageUtilities.PackageDownloadStatistics?.FirstOrDefault(packagestat => packagestat.PackageID == package.Key)?.AppData != "|" ? package.Key + "|" +  PackageUtilities.PackageDownloadStatistics?.FirstOrDefault(packagestat => packagestat.PackageID == package.Key)?.AppData :
									package.Key
								) :
								package.Key,
								!(
									(ConfigManager.Instance.LANConfiguration != null) 
									&& 
									(ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)
								), prelease
								)
							);
						List<string> migratedpackages = new List<string>();

						// A statistic with a missing or empty history counts as not migrated.
						PackageUtilities.PackageDownloadStatistics.Where(packageStat => packageStat.History?.LastOrDefault()?.Migrated == true).ToList().ForEach((Action<DownloadedPackage>)delegate (DownloadedPackage pack) {
							migratedpackages.Add(pack.PackageID);
						});

						// For each package in this run, one migrated statistic with that Id is
						// removed, whatever its entry in downloadResult says.
						foreach (var pack in packagesToDownload)
						{
							if (migratedpackages.Contains(pack.Key))
							{
								PackageUtilities.PackageDownloadStatistics.Remove(PackageUtilities.PackageDownloadStatistics.First(packstats => packstats.PackageID == pack.Key && packstats.History?.LastOrDefault()?.Migrated == true));
							}
						}

						PackageUtilities.SaveStats();

						ConfigManager.Instance.UpdateSettings.LastUpdate = DateTime.Now;
						ConfigManager.Instance.UpdateSettings.NextUpdate = DateTime.Now +
																 TimeSpan.FromMilliseconds(
																	 ConfigManager.Instance.UpdateSettings.UpdateInterval.
																		 TotalMilliseconds);
						ConfigManager.Instance.Save(false);
						UploadManager.UploadDownloadMetrics();

						return JsonConvert.SerializeObject(downloadResult);
					}
					else
					{
						return null; ;
					}
				}
			}
			finally
			{
				// Runs after a successful return, a null return or an exception, resetting the
				// shared flags, the download list and the LAN feed cache.
				_isDownloading = false;
				// The host flag is cleared only once the downloads are over, so LAN clients see
				// the host as updating while packages are being fetched.
				InternetNugetManager.ServerisUpdating = false;
				InternetNugetManager.ClearDownloadPackages();
				LANModule.ClearFeedCache();
			}
		}

		/// <summary>
		/// Removes the installed files of every other version of the package, using each old
		/// version's .nupkg entry list as the list of files to delete under the uninstall root.
		/// </summary>
		internal void DeleteOldFiles(IPackage package)
		{
			string root = RegistryUtilities.ConsoleUninstallLocation;

			var dir = new DirectoryInfo(Path.Combine(root, "SoftwareUpdate"));

			var packageKey = package.Id + ".";
			// Only "Id.Version" folders are this package's; "Id.Other.Version" is another package.
			var packages = dir.GetDirectories().Where(dir0 => dir0.Name.StartsWith(packageKey) && SemanticVersion.TryParse(dir0.Name.Substring(packageKey.Length), out _));

			foreach (var dirInfo in packages)
			{
				var name = dirInfo.Name;
				if (Directory.Exists(dirInfo.FullName))
				{
					// The current version's folder is skipped; if Version is null the name is
					// compared with "Foo." and no version folder matches it, so all of them are
					// processed.
					if (name.StartsWith(packageKey) && !(name.Equals(packageKey + package.Version?.ToString())))
					{
						//Only delete old packages.
						Log.Info("Deleting old package files for " + dirInfo.Name);
						// Takes the first .nupkg in the folder; a folder without one throws an
						// index error.
						using (var oldPackage = ZipFile.OpenRead((dirInfo.GetFiles("*.nupkg")[0]).FullName))
						{
							foreach (var entry in oldPackage.Entries)
							{
								// Entry names use forward slashes and may encode spaces as %20;
								// both are turned back into a Windows path under root.
								var file = new FileInfo(Path.Combine(root, entry.FullName.Replace("%20", " ").Replace("/", "\\")));
								// An entry name with ".." could resolve outside root; such files
								// are skipped.
								if (IsUnderFolder(root, file.FullName) && File.Exists(file.FullName))
								{
									File.Delete(file.FullName);
								}
							}
						}
					}
				}
			}
		}

		private static bool IsUnderFolder(string folder, string path)
		{
			// The trailing separator keeps "C:\App" from matching "C:\AppOld\x"; an empty folder
			// means the current directory, and the comparison ignores case.
			var basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		public void UpdateRequiredPackages()
		{
			var reqpackages = new Dictionary<string, string>();

			// Keeps the first entry for each Id, so duplicate required updates are applied once.
			InternetNugetManager.GetRequiredUpdates.ForEach(x => {
				if (!reqpackages.ContainsKey(x.Id))
				{
					reqpackages.Add(x.Id, x.Description);
				}
			});

			Log.Debug(JsonConvert.SerializeObject(reqpackages));

			if (ConfigManager.Instance.LANConfiguration != null)
			{
				if (ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)
				{
					InternetNugetManager.ServerisUpdating = true;
				}
			}

			if (reqpackages.Any())
			{
				// Runs UpdateExtractPackage synchronously for each Id in turn; the second argument
				// is false on a LAN host.
				reqpackages.ToDictionary(
					package => package.Key,
					package => UpdateExtractPackage(
						package.Key,
						!((ConfigManager.Instance.LANConfiguration != null) && (ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)
						)
					)
				);
			}

			InternetNugetManager.ServerisUpdating = false;

		}

		private object GetAvailableUpdates(dynamic parameters)
		{
			// LAN clients always get an empty list; other machines get the merged list from
			// GetAllUpdates.
			if (ConfigManager.Instance.LANConfiguration?.LANType == LanType.Client)
			{
				return new List<IPackage>();
			}

			return GetAllUpdates();
		}

		private object GetDownloadedPackages(dynamic parameters)
		{
			return PackageUtilities.PackageDownloadStatistics.Select(p => p.PackageID).ToList();
		}

		public object ReinstallExam(dynamic parameter)
		{ 
			InternetNugetManager.InitializeRepository();

			lock (_updateLock)
			{
				try
				{
					// The route value from "ReinstallExam/{packageID}", passed on as a dynamic.
					dynamic packageID = parameter.packageID;

					InternetNugetManager.Extract = true;

					if (ConfigManager.Instance.LANConfiguration != null)
					{
						if (ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)
						{
							InternetNugetManager.ServerisUpdating = true;
						}
					}

					var waitEvent = new ManualResetEvent(false);

					var updateThread = new Thread(() =>
					{
						// The worker signals waitEvent itself; the flag is cleared by this thread
						// when the reinstall ends, not by the handler.
						InternetNugetManager.ReinstallExam(packageID, waitEvent);
						InternetNugetManager.DeleteNuGetTemp();
						InternetNugetManager.ServerisUpdating = false;
					});
					updateThread.Start();
					// Waits at most 10 seconds, then replies "Downloading Packages" whether or not
					// the worker has signalled.
					waitEvent.WaitOne(10000);
					LANModule.ClearFeedCache();
					return JsonConvert.SerializeObject("Downloading Packages");
				}
				catch (Exception ex)
				{
					Log.Error(ex);
					var response = ("Unable to download all exams at this time. Please check connection to "
								+ InternetNugetManager.Repository.Source
								+ " including network, firewall, antivirus, and proxy settings.");
					// The message string converts to a Nancy Response, which is then marked 404.
					Response result = response;
					result.StatusCode = HttpStatusCode.NotFound;
					return result;
				}
			}
		}

		/// <summary>
		/// POST to "/Packages/download"
		/// </summary>
		public object DownloadExams(dynamic parameters)
		{
			InternetNugetManager.InitializeRepository();

			lock (_updateLock)
			{
				try
				{
					// Expects a body like {"Packages": [...], "IsDiagnostics": ..., "Extract":
					// ...}; a missing or null Extract means true.
					dynamic data = JsonConvert.DeserializeObject(Request.Body.AsString());
					var packages = (List<string>)(data.Packages.ToObject<List<string>>());

					InternetNugetManager.IsDiagnostics = data.IsDiagnostics;
					InternetNugetManager.Extract = data.Extract ?? true;

					if (ConfigManager.Instance.LANConfiguration != null)
					{
						if (ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)
						{
							InternetNugetManager.ServerisUpdating = true;
						}
					}

					var waitEvent = new ManualResetEvent(false);

					var updateThread = new Thread(() =>
					{
						InternetNugetManager.DownloadPackageAndDependencies(packages, waitEvent);
						InternetNugetManager.DeleteNuGetTemp();
						InternetNugetManager.ServerisUpdating = false;
						// The lambda captures data, so this reapplies this request's IsDiagnostics
						// value after the download.
						InternetNugetManager.IsDiagnostics = data.IsDiagnostics;
					});
					updateThread.Start();
					waitEvent.WaitOne(10000);
					LANModule.ClearFeedCache();
					UploadManager.UploadDownloadMetrics();
					return JsonConvert.SerializeObject("Downloading Packages");
				}
				catch (Exception ex)
				{
					Log.Error(ex);
					var response = ("Unable to download all exams at this time. Please check connection to "
								+ InternetNugetManager.Repository.Source
								+ " including network, firewall, antivirus, and proxy settings.");
					Response result = response;
					result.StatusCode = HttpStatusCode.NotFound;
					return result;
				}
			}
		}

		/// <summary>
		/// Synchronous form of download: packages are fetched one by one in request order while the
		/// lock is held, and the reply maps each Id to its APIResult.
		/// </summary>
		public object DownloadWait(dynamic parameters)
		{
			lock (_updateLock)
			{
				try
				{
					dynamic data = JsonConvert.DeserializeObject(Request.Body.AsString());
					var packages = (List<string>)(data.Packages.ToObject<List<string>>());

					InternetNugetManager.IsDiagnostics = data.IsDiagnostics;
					InternetNugetManager.Extract = data.Extract ?? true;

					InternetNugetManager.ClearCachedPackages();
					var downloadResult = new Dictionary<string, APIResult>();

					if (ConfigManager.Instance.LANConfiguration != null)
					{
						if (ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)
						{
							InternetNugetManager.ServerisUpdating = true;
						}
					}

					foreach (var package in packages)
					{
						// On a LAN client in diagnostics mode nothing is downloaded; each package
						// gets a success result with no data.
						if (ConfigManager.Instance.LANConfiguration?.LANType == LanType.Client && InternetNugetManager.IsDiagnostics)
						{
							downloadResult.Add(package,
								new APIResult
								{
									Data = null,
									Source = ResultSource.UpdateService,
									StatusInfo = new StatusInfo()
									{
										ErrorCode = 0,
										ErrorMessage = string.Empty,
										FriendlyMessage = string.Empty
									}
								});
						}
						else
						{
							// A duplicate Id in Packages makes Add throw, which skips the cleanup
							// below and is logged and rethrown.
							downloadResult.Add(package,
	DownloadExtractPackage(package,
		!((ConfigManager.Instance.LANConfiguration != null) && (ConfigManager.Instance.LANConfiguration.LANType == LanType.Host)), false));
						}
					}

					InternetNugetManager.DeleteNuGetTemp();
					InternetNugetManager.ServerisUpdating = false;
					InternetNugetManager.IsDiagnostics = data.IsDiagnostics;
					InternetNugetManager.ClearDownloadPackages();
					LANModule.ClearFeedCache();

					return JsonConvert.SerializeObject(downloadResult);
				}
				catch (Exception ex)
				{
					Log.Error(ex);
					throw;
				}
			}
		}

		/// <summary>
		/// POST to "/Packages/remove"
		/// </summary>
		public object RemoveExams(dynamic parameters)
		{
			// Replies 202 straight away; the catch below covers only reading the body and starting
			// the thread, not the removal itself.
			InternetNugetManager.InitializeRepository();

			lock (_updateLock)
			{
				try
				{
					var packages = JsonConvert.DeserializeObject<List<string>>(Request.Body.AsString());


					var updateThread = new Thread(() =>
					{
						InternetNugetManager.RemovePackageAndDependencies(packages);
						UploadManager.UploadDownloadMetrics();
					});
					updateThread.Start();
					return new Response
					{
						StatusCode = HttpStatusCode.Accepted,
						ReasonPhrase = "Removing Exam Content"
					};
				}
				catch (Exception ex)
				{
					Log.Error("Error removing exams. Message=" + ex.Message);
					return new Response
					{
						StatusCode = HttpStatusCode.InternalServerError,
						ReasonPhrase = "An error has occured removing exam content."
					};
				}
			}
		}

		/// <summary>
		/// Never throws for a failed download: ErrorCode 0 carries what
		/// DownloadPackageAndDependencies returned, ErrorCode 1 carries the exception. The package
		/// value may be "Id|AppData" as built by UpdateAllPackages.
		/// </summary>
		public APIResult DownloadExtractPackage(string package, bool extract = true, bool prelease = false)
		{
			var downloadstatus = new APIResult { StatusInfo = new StatusInfo(), Source = ResultSource.UpdateService };
			downloadstatus.StatusInfo.ErrorCode = 0;
			downloadstatus.StatusInfo.FriendlyMessage = "Package Downloaded successfully";
			try
			{
				var updated = InternetNugetManager.DownloadPackageAndDependencies(package, prelease);
				downloadstatus.Data = updated;
				// Temporary NuGet files are removed only on the success path.
				InternetNugetManager.DeleteNuGetTemp();
			}
			catch (Exception ex)
			{
				downloadstatus.StatusInfo.ErrorCode = 1;
				downloadstatus.StatusInfo.FriendlyMessage = ("Failed to download package " + package).AppendErrorNumber(ErrorNumber.DownloadPackageFailed);
				downloadstatus.Data = ex;
				Log.Error("Error in downloading package " + package + ": " + ex.Message);
			}

			return downloadstatus;
		}

		/// <summary>
		/// Merges regular updates with migrated-package updates, adding a migrated one only when no
		/// update with the same Id, ignoring case, is already listed.
		/// </summary>
		public List<IPackage> GetAllUpdates(bool prelease = false)
		{
			var packages = InternetNugetManager.GetUpdates(prelease);
			var migratedPackages = InternetNugetManager.GetUpdatesForMigratedPackages(true);

			// Combine the items in 'migratedPackages' which don't already exist in the pacakges list into the packges list
			foreach (var migratedPackage in migratedPackages)
			{
				if (!packages.Any(package => package.Id.Equals(migratedPackage.Id, StringComparison.InvariantCultureIgnoreCase)))
				{ 
					packages.Add(migratedPackage);
				}
			}

			var console = packages.FirstOrDefault(package => package.Id.Equals("Console", StringComparison.InvariantCultureIgnoreCase));
			var compass = packages.FirstOrDefault(package => package.Id.Equals("Compass", StringComparison.InvariantCultureIgnoreCase));
			var updater = packages.FirstOrDefault(package => package.Id.Equals("ObvorixUpdateService", StringComparison.InvariantCultureIgnoreCase));

			// Moves Console, then ObvorixUpdateService, then Compass to the end in that order:
			// [Compass, A, Console, B] becomes [A, B, Console, Compass].
			if (console != null)
			{
				packages.Remove(console);
				packages.Add(console);
			}

			if (updater != null)
			{
				packages.Remove(updater);
				packages.Add(updater);
			}

			if (compass != null)
			{
				packages.Remove(compass);
				packages.Add(compass);
			}

			// The logged count is of the whole merged list.
			Log.Info($"Found {packages.Count} migrated packages that can be updated.\r\n\r\n{JsonConvert.SerializeObject(packages.Select(package => new { package.Id, package.Version }), Formatting.Indented)}");

			InternetNugetManager.ClearCachedPackages();

			return packages;
		}

		public APIResult UpdateExtractPackage(string package, bool extract = true)
		{
			// A null or empty Id returns null rather than an APIResult.
			if (string.IsNullOrEmpty(package))
			{
				Log.Warn("Can not update or extract a package without an ID.");
				return null;
			}
			var downloadstatus = new APIResult { StatusInfo = new StatusInfo(), Source = ResultSource.UpdateService };
			// A running exam returns ErrorCode 1 without trying the update.
			if (Updater.IsExamrunning())
			{
				downloadstatus.StatusInfo.ErrorCode = 1;
				downloadstatus.StatusInfo.FriendlyMessage = "An exam driver is running. " + package;
				return downloadstatus;
			}
			try
			{
				downloadstatus.StatusInfo.ErrorCode = 0;
				downloadstatus.StatusInfo.FriendlyMessage = "Package Updated successfully";
				Log.Info("Repo data:" + InternetNugetManager.Repository.Source);

				// True only for the exact Id "ConsoleDiagnosticsPackage"; any other Id resets the
				// shared flag to false.
				InternetNugetManager.IsDiagnostics = package.Equals("ConsoleDiagnosticsPackage");

				var updated = InternetNugetManager.UpdatePackage(package);
				// Data is a one-element list holding whatever UpdatePackage returned.
				downloadstatus.Data = new List<IPackage> { updated };
			}
			catch (Exception ex)
			{
				downloadstatus.StatusInfo.ErrorCode = 1;
				downloadstatus.StatusInfo.FriendlyMessage = "Failed to update package " + package;
				downloadstatus.Data = ex;
				Log.Error("Error in updateing package " + package + ": " + ex.Message);
			}

			return downloadstatus;
		}

		public object IsExamUpdateAvailable(dynamic parameters)
		{
			try
			{
				// The body must be a JSON string literal such as "\"ExamA\""; a bare unquoted Id
				// fails to parse and is logged and rethrown.
				var examID = JsonConvert.DeserializeObject<string>(Request.Body.AsString());

				return JsonConvert.SerializeObject(InternetNugetManager.IsUpdateAvailable(examID));
			}
			catch (Exception ex)
			{

				Log.Error(ex);
				throw;
			}


		}

		public object ExportUpdates(dynamic parameters)
		{
			try
			{
				dynamic data = JsonConvert.DeserializeObject(Request.Body.AsString());

				// The parsed body is passed on as a dynamic; failures are logged and rethrown.
				return InternetNugetManager.ExportUpdates(data);
			}
			catch (Exception ex)
			{

				Log.Error(ex);
				throw;
			}



		}

		public object ImportUpdates(dynamic parameters)
		{
			try
			{
				dynamic data = JsonConvert.DeserializeObject(Request.Body.AsString());

				// Same pattern as ExportUpdates: dynamic body passed through, errors logged and
				// rethrown.
				return InternetNugetManager.ImportUpdates(data);
			}
			catch (Exception ex)
			{

				Log.Error(ex);
				throw;
			}



		}
	}
}
