/*
 * Configures the Nancy host: each request gets an error hook that logs the failure and answers
 * with status 500 and the exception message as its body, and an after-request hook that adds CORS
 * headers allowing any origin to use POST and GET.
 */
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.TinyIoc;
using log4net;

namespace PelvoTia
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Bootstrapper));

        public static bool OverrideRootPath { get; set; } = true;

        protected override DiagnosticsConfiguration DiagnosticsConfiguration => new DiagnosticsConfiguration { Password = @"<diagnostics-password>" };

        /// <summary>
        /// RequestStartup runs once per request, so both hooks are attached to that request's own
        /// pipelines rather than shared ones.
        /// </summary>
        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            pipelines.OnError.AddItemToEndOfPipeline((z, a) =>
            {
                Log.Error("Unhandled error on request: " + context.Request.Url + " : " + a.Message, a);
                // Nancy turns the string into a text response through Response's implicit
                // conversion; the status is then forced to 500.
                var response = (Response)a.Message;
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            });

            pipelines.AfterRequest.AddItemToEndOfPipeline((ctx) =>
            {
                ctx.Response.WithHeader("Access-Control-Allow-Origin", "*")
                                .WithHeader("Access-Control-Allow-Methods", "POST,GET")
                                .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type");
            });
        }
    }
}
