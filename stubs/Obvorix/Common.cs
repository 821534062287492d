// Stand-in for the maker's global Common library: log set-up, the console writer and the LAN
// helper. The LAN helper never scans or broadcasts; it checks only the address it is given.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Obvorix.Common;

namespace Common
{
    public static class Log4NetSetup
    {
        /// <summary>Sends the log to a rolling file, creating its folder, at the given level.</summary>
        public static void ConfigureLogger(string logFile, Level level)
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                File = logFile,
                AppendToFile = true,
                MaximumFileSize = "10MB",
                MaxSizeRollBackups = 5,
                Layout = layout
            };
            appender.ActivateOptions();
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.RemoveAllAppenders();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = level;
            hierarchy.Configured = true;
        }
    }

    /// <summary>Adds the application and its configuration to every log event's properties.</summary>
    public static class SAKLogger
    {
        public static string AppName
        {
            get { return GlobalContext.Properties["AppName"] as string; }
            set { GlobalContext.Properties["AppName"] = value; }
        }

        public static void SetLogData(ConfigManager config)
        {
            GlobalContext.Properties["ServerType"] = config?.SystemConfiguration?.ObvorixServerType;
            GlobalContext.Properties["Language"] = config?.SystemConfiguration?.CTCLanguageCode;
            GlobalContext.Properties["TestCenter"] = config?.CurrentTestCenter?.ToString();
        }
    }

    public class GUIConsoleWriter
    {
        public void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }

    public static class LanHelper
    {
        /// <summary>The IPv4 addresses of a host name, or the address itself.</summary>
        public static string[] GetIPAdress(string hostOrAddress)
        {
            IPAddress address;
            if (string.IsNullOrEmpty(hostOrAddress))
            {
                return new string[0];
            }
            if (IPAddress.TryParse(hostOrAddress, out address))
            {
                return new[] { address.ToString() };
            }
            return Dns.GetHostAddresses(hostOrAddress).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.ToString()).ToArray();
        }

        /// <summary>
        /// The first address of the given server that accepts a connection on the port, else its
        /// first address whether or not it answers now; null when the name resolves to nothing.
        /// </summary>
        public static string GetActiveServerIP(string serverAddress, int port)
        {
            try
            {
                var addresses = GetIPAdress(serverAddress);
                return addresses.FirstOrDefault(ip => CanTalkToServer(ip, port)) ?? addresses.FirstOrDefault();
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public static bool CanTalkToServer(string ip, int port)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(ip, port).Wait(TimeSpan.FromSeconds(3)) && client.Connected;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }
    }
}
