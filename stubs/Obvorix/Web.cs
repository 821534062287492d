// Stand-in for the maker's web clients: the Console's API, the metrics server, the SAK API and
// a LAN host's feed.
using System;
using System.IO;
using System.Net;
using Common;
using Newtonsoft.Json;
using Obvorix.Common;
using Obvorix.Common.Web;

namespace Obvorix.Common.Web
{
    /// <summary>A client for one resource of a server.</summary>
    public class Client
    {
        private readonly Uri uri;
        private readonly IWebProxy proxy;
        private readonly string authorization;

        public Client(string server, string resource, IWebProxy proxy = null, string authorization = null)
        {
            uri = new Uri(new Uri(server), resource);
            this.proxy = proxy;
            this.authorization = authorization;
        }

        /// <summary>GETs the resource and gives its body; noCache asks caches on the way to pass the request on.</summary>
        public string Get(bool noCache = false)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Proxy = proxy ?? request.Proxy;
            if (authorization != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            }
            if (noCache)
            {
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

namespace Obvorix.Common.Web.Services
{
    public static class ConsoleAPI
    {
        public static string Server { get; set; }

        public static WebProxy Proxy { get; set; }

        public static string Authorization { get; set; }

        public static string AuthorizationCompass { get; set; }
    }

    public static class MetricsAPI
    {
        public static string Server { get; set; }

        /// <summary>POSTs the data as JSON to a resource of the metrics server and gives the answer.</summary>
        public static string Post<T>(string resource, T data)
        {
            using (var client = new WebClient())
            {
                client.Proxy = ConsoleAPI.Proxy ?? client.Proxy;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (ConsoleAPI.Authorization != null)
                {
                    client.Headers[HttpRequestHeader.Authorization] = ConsoleAPI.Authorization;
                }
                return client.UploadString(new Uri(new Uri(Server), resource), JsonConvert.SerializeObject(data));
            }
        }
    }
}

namespace Common.Web.Services
{
    public static class SAKAPI
    {
        public static string Server { get; set; }
    }

    /// <summary>Reads from the api/v2 feed of the LAN host that the LAN configuration names.</summary>
    public class LANAPI
    {
        public object GetIt(string resource)
        {
            var lan = ConfigManager.Instance.LANConfiguration;
            var address = LanHelper.GetActiveServerIP(lan.LANServerAddress, lan.LANServerPort);
            if (address == null)
            {
                throw new WebException("The LAN host " + lan.LANServerAddress + ":" + lan.LANServerPort + " resolves to no address.");
            }
            return new Client(string.Format("http://{0}:{1}/api/v2/", address, lan.LANServerPort), resource).Get(true);
        }
    }
}
