using System.IO;
using System.Reflection;

namespace PelvoTia.Properties
{
    /// <summary>
    /// The NuGet v2 feed documents that the LAN host serves under api/v2/, embedded beside this file.
    /// </summary>
    internal static class Resources
    {
        internal static string MetaData => Read("MetaData.xml");

        internal static string NuGetDefaultApiResponse => Read("NuGetDefaultApiResponse.xml");

        private static string Read(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelvoTia.Properties." + name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
