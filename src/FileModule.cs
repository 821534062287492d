/*
 * Serves update files and client settings over HTTP with Nancy. The constructor maps GET routes to
 * handlers that stream files from the SoftwareUpdate and Data folders under the console install
 * location, report file sizes, and return language, LAN and server-state values as JSON strings.
 * The file handlers build a path from the route's filename and may append ".xml". Each then checks
 * the path with IsUnderFolder and answers 404 if it resolves outside its folder.
 */
using System;
using System.IO;
using Nancy;
using Nancy.Extensions;
using Nancy.Responses;
using Newtonsoft.Json;
using Obvorix.Common;
using Newtonsoft.Json.Linq;

namespace PelvoTia
{
	/// <summary>
	/// This Module inherits from the Nancy.Module which contains facilities for routing HTTP requests. 
	/// For each HTTP method you can specify a route.
	/// </summary>
	public class FileModule : NancyModule
	{
		public FileModule() : base()
		{
			Get["/SoftwareUpdate/{filename}"] = GetFile;
			Get["/SoftwareManifest/{filename}"] = GetSoftwareManifest;
			Get["/FileSize/{filename}"] = GetFileSize;
			Get["/Language"] = GetLanguage;
            Get["/ServerIsUpdating"] = ServerIsUpating;
            Get["/ServerIsRunning"] = ServerIsRunning;
            Get["/LANConfig"] = LANConfig;
        }

        private object LANConfig(dynamic arg)
        {
            ConfigManager.Instance.LANConfiguration.ClientUrl = string.Format("http://{0}:{1}"
                                                                                , ConfigManager.Instance.LANConfiguration?.LANServerAddress  
                                                                                , ConfigManager.Instance.LANConfiguration?.LANServerPort);
            return JsonConvert.SerializeObject(ConfigManager.Instance.LANConfiguration);

        }
        private object ServerIsRunning(dynamic arg)
        {
            return JsonConvert.SerializeObject(new JsonRunningResponse<string>("True"));
        }

        private object ServerIsUpating(dynamic arg)
        {
            return JsonConvert.SerializeObject(new ServerIsUpdatingResponse<string>(InternetNugetManager.ServerisUpdating.ToString()));
        }

        private object GetFileSize(dynamic arg)
		{
			string fileName = arg.filename.ToString();
			// "SoftwareManifest" is read as SoftwareManifest.xml from the Data folder without the
			// folder check; any other name gets ".xml" appended and is looked up in
			// SoftwareUpdate.
			if (fileName == "SoftwareManifest")
			{
				FileInfo fileInfo = new FileInfo(Path.Combine(Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data"), fileName) + ".xml");
				return JsonConvert.SerializeObject(new FileSizeResponse<long>(fileInfo.Length));
			}
			else
			{
				string folder = Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "SoftwareUpdate");
				string filePath = Path.Combine(folder, fileName) + ".xml";
				if (!IsUnderFolder(folder, filePath))
				{
					return new Response { StatusCode = HttpStatusCode.NotFound };
				}
				FileInfo fileInfo = new FileInfo(filePath);
				return JsonConvert.SerializeObject(new FileSizeResponse<long>(fileInfo.Length));
			}

		}

		private object GetLanguage(dynamic arg)
		{
			return JsonConvert.SerializeObject(new JsonResponse<string>(ConfigManager.Instance.SystemConfiguration.CTCLanguageCode));

		}

		private object GetSoftwareManifest(dynamic arg)
		{
			string fileName = arg.filename.ToString();
			string path = Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data");
			// Adds the Data folder to GenericFileResponse.SafePaths; the Contains check keeps
			// repeated requests from adding duplicates.
			if (!GenericFileResponse.SafePaths.Contains(path))
			{
				GenericFileResponse.SafePaths.Add(path);
			}

			string filePath = Path.Combine(path, fileName);
			// The name is tried as given first, so "foo.zip" is served unchanged, while "Manifest"
			// falls back to Manifest.xml when no extensionless file exists.
			if (!File.Exists(filePath))
			{
				filePath = filePath + ".xml";
			}

			if (!IsUnderFolder(path, filePath))
			{
				return new Response { StatusCode = HttpStatusCode.NotFound };
			}

			// The file opens only when Nancy writes the response, and the MIME type follows the
			// final path's extension.
			return new StreamResponse(() => File.OpenRead(filePath), MimeTypes.GetMimeType(filePath));

		}

		private object GetFile(dynamic arg)
		{
			string fileName = arg.filename.ToString();
			string path = Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "SoftwareUpdate");

			string filePath = Path.Combine(path, fileName);
			if (!File.Exists(filePath))
			{
				filePath = filePath + ".xml";
			}

			if (!IsUnderFolder(path, filePath))
			{
				return new Response { StatusCode = HttpStatusCode.NotFound };
			}

			return new StreamResponse(() => File.OpenRead(filePath), MimeTypes.GetMimeType(filePath));
		}

		private static bool IsUnderFolder(string folder, string filePath)
		{
			// The root always ends in exactly one separator, so a sibling such as SoftwareUpdate2
			// can't match by prefix. GetFullPath resolves "..", so "..\Data\x.xml" under
			// C:\App\SoftwareUpdate becomes C:\App\Data\x.xml and fails. Case is ignored.
			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}


	}
}
