/*
 * Switches the product into offline mode and brings the local offline service up for first use.
 * ConfigureOfflineFirstTimeUse loads the console configuration from the Data folder into the
 * shared Updater.cfg, turns offline on in both it and Settings.Instance, and picks the client URL
 * by LAN type. It then posts the user setup request, calls InitOffline and saves both
 * configurations. InitOffline acts only once OfflineEnabled is set, so it has to follow that step;
 * FirstTimeSync is called on its own to request a sync.
 */
using System;
using System.Linq;

using Obvorix.Common;
using Obvorix.Common.Web.Services;
using Obvorix.Data;
using System.Configuration;
using Obvorix.Data.Enums;
using Obvorix.Data.Sql;
using System.IO;
using Obvorix.Common.Utils;
using System.ServiceProcess;
using System.Data.SqlClient;
using Obvorix.Security;
using System.CodeDom;
using log4net;

namespace PelvoTia
{
    public class ConfigureOffline
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(ConfigureOffline));

        public static void ConfigureOfflineFirstTimeUse()
        {
            try
            {
                Log.Info("Initializing Offline for the first time.");

                Updater.cfg = new ConfigManager(RegistryUtilities.ConsoleUninstallLocation, Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data"));

                Updater.cfg = ConfigManager.LoadConfigurationSettings(RegistryUtilities.ConsoleUninstallLocation, Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data"));
                Updater.cfg.OfflineEnabled = true;
                Settings.Instance.OfflineCfg = Updater.cfg.OfflineConfiguration;
                Updater.cfg.OfflineConfiguration.ClientURL = RegistryUtilities.UpdateServiceUrl;
                Log.Info("Setting offline");
                Settings.Instance.OfflineEnabled = true;
                Settings.Instance.Save();

                Log.Info("Getting LAN information from settings.");
                var o = Settings.Instance.LanConfig;
                // A null LanConfig counts as standalone; the || short-circuits, so o.LANType is
                // never read when o is null.
                if (Settings.Instance.LanConfig == null || o.LANType == LanType.StandAlone)
                {
                    Log.Info("Initializing Offline StandAlone settings.");
                    Updater.cfg.OfflineConfiguration.ClientURL = Settings.Instance.OfflineCfg.ClientURL =
                        RegistryUtilities.UpdateServiceUrl.EndsWith("/") ?
                        RegistryUtilities.UpdateServiceUrl.Substring(0, RegistryUtilities.UpdateServiceUrl.Length - 1) :
                        string.Format("{0}", RegistryUtilities.UpdateServiceUrl);
                    Log.Info("Offline URL: " + Settings.Instance.OfflineCfg.ClientURL);

                }
                else if (o.LANType == LanType.Host)
                {
                    Log.Info("Initializing Offline LAN Host settings.");
                    if (!string.IsNullOrEmpty(o.LANServerAddress) && o.LANServerPort != 0)
                        ServerHost.AddUrlToListenTo(string.Format("http://{0}:{1}", o.LANServerAddress, o.LANServerPort));
                }

                Log.Info("Getting Offline Connection data from the Offline configuration.");
                // The order of these five values is positional: the request below reads index 4 of
                // the returned array, so that array needs at least five entries.
                string[] sa = new[] { Settings.Instance.OfflineCfg.DBName, Settings.Instance.OfflineCfg.DBUser, Settings.Instance.OfflineCfg.DBPassword, Settings.Instance.OfflineCfg.ADUser, Settings.Instance.OfflineCfg.ADPassword };

                Log.Info("Prepping Offline Connection data.");
                string[] s = Updater.cfg.GetOfflineData(sa);

                Log.Info("Configuring Offline users.");
                // EscapeDataString keeps characters such as & or = in the password from splitting
                // the query string.
                ConsoleAPI.PostToOffline<int>(Settings.Instance.OfflineCfg.ClientURL, string.Format("ConfigureLocalDBUsers?password={0}", Uri.EscapeDataString(s[4])));

                Log.Info("Initializing Offline");
                // OfflineEnabled was saved as true above, so InitOffline always posts at this
                // point.
                ConfigureOffline.InitOffline();

                Log.Info("Saving Offline Configuration to Console");
                // Writes the updated configuration back to the same Data folder it was loaded
                // from.
                Updater.cfg.SaveConfigurationSettings(Path.Combine(RegistryUtilities.ConsoleUninstallLocation, "Data"), Updater.cfg);

                Log.Info("Saving Offline Configuration to PelvoTia");
                Settings.Instance.Save();
            }
            catch (Exception ex)
            {
                // Failures from any step are logged and passed on to the caller, since the later
                // saves are skipped while OfflineEnabled, saved above, stays true.
                Log.Error(string.Format("Error in first time offline config: {0}", ex.Message), ex);
                throw;
            }

        }


        public static void FirstTimeSync(string offlineConfigFile = "")
        {
            Log.Info("Syncing offline to console for the first time use.");
            // With the default empty string, an empty path is still wrapped and sent to "SyncNow"
            // under "offline/sync/".
            ConsoleAPI.PostToOffline<ValueWrapper<string>>(Settings.Instance.OfflineCfg.ClientURL, "SyncNow", new ValueWrapper<string>(offlineConfigFile), "offline/sync/");

        }

        public static void InitOffline()
        {
            // When offline mode is off, nothing is posted and nothing is logged.
            if (Settings.Instance.OfflineEnabled)
            {
                ConsoleAPI.InitializeOffline(Settings.Instance.OfflineCfg.ClientURL);
                Log.Info("Offline Initialized");
            }
        }
    }
}
