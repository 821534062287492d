// Stand-in for the parts of Nancy 1.x that PelvoTia calls: modules with sync and async route
// tables, requests, responses, the bootstrapper's pipelines and the mime type lookup. The host
// that runs them is in NancyHost.cs.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.TinyIoc;

namespace Nancy
{
    /// <summary>
    /// Names only four codes, unlike Nancy's HttpStatusCode, which names the standard HTTP codes.
    /// Other numbers can still be cast to it.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        Accepted = 202,
        NotFound = 404,
        InternalServerError = 500
    }

    /// <summary>
    /// A route table for one HTTP method. A route is either synchronous or, when set with the
    /// second indexer, asynchronous.
    /// </summary>
    public class RouteBuilder
    {
        internal readonly Dictionary<string, Func<dynamic, CancellationToken, Task<dynamic>>> Routes =
            new Dictionary<string, Func<dynamic, CancellationToken, Task<dynamic>>>();

        public Func<dynamic, dynamic> this[string path]
        {
            set { Routes[path] = (parameters, token) => Task.FromResult<dynamic>(value(parameters)); }
        }

        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
        {
            set { Routes[path] = value; }
        }
    }

    public abstract class NancyModule
    {
        protected NancyModule() : this("")
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath ?? "";
        }

        public string ModulePath { get; }

        public RouteBuilder Get { get; } = new RouteBuilder();

        public RouteBuilder Post { get; } = new RouteBuilder();

        public NancyContext Context { get; set; }

        public Request Request => Context?.Request;

        /// <summary>
        /// HEAD uses the GET routes as in Nancy, but there are no Put, Delete, Patch or Options
        /// tables. Any other method finds no route and gets 404.
        /// </summary>
        internal RouteBuilder RoutesFor(string method)
        {
            return method == "GET" || method == "HEAD" ? Get : method == "POST" ? Post : null;
        }
    }

    public class Request
    {
        public string Method { get; set; }

        public Uri Url { get; set; }

        public dynamic Query { get; set; } = new DynamicDictionary();

        public Stream Body { get; set; } = new MemoryStream();
    }

    public class NancyContext
    {
        public Request Request { get; set; }

        public Response Response { get; set; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public string ReasonPhrase { get; set; }

        public string ContentType { get; set; } = "text/html";

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public Action<Stream> Contents { get; set; } = stream => { };

        public static implicit operator Response(string contents)
        {
            var bytes = Encoding.UTF8.GetBytes(contents ?? "");
            return new Response { Contents = stream => stream.Write(bytes, 0, bytes.Length) };
        }
    }

    public static class ResponseExtensions
    {
        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }
    }

    /// <summary>
    /// Route captures and query values, read as members or by name, ignoring case.
    /// </summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get
            {
                object value;
                values.TryGetValue(name, out value);
                return new DynamicDictionaryValue(value);
            }
            set { values[name] = value; }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    /// <summary>
    /// Offers only a string conversion, unlike Nancy's DynamicDictionaryValue, which also converts
    /// to numbers, bool, Guid and DateTime and has HasValue. Casting a capture to int throws here.
    /// </summary>
    public class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Value?.ToString() ?? "";
        }

        public static implicit operator string(DynamicDictionaryValue value)
        {
            return value?.Value?.ToString();
        }
    }

    public static class MimeTypes
    {
        public static string GetMimeType(string fileName)
        {
            return System.Web.MimeMapping.GetMimeMapping(fileName);
        }
    }

    public class DefaultNancyBootstrapper
    {
        /// <summary>
        /// Never read in this stub, so a password serves no diagnostics pages, unlike Nancy, which
        /// turns on its diagnostics dashboard when one is set.
        /// </summary>
        protected virtual DiagnosticsConfiguration DiagnosticsConfiguration => new DiagnosticsConfiguration();

        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        internal void StartRequest(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            RequestStartup(container, pipelines, context);
        }
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        public static string AsString(this Stream stream)
        {
            stream.Position = 0;
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }
    }
}

namespace Nancy.Responses
{
    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = stream =>
            {
                using (var input = source())
                {
                    input.CopyTo(stream);
                }
            };
        }
    }

    /// <summary>
    /// Only the list exists here and nothing reads it. Nancy's GenericFileResponse, by contrast,
    /// serves a file only from under one of these folders.
    /// </summary>
    public static class GenericFileResponse
    {
        /// <summary>Folders from which files may be served.</summary>
        public static IList<string> SafePaths { get; } = new List<string>();
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        AfterPipeline AfterRequest { get; }

        ErrorPipeline OnError { get; }
    }

    public class Pipelines : IPipelines
    {
        public AfterPipeline AfterRequest { get; } = new AfterPipeline();

        public ErrorPipeline OnError { get; } = new ErrorPipeline();
    }

    public class AfterPipeline
    {
        private readonly List<Action<NancyContext>> items = new List<Action<NancyContext>>();

        public void AddItemToEndOfPipeline(Action<NancyContext> item)
        {
            items.Add(item);
        }

        public void Invoke(NancyContext context)
        {
            items.ForEach(item => item(context));
        }
    }

    public class ErrorPipeline
    {
        private readonly List<Func<NancyContext, Exception, dynamic>> items = new List<Func<NancyContext, Exception, dynamic>>();

        public void AddItemToEndOfPipeline(Func<NancyContext, Exception, dynamic> item)
        {
            items.Add(item);
        }

        /// <summary>Runs the items in order; the first one that answers gives the response.</summary>
        public dynamic Invoke(NancyContext context, Exception exception)
        {
            return items.Select(item => item(context, exception)).FirstOrDefault(result => result != null);
        }
    }
}

namespace Nancy.Diagnostics
{
    public class DiagnosticsConfiguration
    {
        public string Password { get; set; }
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>The request container handed to RequestStartup; nothing is registered in it.</summary>
    public sealed class TinyIoCContainer
    {
    }
}
