// Stand-in for the maker's helper libraries: the registry values that the Console's installer
// writes, file operations, process, port and network checks, and the start-up argument parser.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Obvorix.Data.Enums;

namespace Obvorix.Common
{
    /// <summary>
    /// The Console's registry values. Here the install folder and the Console's URL come from the
    /// environment variables OBVORIX_CONSOLE_LOCATION and OBVORIX_CONSOLE_URL, so that each
    /// instance on a machine can have its own; other keys are read from Mono's registry. Like
    /// the installer's value, the default install folder is a full path; it is written with this
    /// platform's separator, since Mono creates folders named with backslashes as they are.
    /// </summary>
    public static class RegistryUtilities
    {
        public static string ConsoleUninstallLocation => Path.GetFullPath(
            Environment.GetEnvironmentVariable("OBVORIX_CONSOLE_LOCATION") ?? @"C:\Obvorix\Compass".Replace('\\', Path.DirectorySeparatorChar));

        public static string CompassUninstallLocation => ConsoleUninstallLocation;

        public static string ConsoleUrl =>
            Environment.GetEnvironmentVariable("OBVORIX_CONSOLE_URL") ?? "http://localhost:3579/";

        /// <summary>The URL that the update service answers on, for the Console to read.</summary>
        public static string UpdateServiceUrl { get; set; }

        /// <summary>
        /// Reads a value such as ("HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\App", "InstallPath"); null
        /// when the key or value is missing. Mono's registry has a single view, so use64BitView
        /// changes nothing here.
        /// </summary>
        public static string GetRegistryKeyValue(string keyPath, string valueName, bool use64BitView)
        {
            return Registry.GetValue(keyPath, valueName, null)?.ToString();
        }
    }

    public static class InputOutputOperations
    {
        /// <summary>Removes the folders that removing exams left empty under the install folder's Exams.</summary>
        public static void CleanupExamsDirectory()
        {
            var exams = new DirectoryInfo(Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Exams"));
            if (exams.Exists)
            {
                DeleteEmptyFolders(exams);
            }
        }

        private static void DeleteEmptyFolders(DirectoryInfo folder)
        {
            foreach (var child in folder.GetDirectories())
            {
                DeleteEmptyFolders(child);
                if (!child.EnumerateFileSystemInfos().Any())
                {
                    child.Delete();
                }
            }
        }

        /// <summary>Joins paths; a later part that starts with a separator is still taken as relative.</summary>
        public static string CombinePaths(params string[] paths)
        {
            return Path.Combine(paths.Select((path, i) => i == 0 ? path : path.TrimStart('\\', '/')).ToArray());
        }

        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
            {
                if (recursive)
                {
                    RecursiveDelete(new DirectoryInfo(path));
                }
                else
                {
                    Directory.Delete(path);
                }
            }
        }

        /// <summary>Deletes a folder and everything in it, read-only files included.</summary>
        public static void RecursiveDelete(DirectoryInfo folder)
        {
            if (!folder.Exists)
            {
                return;
            }
            foreach (var child in folder.GetDirectories())
            {
                RecursiveDelete(child);
            }
            foreach (var file in folder.GetFiles())
            {
                DeleteFile(file.FullName);
            }
            folder.Delete();
        }
    }

    public class ProcessHandler
    {
        private readonly string processName;

        public ProcessHandler(string processName)
        {
            this.processName = processName;
        }

        /// <summary>Ends every other process of this name, so that only the current one runs.</summary>
        public void ClosePreviousInstance()
        {
            var current = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcessesByName(processName).Where(process => process.Id != current))
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    public static class FileServerHelper
    {
        public static bool PortInUse(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == port);
        }
    }

    public static class WebUtilities
    {
        public static bool IsConnectedToInternet()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }

    /// <summary>
    /// Reads start-up arguments of the form name=value into the configuration: lang,
    /// servertype (Prod, Test, Development), lantype (None, Host, Client), lanaddress, lanport and
    /// autoupdate (true, false). Arguments it cannot use are reported in UserFeedback.
    /// </summary>
    public class ArgumentParser
    {
        private readonly string[] args;

        public ArgumentParser(string[] args)
        {
            this.args = args ?? new string[0];
        }

        public string UserFeedback { get; private set; } = "";

        public void UpdateConfigFromArgs(ConfigManager config)
        {
            var changed = false;
            foreach (var arg in args)
            {
                var parts = arg.Split(new[] { '=' }, 2);
                var value = parts.Length == 2 ? parts[1].Trim() : "";
                if (parts.Length == 2 && Apply(config, parts[0].Trim().ToLowerInvariant(), value))
                {
                    changed = true;
                }
                else
                {
                    UserFeedback += "Unknown or invalid argument: " + arg + Environment.NewLine;
                }
            }
            if (changed)
            {
                config.Save();
            }
        }

        private static bool Apply(ConfigManager config, string name, string value)
        {
            int port;
            bool flag;
            ObvorixTestCenterFrameworkDefines.ObvorixServerTypes serverType;
            LanType lanType;
            var lan = config.LANConfiguration ?? new Obvorix.Data.LANConfig();
            switch (name)
            {
                case "lang":
                    config.UpdateLanguage(value);
                    return true;
                case "servertype" when Enum.TryParse(value, true, out serverType):
                    config.UpdateObvorixServerType(serverType);
                    return true;
                case "lantype" when Enum.TryParse(value, true, out lanType):
                    lan.LANType = lanType;
                    break;
                case "lanaddress":
                    lan.LANServerAddress = value;
                    break;
                case "lanport" when int.TryParse(value, out port):
                    lan.LANServerPort = port;
                    break;
                case "autoupdate" when bool.TryParse(value, out flag):
                    config.UpdateSettings = config.UpdateSettings ?? new Obvorix.Data.Scheduling();
                    config.UpdateSettings.AutoUpdate = flag;
                    return true;
                default:
                    return false;
            }
            config.UpdateLANConfiguration(lan);
            return true;
        }
    }

    public static class ObvorixExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool ContainsIgnoreCase(this string value, string part)
        {
            return value != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static string AppendErrorNumber(this string message, ErrorNumber errorNumber)
        {
            return message + " (Error " + (int)errorNumber + ")";
        }

        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            return source.Where(item => seen.Add(key(item)));
        }
    }
}
