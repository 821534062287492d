using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Hosting.Self;
using Obvorix.Common;

namespace PelvoTia
{
    /// <summary>
    /// Hosts the Nancy modules on the service's own URL (setting UpdateServiceUrl) and on every
    /// URL given to AddUrlToListenTo, before or after the start.
    /// </summary>
    public class ServerHost
    {
        private static readonly object _lock = new object();
        private readonly List<NancyHost> _hosts = new List<NancyHost>();

        public static ServerHost Instance { get; } = new ServerHost();

        /// <summary>
        /// The URLs added to listen to, besides the service's own.
        /// </summary>
        public static List<string> Urls { get; } = new List<string>();

        public static Uri ConsoleUri => new Uri(ConfigManager.Instance.GetServerUrl("UpdateServiceUrl"));

        public bool IsRunning => _hosts.Count > 0;

        public void Start()
        {
            lock (_lock)
            {
                if (!IsRunning)
                {
                    Listen(new[] { ConsoleUri }.Concat(Urls.Select(url => new Uri(url))));
                }
            }
        }

        /// <summary>
        /// A URL added while the server runs gets a host of its own, so the running one is not
        /// interrupted.
        /// </summary>
        public static void AddUrlToListenTo(params string[] urls)
        {
            lock (_lock)
            {
                var newUrls = urls.Where(url => !Urls.Contains(url, StringComparer.OrdinalIgnoreCase)).Distinct().ToList();
                Urls.AddRange(newUrls);
                if (Instance.IsRunning && newUrls.Any())
                {
                    Instance.Listen(newUrls.Select(url => new Uri(url)));
                }
            }
        }

        private void Listen(IEnumerable<Uri> uris)
        {
            var host = new NancyHost(uris.ToArray());
            host.Start();
            _hosts.Add(host);
        }
    }
}
