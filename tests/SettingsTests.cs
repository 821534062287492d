using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PelvoTia.Models;
using Xunit;

namespace PelvoTia.Tests
{
    /// <summary>
    /// The fixture's feed holds an ObvorixUpdateService and a Compass package, both tagged System,
    /// for the startup updates to find.
    /// </summary>
    public class SettingsService : StartedService
    {
        public SettingsService() : base(feed =>
        {
            Feeds.Make(feed, "ObvorixUpdateService", "1.0.0.9", tags: "System", files: "svc/svc.txt");
            Feeds.Make(feed, "Compass", "1.0.0.9", tags: "System", files: "Compass.txt");
        })
        {
        }
    }

    public class SettingsTests : IClassFixture<SettingsService>
    {
        private readonly ServiceInstance _service;

        public SettingsTests(SettingsService fixture)
        {
            _service = fixture.Service;
        }

        private static int Restarts => StandIn.Received.Count(request => request == "GET console/restartcompass");

        /// <summary>
        /// Builds a camel-case body as the Settings route takes it; both credential sets default to
        /// isUpdated true with a username and password, and LAN type and port default to 0.
        /// </summary>
        private static JObject Dto(int lanType = 0, int lanPort = 0, JObject proxyCredentials = null, JObject impersonation = null) => new JObject
        {
            ["impersonation"] = impersonation ?? new JObject { ["isUpdated"] = true, ["domain"] = "CORP", ["username"] = "svc", ["password"] = "secret-imp" },
            ["lan"] = new JObject { ["type"] = lanType, ["address"] = "127.0.0.1", ["port"] = lanPort },
            ["system"] = new JObject { ["serverType"] = 1, ["language"] = "fr-FR", ["isEarlyAccess"] = true },
            ["testCenter"] = new JObject { ["obvorixID"] = "TC9", ["customerID"] = "C9", ["name"] = "Center" },
            ["update"] = new JObject { ["interval"] = new JObject { ["days"] = 2 }, ["time"] = new JObject { ["hours"] = 3, ["minutes"] = 30 } },
            ["proxy"] = new JObject { ["useProxyServer"] = false, ["address"] = "127.0.0.1", ["port"] = 3128, ["credentials"] = proxyCredentials ?? new JObject { ["isUpdated"] = true, ["username"] = "pu", ["password"] = "secret-proxy" } }
        };

        [Fact]
        public void PostedSettingsAreSavedProtectedReadBackAfterARestartAndRestartCompass()
        {
            var restarts = Restarts;
            var setups = ServiceInstance.Count(_service.Log, "Configure API Initialized");
            Assert.Equal("{\"Data\":true}", _service.Post("Settings", Dto().ToString()));
            Assert.Equal(restarts + 1, Restarts);
            // A post runs the configure step again, so the log holds more initialization lines
            // than before.
            Assert.True(ServiceInstance.Count(_service.Log, "Configure API Initialized") > setups);
            var file = File.ReadAllText(_service.SettingsFile);
            // Passwords are stored only in protected form, so no posted password text appears in
            // the file.
            Assert.DoesNotContain("secret-", file);
            Assert.True((bool)_service.Settings["CompassRestarting"]);

            // A stop and start makes the later reads come from the saved file rather than from
            // memory.
            _service.Stop();
            _service.Start();
            var settings = JObject.Parse(_service.Get("Settings"));
            Assert.Equal("fr-FR", (string)settings["system"]["language"]);
            Assert.Equal(1, (int)settings["system"]["serverType"]);
            Assert.Equal("TC9", (string)settings["testCenter"]["obvorixID"]);
            Assert.Equal("Center", (string)settings["testCenter"]["name"]);
            Assert.Equal(2, (int)settings["update"]["interval"]["days"]);
            Assert.Equal(30, (int)settings["update"]["time"]["minutes"]);
            Assert.Equal("svc", (string)settings["impersonation"]["username"]);
            Assert.Equal("CORP", (string)settings["impersonation"]["domain"]);
            Assert.Equal("pu", (string)settings["proxy"]["credentials"]["username"]);
            // Reading back gives the proxy username but a null password.
            Assert.Equal(JTokenType.Null, settings["proxy"]["credentials"]["password"].Type);
            // With serverType 1 posted, IsProd answers false; the later test that sets server type
            // 0 gets true.
            Assert.Equal("false", _service.Get("Settings/IsProd"));

            // A body without the system section is refused with Data false, and the LAN type 1 it
            // carries is not saved, so type 0 stays.
            var withoutSystem = Dto(lanType: 1, lanPort: 1);
            withoutSystem.Remove("system");
            Assert.Equal("{\"Data\":false}", _service.Post("Settings", withoutSystem.ToString()));
            Assert.Equal(0, (int)_service.Settings["LANConfiguration"]["LANType"]);
        }

        [Fact]
        public void CredentialsAreKeptClearedOrReplacedAsTheirFlagsSay()
        {
            // Reads the proxy credentials from the file in the Pascal-case shape the service
            // writes, unlike the posted camel case.
            Func<JObject> proxy = () => _service.Settings["ProxyConfiguration"]["ProxyCredentials"] as JObject;
            _service.Post("Settings", Dto(proxyCredentials: new JObject { ["isUpdated"] = true, ["username"] = "first", ["password"] = "secret-1" }).ToString());
            var stored = proxy();
            Assert.Equal("first", (string)stored["Username"]);

            // Without isUpdated or isCleared, a posted username is ignored and the stored
            // credentials, protected password included, stay as they were.
            _service.Post("Settings", Dto(proxyCredentials: new JObject { ["username"] = "ignored" }, impersonation: new JObject { ["username"] = "ignored" }).ToString());
            Assert.Equal("first", (string)proxy()["Username"]);
            Assert.NotEqual(JTokenType.Null, proxy()["ProtectedPassword"].Type);
            Assert.Equal("svc", (string)_service.Settings["ImpersonationCredentials"]["Username"]);

            // isCleared removes them: the proxy entry disappears and the impersonation entry
            // becomes JSON null.
            _service.Post("Settings", Dto(proxyCredentials: new JObject { ["isCleared"] = true }, impersonation: new JObject { ["isCleared"] = true }).ToString());
            Assert.Null(proxy());
            Assert.Equal(JTokenType.Null, _service.Settings["ImpersonationCredentials"].Type);
        }

        [Fact]
        public void SwitchingToLanHostDownloadsTheSystemPackagesAndListensOnTheLanPort()
        {
            var port = ServiceInstance.FreePort();
            // LAN type 1 makes the service fetch the System packages into SoftwareUpdate and
            // answer on a second listener at the posted port.
            Assert.Equal("{\"Data\":true}", _service.Post("Settings", Dto(lanType: 1, lanPort: port).ToString()));
            Assert.True(Directory.Exists(Path.Combine(_service.Install, "SoftwareUpdate", "ObvorixUpdateService.1.0.0.9")));
            Assert.True(Directory.Exists(Path.Combine(_service.Install, "SoftwareUpdate", "Compass.1.0.0.9")));
            Assert.Equal("{\"d\":\"True\"}", new System.Net.WebClient().DownloadString("http://127.0.0.1:" + port + "/api/v2/ServerIsRunning"));
            // Posts the default body with LAN type 0, so later tests in the class see the settings
            // as before.
            _service.Post("Settings", Dto().ToString());
        }

        [Fact]
        public void QaSettingsSetTheUpdateIntervalAndRestartCompassUnlessReskinned()
        {
            var restarts = Restarts;
            // With iscompassreskin true no restart is requested; updatetime "30" is stored as an
            // interval of 00:30:00.
            Assert.Equal("{\"Data\":true}", _service.Post("Settings/qa", "{\"confirmdownloads\":true,\"qamode\":true,\"seqmode\":false,\"lockdown\":true,\"updatetime\":\"30\",\"iscompassreskin\":true}"));
            Assert.Equal(restarts, Restarts);
            var qa = JObject.Parse(_service.Get("Settings/qa"));
            Assert.True((bool)qa["QAUpdate"]);
            Assert.True((bool)qa["DriverLockdownModeEnabled"]);
            Assert.Equal("00:30:00", (string)_service.Settings["UpdateSettings"]["UpdateInterval"]);

            // Without the reskin flag the same route requests one restart.
            _service.Post("Settings/qa", "{\"confirmdownloads\":false,\"qamode\":false,\"seqmode\":false,\"lockdown\":false}");
            Assert.Equal(restarts + 1, Restarts);
        }

        [Fact]
        public void SmallSettingsRoutesSaveAndAnswer()
        {
            // The body must parse as a boolean; "maybe" is refused with Data false.
            Assert.Equal("{\"Data\":true}", _service.Post("Settings/mossettings", "true"));
            Assert.True((bool)_service.Settings["MOSOnAzureSetting"]);
            Assert.Equal("{\"Data\":false}", _service.Post("Settings/mossettings", "maybe"));

            // These two routes answer a bare boolean, not the Data wrapper.
            Assert.Equal("false", _service.Post("Settings/postCompassRestartStatus", "false"));
            Assert.Equal("false", _service.Get("Settings/getCompassRestartStatus"));

            Assert.Equal("{\"Data\":true}", _service.Post("Settings/SetTestCenter", "{\"CustomerName\":\"New\",\"CustomerID\":\"N1\",\"ObvorixID\":\"TCN\"}"));
            Assert.Equal("TCN", (string)_service.Settings["CurrentTestCenter"]["ObvorixID"]);

            // Takes the whole stored settings in the file's own shape, changes two values and
            // posts them back as a full replacement.
            var whole = _service.Settings;
            whole["SystemConfiguration"]["ObvorixServerType"] = 0;
            whole["SystemConfiguration"]["CTCLanguageCode"] = "nl-NL";
            Assert.Equal("{\"Data\":true}", _service.Post("Settings/SetSettingsFromConfig", whole.ToString()));
            Assert.Equal("{\"Data\":\"nl-NL\"}", _service.Get("Language"));
            Assert.Equal("true", _service.Get("Settings/IsProd"));

            // Writes the file behind the service's back; ReadConfig makes it reload, which the
            // Language route then shows.
            var onDisk = _service.Settings;
            onDisk["SystemConfiguration"]["CTCLanguageCode"] = "es-ES";
            File.WriteAllText(_service.SettingsFile, onDisk.ToString());
            Assert.Equal("true", _service.Get("Settings/ReadConfig"));
            Assert.Equal("{\"Data\":\"es-ES\"}", _service.Get("Language"));
        }

        [Fact]
        public void MachineLevelIesStatusIsCreatedFalseThenReadFromItsFile()
        {
            // The path is the install folder; deleting the file first makes the route create it.
            var file = Path.Combine(_service.Root, "C:", "Obvorix", "Compass", "IESMachineLevelSetting.txt");
            File.Delete(file);
            // A missing file is created holding false; later reads trim surrounding whitespace, so
            // " true \n" answers true.
            Assert.Equal("false", _service.Get("Settings/machineLevleIESStatus"));
            Assert.Equal("false", File.ReadAllText(file));
            File.WriteAllText(file, " true \n");
            Assert.Equal("true", _service.Get("Settings/machineLevleIESStatus"));
        }

        [Fact]
        public void ConsoleArgumentsChangeTheSettingsTheyNameAndNothingElse()
        {
            // Each item is name=value: a known name with a valid value is applied, a non-numeric
            // port is not applied, an unknown name is ignored, and the route still answers true.
            Assert.Equal("true", _service.Post("Settings/ConsoleArgs", "[\"lang=de-DE\",\"lanport=abc\",\"bogus=1\"]"));
            Assert.Equal("de-DE", (string)_service.Settings["SystemConfiguration"]["CTCLanguageCode"]);
            Assert.NotEqual("abc", (string)_service.Settings["LANConfiguration"]["LANServerPort"]);
        }
    }

    /// <summary>
    /// Starts its own service, because start arguments are read only when the process starts.
    /// </summary>
    public class StartArgumentTests
    {
        [Fact]
        public void StartArgumentsAreReadIntoTheSettingsAndUnknownOnesReported()
        {
            using (var service = new ServiceInstance())
            {
                service.Start("lang=it-IT", "autoupdate=false", "bogus=1");
                service.WaitForLog("PelvoTia was started with arguments complete");
                // An unknown argument is logged, not fatal, and the known ones still reach the
                // settings file.
                Assert.Contains("Unknown or invalid argument: bogus=1", service.Log);
                Assert.Equal("it-IT", (string)service.Settings["SystemConfiguration"]["CTCLanguageCode"]);
                Assert.False((bool)service.Settings["UpdateSettings"]["AutoUpdate"]);
            }
        }
    }

    public class SettingsRuleTests
    {
        [Fact]
        public void ScheduleDtoTakesNextUpdateFromLastUpdateTimeAndWholeIntervalDays()
        {
            // Traced: LastUpdate's date, 10 March, plus the 7 whole interval days gives 17 March
            // at Time's 03:30; the interval's 12 hours, Time's 9 days and the MinValue assigned
            // here do not show in NextUpdate.
            var update = new SettingsDto.UpdateSettings
            {
                LastUpdate = new DateTime(2026, 3, 10, 17, 45, 0),
                Time = new SettingsDto.UpdateSettings.TimeSettings { Hours = 3, Minutes = 30, Days = 9 },
                Interval = new SettingsDto.UpdateSettings.TimeSettings { Days = 7, Hours = 12 },
                NextUpdate = DateTime.MinValue
            };
            Assert.Equal(new DateTime(2026, 3, 17, 3, 30, 0), update.NextUpdate);
            // ToTimeSpan carries 25 hours into 1 day 1 hour and drops the 900 milliseconds, giving
            // 1.01:00:05.
            Assert.Equal(new TimeSpan(1, 1, 0, 5), new SettingsDto.UpdateSettings.TimeSettings { Hours = 25, Seconds = 5, Milliseconds = 900 }.ToTimeSpan());
        }
    }
}
