// Stand-in for the maker's configuration library: the settings file in the install folder's
// Data folder, read and written as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Obvorix.Data;
using Obvorix.Data.Enums;
using Newtonsoft.Json;

namespace Obvorix.Common
{
    public class ConfigManager
    {
        public const string SettingsFileName = "ConsoleSettings.json";

        private static readonly object SaveLock = new object();

        private static string settingsFile;

        public static ConfigManager Instance { get; set; } = new ConfigManager();

        public SystemConfiguration SystemConfiguration { get; set; }

        /// <summary>Server addresses by name, such as URL_ConsoleUpdateServices.</summary>
        public Dictionary<string, string> ServerUrls { get; set; } = new Dictionary<string, string>();

        public LANConfig LANConfiguration { get; set; }

        public Scheduling UpdateSettings { get; set; }

        public QAConfiguration QAConfiguration { get; set; } = new QAConfiguration();

        public DSFProxyConfiguration ProxyConfiguration { get; set; }

        public ProtectedCredentials ImpersonationCredentials { get; set; }

        public CTCRole CurrentTestCenter { get; set; } = new CTCRole();

        public bool MOSOnAzureSetting { get; set; }

        public bool CompassRestarting { get; set; }

        public string AuthToken { get; set; }

        public string CompassAuthToken { get; set; }

        /// <summary>
        /// Reads the settings file from the data folder and makes it the current configuration.
        /// </summary>
        public static ConfigManager LoadConfigurationSettings(string consoleLocation, string dataFolder)
        {
            settingsFile = Path.Combine(dataFolder, SettingsFileName);
            Instance = JsonConvert.DeserializeObject<ConfigManager>(File.ReadAllText(settingsFile));
            return Instance;
        }

        /// <summary>
        /// Writes the configuration to the settings file it was loaded from. The flag that the
        /// callers pass changes nothing in this stand-in.
        /// </summary>
        public void Save(bool flag = false)
        {
            lock (SaveLock)
            {
                File.WriteAllText(settingsFile, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        public string GetServerUrl(string name)
        {
            string url;
            return ServerUrls != null && ServerUrls.TryGetValue(name, out url) ? url : null;
        }

        /// <summary>The configured proxy, or null when no proxy server is used.</summary>
        public WebProxy GetWebProxy()
        {
            if (ProxyConfiguration == null || !ProxyConfiguration.UseProxyServer)
            {
                return null;
            }
            var proxy = new WebProxy(ProxyConfiguration.ProxyServerAddress, ProxyConfiguration.ProxyServerPort);
            var credentials = GetProxyCredentials();
            if (credentials != null)
            {
                proxy.Credentials = new NetworkCredential(credentials.Username, credentials.Password, credentials.Domain);
            }
            return proxy;
        }

        public ProtectedCredentials GetProxyCredentials()
        {
            return ProxyConfiguration?.ProxyCredentials;
        }

        public ProtectedCredentials GetImpersonationCredentials()
        {
            return ImpersonationCredentials;
        }

        public string GetAuthToken()
        {
            return AuthToken;
        }

        public string GetCompassAuthToken()
        {
            return CompassAuthToken;
        }

        public void UpdateObvorixServerType(ObvorixTestCenterFrameworkDefines.ObvorixServerTypes serverType)
        {
            SystemSettings.ObvorixServerType = (int)serverType;
        }

        public void UpdateLanguage(string languageCode)
        {
            SystemSettings.CTCLanguageCode = languageCode;
        }

        public void UpdateIsEarlyAccess(bool isEarlyAccess)
        {
            SystemSettings.IsEarlyAccess = isEarlyAccess;
        }

        public void UpdateCurrentTestCenter(CTCRole testCenter)
        {
            CurrentTestCenter = testCenter;
        }

        public void UpdateImpersonationCredentials(ProtectedCredentials credentials)
        {
            ImpersonationCredentials = credentials;
        }

        public void UpdateLANConfiguration(LANConfig lanConfig)
        {
            LANConfiguration = lanConfig;
        }

        public void UpdateProxyConfiguration(DSFProxyConfiguration proxyConfiguration)
        {
            ProxyConfiguration = proxyConfiguration;
        }

        public void UpdateSchedule(TimeSpan interval, TimeSpan time)
        {
            UpdateSettings = UpdateSettings ?? new Scheduling();
            UpdateSettings.UpdateInterval = interval;
            UpdateSettings.UpdateTime = time;
        }

        private SystemConfiguration SystemSettings => SystemConfiguration ?? (SystemConfiguration = new SystemConfiguration());
    }

    public static class ObvorixTestCenterFrameworkDefines
    {
        public enum ObvorixServerTypes
        {
            Prod,
            Test,
            Development
        }
    }
}

namespace Obvorix.Data
{
    public class SystemConfiguration
    {
        public int ObvorixServerType { get; set; }

        public string CTCLanguageCode { get; set; }

        public bool IsEarlyAccess { get; set; }
    }

    public class LANConfig
    {
        public LanType? LANType { get; set; }

        public string LANServerAddress { get; set; }

        public int LANServerPort { get; set; }

        public string ClientUrl { get; set; }
    }

    public class Scheduling
    {
        public bool? AutoUpdate { get; set; }

        /// <summary>When false, scheduled and started updates install nothing.</summary>
        public bool QAUpdate { get; set; } = true;

        public TimeSpan UpdateInterval { get; set; }

        /// <summary>Clock time of day that the first scheduled update is aligned to.</summary>
        public TimeSpan UpdateTime { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime NextUpdate { get; set; }

        public DateTime LastReqUpdate { get; set; }

        /// <summary>True once the older flat download history has been upgraded.</summary>
        public bool IsPackageFormateUpdated { get; set; }
    }

    public class QAConfiguration
    {
        public bool ConfirmSoftwareUpdatesBeforePerforming { get; set; }

        public bool DriverQAModeEnabled { get; set; }

        public bool DriverSequentialModeEnabled { get; set; }

        public bool DriverLockdownModeEnabled { get; set; }

        public bool QAUpdate { get; set; }

        /// <summary>Minutes between updates in QA mode.</summary>
        public double QAUpdateInterval { get; set; }
    }

    public class DSFProxyConfiguration
    {
        public bool UseProxyServer { get; set; }

        public string ProxyServerAddress { get; set; }

        public int ProxyServerPort { get; set; }

        public ProtectedCredentials ProxyCredentials { get; set; }
    }

    /// <summary>
    /// Credentials whose password is stored protected with the data protection API, never as
    /// plain text.
    /// </summary>
    public class ProtectedCredentials
    {
        public ProtectedCredentials(string username, string password, string domain = null)
        {
            Username = username;
            Domain = domain;
            ProtectedPassword = password == null ? null : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        [JsonConstructor]
        private ProtectedCredentials()
        {
        }

        public string Username { get; set; }

        public string Domain { get; set; }

        public string ProtectedPassword { get; set; }

        [JsonIgnore]
        public string Password => ProtectedPassword == null ? null : Encoding.UTF8.GetString(
            ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>The test center that this machine delivers exams for.</summary>
    public class CTCRole
    {
        public CTCRole()
        {
        }

        public CTCRole(string customerName, string customerID, string obvorixID)
        {
            CustomerName = customerName;
            CustomerID = customerID;
            ObvorixID = obvorixID;
        }

        public string CustomerName { get; set; }

        public string CustomerID { get; set; }

        public string ObvorixID { get; set; }

        /// <summary>The test center's ID; empty when no test center is set.</summary>
        public override string ToString()
        {
            return ObvorixID ?? "";
        }
    }
}
