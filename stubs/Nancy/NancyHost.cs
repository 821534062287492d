// Stand-in for Nancy's engine and Nancy.Hosting.Self: finds the NancyModule classes and the
// application's bootstrapper by reflection, as Nancy does, and serves them on HttpListener.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using Newtonsoft.Json;

namespace Nancy
{
    internal static class NancyEngine
    {
        private static readonly Lazy<List<Type>> ModuleTypes = new Lazy<List<Type>>(() => FindTypes(typeof(NancyModule)).ToList());

        private static readonly Lazy<DefaultNancyBootstrapper> Bootstrapper = new Lazy<DefaultNancyBootstrapper>(() =>
            (DefaultNancyBootstrapper)Activator.CreateInstance(FindTypes(typeof(DefaultNancyBootstrapper)).FirstOrDefault() ?? typeof(DefaultNancyBootstrapper)));

        private static IEnumerable<Type> FindTypes(Type baseType)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly =>
                {
                    try { return assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(type => type != null).ToArray(); }
                })
                .Where(type => baseType.IsAssignableFrom(type) && type != baseType && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null);
        }

        public static NancyContext Handle(Request request, string rawPath)
        {
            var context = new NancyContext { Request = request };
            var pipelines = new Pipelines();
            Bootstrapper.Value.StartRequest(new TinyIoCContainer(), pipelines, context);
            try
            {
                var segments = rawPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                var match = ModuleTypes.Value
                    .Select(type => (NancyModule)Activator.CreateInstance(type))
                    .SelectMany(module => (module.RoutesFor(request.Method)?.Routes ?? Enumerable.Empty<KeyValuePair<string, Func<dynamic, CancellationToken, System.Threading.Tasks.Task<dynamic>>>>())
                        .Select(route => new { module, route.Value, parameters = Match(module.ModulePath + "/" + route.Key, segments) }))
                    .Where(candidate => candidate.parameters != null)
                    .OrderBy(candidate => candidate.parameters.Count)
                    .FirstOrDefault();
                if (match == null)
                {
                    context.Response = new Response { StatusCode = HttpStatusCode.NotFound };
                }
                else
                {
                    var parameters = new DynamicDictionary();
                    foreach (var capture in match.parameters)
                    {
                        parameters[capture.Key] = capture.Value;
                    }
                    match.module.Context = context;
                    context.Response = ToResponse(match.Value(parameters, CancellationToken.None).GetAwaiter().GetResult());
                }
            }
            catch (Exception exception)
            {
                var handled = pipelines.OnError.Invoke(context, exception);
                context.Response = handled == null ? new Response { StatusCode = HttpStatusCode.InternalServerError } : ToResponse(handled);
            }
            pipelines.AfterRequest.Invoke(context);
            return context;
        }

        /// <summary>
        /// Matches a route template such as "Status/examPackageStatuses/{idList}" segment by
        /// segment, ignoring case; gives the captures, or null when the path does not match.
        /// </summary>
        private static Dictionary<string, string> Match(string template, string[] segments)
        {
            var parts = template.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != segments.Length)
            {
                return null;
            }
            var captures = new Dictionary<string, string>();
            for (var i = 0; i < parts.Length; i++)
            {
                // Any braced segment captures exactly one path segment under its whole inner text.
                // Nancy's optional, constrained and greedy forms ({name?}, {id:int}, {path*})
                // therefore neither relax the match nor lose their suffix from the capture name
                // here.
                if (parts[i].StartsWith("{") && parts[i].EndsWith("}"))
                {
                    captures[parts[i].Trim('{', '}')] = segments[i];
                }
                else if (!parts[i].Equals(segments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return captures;
        }

        /// <summary>
        /// A Response is sent as it is, a string as text and any other model as JSON; no result
        /// is an empty 200 answer.
        /// </summary>
        private static Response ToResponse(object result)
        {
            if (result == null)
            {
                return new Response();
            }
            if (result is Response response)
            {
                return response;
            }
            if (result is string text)
            {
                return text;
            }
            // Any other model always becomes JSON here, whatever the Accept header. Nancy
            // negotiates the format from that header and may look for a view for a text/html
            // request.
            Response json = JsonConvert.SerializeObject(result);
            json.ContentType = "application/json; charset=utf-8";
            return json;
        }
    }
}

namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Has no Stop or Dispose, unlike Nancy's NancyHost, so a started listener runs until the
    /// process ends.
    /// </summary>
    public class NancyHost
    {
        private readonly HttpListener listener = new HttpListener();

        public NancyHost(params Uri[] baseUris)
        {
            foreach (var uri in baseUris)
            {
                // Each URI is added as given. Nancy by default rewrites localhost to the +
                // wildcard so that it listens on every host name.
                listener.Prefixes.Add(uri.ToString().TrimEnd('/') + "/");
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Process(context));
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
            }
        }

        private static void Process(HttpListenerContext listenerContext)
        {
            var incoming = listenerContext.Request;
            var outgoing = listenerContext.Response;
            try
            {
                var rawUrl = incoming.RawUrl.Split(new[] { '?' }, 2);
                var request = new Request { Method = incoming.HttpMethod, Url = incoming.Url };
                var query = HttpUtility.ParseQueryString(rawUrl.Length > 1 ? rawUrl[1] : "");
                foreach (var key in query.AllKeys.Where(key => key != null))
                {
                    request.Query[key] = query[key];
                }
                incoming.InputStream.CopyTo(request.Body);
                request.Body.Position = 0;

                var response = NancyEngine.Handle(request, rawUrl[0]).Response;
                outgoing.StatusCode = (int)response.StatusCode;
                if (!string.IsNullOrEmpty(response.ReasonPhrase))
                {
                    outgoing.StatusDescription = response.ReasonPhrase;
                }
                outgoing.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                {
                    outgoing.AddHeader(header.Key, header.Value);
                }
                if (incoming.HttpMethod != "HEAD")
                {
                    response.Contents(outgoing.OutputStream);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Nancy host: " + e);
            }
            finally
            {
                try { outgoing.Close(); } catch (Exception) { }
            }
        }
    }
}
