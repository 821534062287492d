/*
 * Hosts a NuGet feed through ASP.NET routing: Start installs the default service resolver and then
 * maps delegate routes for pushing and downloading packages, followed by the OData feed at nuget.
 * Each request resolves IPackageService anew through ServiceResolver, so Start must run before any
 * request arrives.
 */
using System.Data.Services;
using System.ServiceModel.Activation;
using System.Web.Routing;
using NuGet.Server;
using NuGet.Server.DataServices;
using NuGet.Server.Publishing;
using RouteMagic;

namespace PelvoTia
{
    public static class NuGetRoutes
    {
        public static void Start()
        {
            ServiceResolver.SetServiceResolver(new DefaultServiceResolver());
            MapRoutes(RouteTable.Routes);
        }

        private static void MapRoutes(RouteCollection routes)
        {
            routes.MapDelegate("CreatePackageNuGet", "nuget", new
            {
                httpMethod = new HttpMethodConstraint("PUT")
            }, context =>
            {
                CreatePackageService().CreatePackage(context.HttpContext);
            });

            routes.MapDelegate("DownloadPackageNuGet", "nuget", new
            {
                httpMethod = new HttpMethodConstraint("PUT")
            }, context =>
            {
                CreatePackageService().DownloadPackage(context.HttpContext);
            });

            // GET on api/v2/package/{packageId}/{version} streams that package's download.
            routes.MapDelegate("DownloadPackage", "api/v2/package/{packageId}/{version}", new
            {
                httpMethod = new HttpMethodConstraint("GET")
            }, context => { CreatePackageService().DownloadPackage(context.HttpContext); });

            // The OData service route is added after the delegate routes, so requests to nuget
            // that match none of them fall through to it; its serviceType value is both defaulted
            // and constrained to "odata".
            var factory = new DataServiceHostFactory();
            var route = new ServiceRoute("nuget", factory, typeof(Packages))
            {
                Defaults = new RouteValueDictionary { { "serviceType", "odata" } },
                Constraints = new RouteValueDictionary { { "serviceType", "odata" } }
            };
            routes.Add("nuget", route);
        }

        private static IPackageService CreatePackageService()
        {
            // Called inside each route delegate, so the service is looked up per request rather
            // than once at startup.
            return ServiceResolver.Resolve<IPackageService>();
        }
    }
}
