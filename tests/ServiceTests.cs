/*
 * Starts one service process and waits for its first update to end. It then checks the order of
 * its startup log lines, the JSON shapes of its status routes, and its error status and CORS
 * headers. Last, it checks that SIGTERM ends the process after a final log line.
 */
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace PelvoTia.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartsAnswersOnItsUrlAndStopsOnSigterm()
        {
            using (var service = new ServiceInstance().Start())
            {
                service.WaitForLog("Update Ended");
                var log = service.Log;
                Assert.True(log.IndexOf("Config data load Complete") < log.IndexOf("UpdateService (PelvoTia) started on port " + service.Url));
                Assert.True(log.IndexOf("started on port") < log.IndexOf("Update Started"));

                var uptime = JsonConvert.DeserializeObject<System.TimeSpan>(service.Get("Status/service"));
                Assert.True(uptime > System.TimeSpan.Zero);
                Assert.Equal("{\"Data\":\"True\"}", service.Get("ServerIsRunning"));
                Assert.Equal("{\"d\":\"True\"}", service.Get("api/v2/ServerIsRunning"));

                // A known route that fails on a missing file answers 500, not 404, and the body
                // names the file with an .xml suffix added.
                var missing = service.Send("GET", "FileSize/nosuchfile", null);
                Assert.Equal(500, missing.Status);
                Assert.Contains("nosuchfile.xml", missing.Body);
                Assert.Equal("*", missing.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("POST,GET", service.Send("GET", "Status/service", null).Headers["Access-Control-Allow-Methods"]);
                // An unknown route, unlike a failing known one, gives 404.
                Assert.Equal(404, service.Send("GET", "No/Such/Route", null).Status);

                // Stop sends SIGTERM and waits, so the process has ended before HasExited and the
                // final log line are checked.
                service.Stop();
                Assert.True(service.HasExited);
                Assert.Contains("Updater Service Ended", service.Log);
            }
        }
    }
}
