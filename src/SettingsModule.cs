/*
 * Exposes HTTP endpoints under the "Settings" route prefix that read and change the process-wide
 * ConfigManager.Instance. Read handlers copy configuration sections into DTOs or return config
 * objects directly. Write handlers parse the request body as JSON or plain text, update the
 * matching parts of the configuration and save it. The full-settings and QA writes also set
 * CompassRestarting to true before saving and may then call RestartServices. Clients can poll that
 * flag through getCompassRestartStatus and set it through postCompassRestartStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obvorix.Common;
using Obvorix.Data;
using Obvorix.Data.Enums;
using Nancy;
using Nancy.Extensions;
using Log4NetLogger = log4net.LogManager;
using Newtonsoft.Json;
using System.Linq;
using PelvoTia.Models;
using static Obvorix.Common.ConfigManager;
using Obvorix.Common.Web;
using log4net;

namespace PelvoTia
{
    /// <summary>
    /// Nancy module whose handlers work on the shared ConfigManager singleton rather than on any
    /// per-request state.
    /// </summary>
    public class SettingsModule : NancyModule
    {
        /// <summary>
        /// Static logger, so every instance of the module writes to the same log4net logger.
        /// </summary>
        private static readonly ILog Log = Log4NetLogger.GetLogger(typeof(SettingsModule));

        /// <summary>
        /// Each route path is relative to the "Settings" base path, so GET "qa" answers
        /// Settings/qa; callers must use the paths exactly as written here.
        /// </summary>
        public SettingsModule()
            : base("Settings")
        {
            Get[""] = GetSettings;
            Post[""] = SetSettings;
            Post["ConsoleArgs"] = UpdateFromArgs;
            Post["mossettings"] = SetMOSSettings;
            Get["qa"] = GetQASettings;
            Post["qa"] = SetQASettings;
            Get["getCompassRestartStatus"] = GetCompassRestartStatus;
            Post["postCompassRestartStatus"] = PostCompassRestartStatus;
            Get["IsProd"] = IsProd;
            Get["ReadConfig"] = ReadConfig;
            Post["SetTestCenter"] = SetTestCenter;
            Post["SetSettingsFromConfig"] = SetSettingsFromConfig;
            Get["machineLevleIESStatus"] = GetMachineLevelIESStatus;
        }

        /// <summary>
        /// Builds the DTO one section at a time, and fills each section only when the matching
        /// config section is non-null; otherwise that DTO property keeps its default.
        /// </summary>
        private object GetSettings(dynamic parameters)
        {
            var cm = ConfigManager.Instance;
            var settings = new SettingsDto();
            settings.MOSOnAzureSetting = cm.MOSOnAzureSetting;
            // Null domain or username values are sent as empty strings, not nulls.
            if (cm.ImpersonationCredentials != null)
            {
                var credentials = cm.GetImpersonationCredentials();

                settings.Impersonation = new SettingsDto.ImpersonationSettings
                {
                    Domain = credentials?.Domain == null ? "" : credentials.Domain,
                    Username = credentials?.Username == null ? "" : credentials.Username
                };
            }
            if (cm.LANConfiguration != null)
            {
                settings.Lan = new SettingsDto.LanSettings
                {
                    Type = cm.LANConfiguration.LANType.GetValueOrDefault(LanType.Client),
                    Address = cm.LANConfiguration.LANServerAddress,
                    Port = cm.LANConfiguration.LANServerPort
                };
            }
            if (cm.ProxyConfiguration != null)
            {
                settings.Proxy = new SettingsDto.ProxySettings
                {
                    UseProxyServer = cm.ProxyConfiguration.UseProxyServer,
                    Address = cm.ProxyConfiguration.ProxyServerAddress,
                    Port = cm.ProxyConfiguration.ProxyServerPort
                };

                if (cm.ProxyConfiguration.ProxyCredentials != null)
                {
                    var proxyCredentials = cm.GetProxyCredentials();
                    settings.Proxy.Credentials = new SettingsDto.ProxySettings.CredentialSettings
                    {
                        Username = proxyCredentials.Username
                        //Intentionally not passing back password
                    };
                }
            }
            if (cm.SystemConfiguration != null)
            {
                settings.System = new SettingsDto.SystemSettings
                {
                    ServerType = (ObvorixTestCenterFrameworkDefines.ObvorixServerTypes)cm.SystemConfiguration.ObvorixServerType,
                    Language = cm.SystemConfiguration.CTCLanguageCode,
                    //Added new field to check if early access need to installed
                    IsEarlyAccess = cm.SystemConfiguration.IsEarlyAccess
                };
            }
            if (cm.CurrentTestCenter != null)
            {
                // Empty-string IDs and names are turned into null, the opposite of the
                // impersonation mapping above.
                settings.TestCenter = new SettingsDto.TestCenterSettings
                {
                    ObvorixID = cm.CurrentTestCenter.ObvorixID == "" ? null : cm.CurrentTestCenter.ObvorixID,
                    CustomerID = cm.CurrentTestCenter.CustomerID == "" ? null : cm.CurrentTestCenter.CustomerID,
                    Name = cm.CurrentTestCenter.CustomerName == "" ? null : cm.CurrentTestCenter.CustomerName,
                };
            }
            if (cm.UpdateSettings != null)
            {
                // Each TimeSpan is split into its parts; an interval of 1.02:30:00 becomes Days 1,
                // Hours 2, Minutes 30, Seconds 0, Milliseconds 0.
                settings.Update = new SettingsDto.UpdateSettings
                {
                    Interval = new SettingsDto.UpdateSettings.TimeSettings
                    {
                        Days = cm.UpdateSettings.UpdateInterval.Days,
                        Hours = cm.UpdateSettings.UpdateInterval.Hours,
                        Minutes = cm.UpdateSettings.UpdateInterval.Minutes,
                        Seconds = cm.UpdateSettings.UpdateInterval.Seconds,
                        Milliseconds = cm.UpdateSettings.UpdateInterval.Milliseconds
                    },
                    Time = new SettingsDto.UpdateSettings.TimeSettings
                    {
                        Days = cm.UpdateSettings.UpdateTime.Days,
                        Hours = cm.UpdateSettings.UpdateTime.Hours,
                        Minutes = cm.UpdateSettings.UpdateTime.Minutes,
                        Seconds = cm.UpdateSettings.UpdateTime.Seconds,
                        Milliseconds = cm.UpdateSettings.UpdateTime.Milliseconds
                    },
                    AutoUpdate = cm.UpdateSettings.AutoUpdate.GetValueOrDefault(),
                    LastUpdate = cm.UpdateSettings.LastUpdate,
                    NextUpdate = cm.UpdateSettings.NextUpdate
                };
                // The DTO already holds the old NextUpdate, so a value recomputed here shows only
                // in later responses, and it is kept in memory without a Save call.
                if (cm.UpdateSettings.NextUpdate < DateTime.Now)
                {
                    if (cm.UpdateSettings.LastUpdate != System.DateTime.MinValue)
                    {
                        // .Date drops the time of day before UpdateTime is added: a last update at
                        // 14:00 with a 1-day interval and a 03:00 update time gives 03:00 on the
                        // day after the last update. If LastUpdate is old, the result can still
                        // lie in the past.
                        cm.UpdateSettings.NextUpdate =
                            (cm.UpdateSettings.LastUpdate + cm.UpdateSettings.UpdateInterval).Date + cm.UpdateSettings.UpdateTime;
                    }
                    else
                    {
                        // DateTime.MinValue means no update has been recorded, so the schedule is
                        // counted from now.
                        cm.UpdateSettings.NextUpdate = (DateTime.Now + cm.UpdateSettings.UpdateInterval).Date + cm.UpdateSettings.UpdateTime;
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Returns the live QAConfiguration object itself, and Nancy serializes it into the
        /// response.
        /// </summary>
        private object GetQASettings(dynamic parameters)
        {
            var configSettings = ConfigManager.Instance.QAConfiguration;

            return configSettings;
        }

        private object SetQASettings(dynamic parameters)
        {
            // Expects lowercase JSON keys confirmdownloads, qamode, seqmode, lockdown, updatetime
            // and iscompassreskin. A missing flag makes its bool cast throw, and with no try/catch
            // here the exception leaves the handler.
            dynamic newSettings = JsonConvert.DeserializeObject(this.Request.Body.AsString());

            var currentSettings = ConfigManager.Instance.QAConfiguration;
            currentSettings.ConfirmSoftwareUpdatesBeforePerforming = (bool)newSettings.confirmdownloads;
            currentSettings.DriverQAModeEnabled = (bool)newSettings.qamode;
            currentSettings.DriverSequentialModeEnabled = (bool)newSettings.seqmode;
            currentSettings.DriverLockdownModeEnabled = (bool)newSettings.lockdown;
            if (!String.IsNullOrEmpty((string)newSettings.updatetime))
            {
                var newCurSettings = ConfigManager.Instance.QAConfiguration;
                newCurSettings.QAUpdateInterval = Convert.ToDouble((string)newSettings.updatetime);
                ConfigManager.Instance.QAConfiguration.QAUpdate = true;
                ConfigManager.Instance.UpdateSettings.AutoUpdate = true;
                ConfigManager.Instance.UpdateSettings.UpdateInterval = TimeSpan.FromMinutes(Convert.ToDouble(ConfigManager.Instance.QAConfiguration.QAUpdateInterval));
            }
            // The flag is set before saving and before any restart, so a status poll made while
            // services restart reads true.
            ConfigManager.Instance.CompassRestarting = true;
            ConfigManager.Instance.Save(true);
            // A missing iscompassreskin key counts as false, so the services restart unless the
            // caller explicitly sends true.
            if (newSettings.iscompassreskin == null || !(bool)newSettings.iscompassreskin)
            {
                RestartServices();
            }
            return new ApiResult<bool>(true);
        }

        private object GetCompassRestartStatus(dynamic parameters)
        {
            return ConfigManager.Instance.CompassRestarting;
        }

        /// <summary>
        /// The body is plain text read by Convert.ToBoolean, which accepts "true" or "false" in any
        /// case; other text throws uncaught. The stored value is echoed back.
        /// </summary>
        private object PostCompassRestartStatus(dynamic parameters)
        {
            var body = this.Request.Body.AsString();
            ConfigManager.Instance.CompassRestarting = Convert.ToBoolean(body);
            return ConfigManager.Instance.CompassRestarting;
        }

        /// <summary>
        /// Same plain-text boolean body as the restart-status endpoint, but parse and save errors
        /// are caught and reported as an ApiResult of false.
        /// </summary>
        private object SetMOSSettings(dynamic parameters)
        {
            var body = this.Request.Body.AsString();
            try
            {
                ConfigManager.Instance.MOSOnAzureSetting = Convert.ToBoolean(body);
                ConfigManager.Instance.Save();
                return new ApiResult<bool>(true);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to set settings", ex);
                return new ApiResult<bool>(false);
            }
        }

        private object SetTestCenter(dynamic parameters)
        {
            var body = this.Request.Body.AsString();
            try
            {
                // The body must be a JSON CTCRole, which replaces the current test center as a
                // whole.
                var selectedTestCenter = JsonConvert.DeserializeObject<CTCRole>(body);
                ConfigManager.Instance.CurrentTestCenter = selectedTestCenter;
                ConfigManager.Instance.Save();
                return new ApiResult<bool>(true);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to set settings", ex);
                return new ApiResult<bool>(false);
            }
        }

        private object SetSettings(dynamic parameters)
        {
            var body = this.Request.Body.AsString();
            // Deserialization sits outside the try, so malformed JSON is not caught here. Inside
            // the try, a null System, TestCenter, Lan or Update section throws and produces an
            // ApiResult of false.
            var newSettings = JsonConvert.DeserializeObject<SettingsDto>(body);
            try
            {
                ConfigManager.Instance.UpdateObvorixServerType(newSettings.System.ServerType);
                ConfigManager.Instance.UpdateCurrentTestCenter(new CTCRole(newSettings.TestCenter.Name, newSettings.TestCenter.CustomerID, newSettings.TestCenter.ObvorixID));
                ConfigManager.Instance.UpdateLanguage(newSettings.System.Language);
                //Update early access value from dto to config manager
                ConfigManager.Instance.UpdateIsEarlyAccess(newSettings.System.IsEarlyAccess);
                if (newSettings.Impersonation != null)
                {
                    // IsCleared wins over IsUpdated; when neither is set, the stored impersonation
                    // credentials stay as they are.
                    if (newSettings.Impersonation.IsCleared)
                    {
                        ConfigManager.Instance.ImpersonationCredentials = null;
                    }
                    else if (newSettings.Impersonation.IsUpdated)
                    {
                        ConfigManager.Instance.UpdateImpersonationCredentials(
                            new ProtectedCredentials(newSettings.Impersonation.Username, newSettings.Impersonation.Password,
                                newSettings.Impersonation.Domain));
                    }
                }
                // The comparison runs before UpdateLANConfiguration overwrites the LAN type, so
                // both packages download only when the type changes to Host. That includes the
                // case where no LAN configuration existed yet.
                if (ConfigManager.Instance.LANConfiguration?.LANType != newSettings.Lan.Type && newSettings.Lan.Type == LanType.Host)
                {
                    InternetNugetManager.DownloadPackageAndDependencies("ObvorixUpdateService", false);
                    InternetNugetManager.DownloadPackageAndDependencies("Compass", false);
                }

                ConfigManager.Instance.UpdateLANConfiguration(new LANConfig
                {
                    LANType = newSettings.Lan.Type,
                    LANServerPort = newSettings.Lan.Port.GetValueOrDefault(),
                    LANServerAddress = newSettings.Lan.Type == LanType.Client ? string.Empty : newSettings.Lan.Address,
                    ClientUrl = newSettings.Lan.Type == LanType.Client ? string.Empty : $"http://{newSettings.Lan.Address}:{newSettings.Lan.Port}/api/v2/"
                });
                ConfigManager.Instance.UpdateSchedule(newSettings.Update.Interval.ToTimeSpan(), newSettings.Update.Time.ToTimeSpan());
                // With no Proxy section in the request, the stored proxy configuration is left
                // unchanged.
                if (newSettings.Proxy != null)
                {
                    var proxyConfig = new DSFProxyConfiguration
                    {
                        UseProxyServer = newSettings.Proxy.UseProxyServer,
                        ProxyServerAddress = newSettings.Proxy.Address ?? string.Empty,
                        ProxyServerPort = newSettings.Proxy.Port.GetValueOrDefault()
                    };

                    // proxyConfig is a new object, so credentials must be set on it explicitly or
                    // they are dropped. A null Credentials section leaves it with none.
                    if (newSettings.Proxy.Credentials != null)
                    {
                        if (newSettings.Proxy.Credentials.IsCleared)
                        {
                            proxyConfig.ProxyCredentials = null;
                        }
                        else if (newSettings.Proxy.Credentials.IsUpdated)
                        {
                            proxyConfig.ProxyCredentials =
                                new ProtectedCredentials(newSettings.Proxy.Credentials.Username, newSettings.Proxy.Credentials.Password);
                        }
                        else
                        {
                            // GetSettings never returns the password, so the client cannot send it
                            // back. The stored credentials are therefore copied forward, but only
                            // when both username and password are non-empty.
                            var currentProxyCredentials = ConfigManager.Instance.GetProxyCredentials();
                            if (currentProxyCredentials != null && !string.IsNullOrEmpty(currentProxyCredentials.Username) && !string.IsNullOrEmpty(currentProxyCredentials.Password))
                            {
                                proxyConfig.ProxyCredentials = new ProtectedCredentials(currentProxyCredentials.Username, currentProxyCredentials.Password);
                            }
                        }
                    }

                    ConfigManager.Instance.UpdateProxyConfiguration(proxyConfig);
                }
                ConfigManager.Instance.CompassRestarting = true;
                ConfigManager.Instance.Save(true);
                // For a reskin client, services restart only when impersonation changed or the
                // early-access choice changed. Every other caller always triggers a restart.
                if (newSettings.IsCompassReskin)
                {
                    if ((newSettings.Impersonation != null && newSettings.Impersonation.IsUpdated) || newSettings.System.IsEarlyAccessUpdated)
                    {
                        RestartServices();
                    }
                }
                else
                {
                    RestartServices();
                }

                return new ApiResult<bool>(true);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to set settings", ex);
                return new ApiResult<bool>(false);
            }
        }

        private object SetSettingsFromConfig(dynamic parameters)
        {
            try
            {
                var body = this.Request.Body.AsString();
                // Replaces the whole singleton with the deserialized object. A body of "null"
                // leaves the configuration unchanged but still returns success.
                var newSettings = JsonConvert.DeserializeObject<ConfigManager>(body);
                if (newSettings != null)
                {
                    ConfigManager.Instance = newSettings;
                    ConfigManager.Instance.CompassRestarting = true;
                    ConfigManager.Instance.Save(true);
                }

                return new ApiResult<bool>(true);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to set settings", ex);
                return new ApiResult<bool>(false);
            }
        }

        /// <summary>
        /// Has no error handling of its own: failures reach the caller, which SetSettings catches
        /// and SetQASettings does not.
        /// </summary>
        private void RestartServices()
        {
            string url = RegistryUtilities.ConsoleUrl;

            if (String.IsNullOrWhiteSpace(url))
            {
                // Fallback console address, used when the registry gives no URL or only
                // whitespace.
                url = "http://localhost:3579/";
            }

            // Asks the console to restart Compass before setup runs again.
            var client = new Client(url, "Console/RestartCompass", null);
            client.Get(true);
            Updater.ObvorixSetup();

        }

        private object UpdateFromArgs(dynamic parameters)
        {
            try
            {
                var body = this.Request.Body.AsString();
                // The body is a JSON array of console argument strings, applied directly to the
                // live configuration. Success returns a plain true; any failure returns an HTTP
                // 500 response instead of an ApiResult.
                var args = JsonConvert.DeserializeObject<String[]>(body);
                ArgumentParser argParser = new ArgumentParser(args);
                argParser.UpdateConfigFromArgs(ConfigManager.Instance);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to update the PelvoTia settings from the Console arguments at this time. " + ex.Message, ex);
                return new Response
                {
                    StatusCode = HttpStatusCode.InternalServerError,
                    ReasonPhrase = $"Unable to update the PelvoTia settings."
                };
            }
        }

        private object ReadConfig(dynamic parameters)
        {
            try
            {
                // Reloads the configuration from the console install location and its "Data"
                // subfolder, then runs setup again. Errors return the same 500 response as
                // UpdateFromArgs.
                ConfigManager.LoadConfigurationSettings(RegistryUtilities.ConsoleUninstallLocation, Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data"));
                Updater.ObvorixSetup();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to update the PelvoTia settings from the Console arguments at this time. " + ex.Message, ex);
                return new Response
                {
                    StatusCode = HttpStatusCode.InternalServerError,
                    ReasonPhrase = $"Unable to update the PelvoTia settings."
                };
            }
        }

        private object IsProd(dynamic paramters)
        {
            // With no system configuration, the server is treated as production.
            if (ConfigManager.Instance.SystemConfiguration != null)
                return (ObvorixTestCenterFrameworkDefines.ObvorixServerTypes)ConfigManager.Instance.SystemConfiguration.ObvorixServerType == ObvorixTestCenterFrameworkDefines.ObvorixServerTypes.Prod;

            return true;
        }

        private object GetMachineLevelIESStatus(dynamic parameters)
        {
            // The separator swap lets the fixed Windows-style folder path resolve on systems that
            // use '/'.
            var fileName = Path.Combine(@"C:\Obvorix\Compass".Replace('\\', Path.DirectorySeparatorChar), "IESMachineLevelSetting.txt");
            var ret = "false";
            if (File.Exists(fileName))
            {
                // Returns the trimmed file text as a string without checking that it is a boolean.
                ret = File.ReadAllText(fileName).Trim();
            }
            else
            {
                // A missing file is created with "false" so that later calls read the same
                // default. WriteAllText throws if the folder does not exist.
                File.WriteAllText(fileName, "false");
            }
            return ret;
        }
    }
}
