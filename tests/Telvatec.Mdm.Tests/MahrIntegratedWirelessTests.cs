/*
 * Tests the wireless stick input by joining its plug-in to a hosted service, shaping the native
 * library's behaviour through MWL_* environment variables and checking the trace file it writes.
 * xUnit creates a new instance for each test: the constructor starts a service, copies the stored
 * settings and resets the variables, and Dispose deletes the trace and settings and disposes the
 * service. Most tests join the plug-in inside the test, wait for a gauge's Connected parameter,
 * then compare the MwlOpen, MwlClose and MwlRequestData lines in the trace. Environment variables
 * belong to the whole process, which is why each is set again for every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Service;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// The Mahr i-Stick input joined behind the licence to the service hosted in the test
    /// process, on the Mwl.dll stand-in (stubs/native/Mwl.c). The stand-in's stick and gauges are
    /// set through its MWL_* environment variables; it writes each open, close and data request
    /// to the MWL_TRACE file, and answers a data request with the gauge's value from MWL_VALUES.
    /// </summary>
    public class MahrIntegratedWirelessTests : IDisposable
    {
        /// <summary>
        /// This must match the receiver ID in the settings file under the Mahr folder, which stores
        /// gauges 4711 and 4712.
        /// </summary>
        private const string InputId = "MahrIntegratedWireless_0001";
        private const string SettingsName = "MahrIntegratedWirelessConfig.xml";

        /// <summary>
        /// GetTempFileName creates an empty file, so TraceLines can read it even before any call
        /// has been traced. Each test instance gets a trace file of its own.
        /// </summary>
        private readonly string _trace = Path.GetTempFileName();
        /// <summary>
        /// The plug-in is joined inside each test rather than in the constructor, so a test can
        /// change variables or the settings file first.
        /// </summary>
        private readonly MahrIntegratedWirelessPlugin _plugin = new MahrIntegratedWirelessPlugin();
        private readonly MdmHostedService _service;

        public MahrIntegratedWirelessTests()
        {
            _service = new MdmHostedService();
            // Stored: gauge 4711 active, 4712 inactive; both are in range of the stick.
            MdmPaths.WritePluginSettings(SettingsName, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mahr", SettingsName)));
            // Setting a variable to null removes it, so pairing types or values set by an earlier
            // test do not carry over.
            Environment.SetEnvironmentVariable("MWL_STICKS", "1");
            Environment.SetEnvironmentVariable("MWL_GAUGES", "4711,4712");
            Environment.SetEnvironmentVariable("MWL_PAIRING", null);
            Environment.SetEnvironmentVariable("MWL_VALUES", null);
            Environment.SetEnvironmentVariable("MWL_TRACE", _trace);
        }

        public void Dispose()
        {
            File.Delete(_trace);
            File.Delete(Path.Combine(MdmPaths.PluginFolder, SettingsName));
            _service.Dispose();
        }

        [Fact]
        public void StickAppearsAndReceiverIsShown()
        {
            // With the settings file gone there is no stored gauge, which leaves the stick alone
            // to decide whether the receiver is listed.
            File.Delete(Path.Combine(MdmPaths.PluginFolder, SettingsName));
            Environment.SetEnvironmentVariable("MWL_STICKS", "0");
            using (var config = MdmClients.Config())
            {
                // Joining only after the client is open lets the first Inputs query see the state
                // right after the join.
                _service.JoinInputPlugin(_plugin);
                // No stick and no stored gauge: the receiver is not shown.
                Assert.DoesNotContain(InputId, config.Service.GetMainConfigParameter("Inputs"));
                Environment.SetEnvironmentVariable("MWL_STICKS", "1");
                WaitUntil(() => config.Service.GetMainConfigParameter("Inputs").Contains(InputId));
                // Once the stick is present, the receiver is reported without error.
                Assert.Equal(new[] { "False" }, config.Service.GetInputConfigParameter(InputId, "hasError"));
                Environment.SetEnvironmentVariable("MWL_STICKS", "0");
                WaitUntil(() => !config.Service.GetMainConfigParameter("Inputs").Contains(InputId));
            }
        }

        [Fact]
        public void ActiveStoredGaugeIsOpenedAndConnected()
        {
            _service.JoinInputPlugin(_plugin);
            using (var config = MdmClients.Config())
            {
                WaitUntil(() => Connected(config, "4711"));
                // The Assert.Equal below requires the trace to hold exactly one line, so no close
                // and no data request may have happened by then.
                Assert.False(Connected(config, "4712"));
                // Only the active gauge is opened, though the inactive one is in range too.
                Assert.Equal(new[] { "MwlOpen 0 4711" }, TraceLines());
            }
        }

        [Fact]
        public void ValueOfGaugeReachesMeasurementClient()
        {
            // Each gauge answers the data request with a value of its own.
            Environment.SetEnvironmentVariable("MWL_VALUES", "4711=12.345,4712=9.5");
            _service.JoinInputPlugin(_plugin);
            using (var config = MdmClients.Config())
            using (var measurement = MdmClients.Measurement())
            {
                WaitUntil(() => Connected(config, "4711"));
                // Subscribing only after 4711 connects ensures the first request reaches a
                // connected gauge.
                Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                // 4712 joins after the first value: under Mono's WCF, two first callbacks to a client
                // at the same moment fail, and the service drops the client.
                measurement.Service.RequestMeasurements(new[] { InputId }, LedStatusEnum.NONE);
                // The expected text is built with the current culture, as are the concatenations
                // in the Assert.Equal below.
                measurement.Callbacks.WaitFor("OnNewMeasure", InputId, "4711", 12.345.ToString());
                config.Service.SetDeviceConfigParameter(InputId, "4712", "isActive", new[] { "True" });
                WaitUntil(() => Connected(config, "4712"));
                measurement.Service.RequestMeasurements(new[] { InputId }, LedStatusEnum.NONE);
                // The first request yields one value from 4711 and the second yields one each from
                // 4711 and 4712, three in all. They are sorted because arrival order may vary.
                WaitUntil(() => measurement.Callbacks.Calls.Count(c => c[0] == "OnNewMeasure") == 3);
                Assert.Equal(new[] { "4711 " + 12.345, "4711 " + 12.345, "4712 " + 9.5 },
                    measurement.Callbacks.Calls.Where(c => c[0] == "OnNewMeasure").Select(c => c[2] + " " + c[3]).OrderBy(s => s));
            }
        }

        [Fact]
        public void MeasurementRequestAsksConnectedGaugesOnly()
        {
            // Only 4711 is in range, while the stored 4712 stays out of reach.
            Environment.SetEnvironmentVariable("MWL_GAUGES", "4711");
            _service.JoinInputPlugin(_plugin);
            using (var config = MdmClients.Config())
            using (var measurement = MdmClients.Measurement())
            {
                WaitUntil(() => Connected(config, "4711"));
                // 4712 is opened but out of range, so it never connects.
                config.Service.SetDeviceConfigParameter(InputId, "4712", "isActive", new[] { "True" });
                // This is checked without waiting, so the open must already be traced when the set
                // call returns.
                Assert.Contains("MwlOpen 1 4712", TraceLines());
                measurement.Service.RequestMeasurements(new[] { InputId }, LedStatusEnum.NONE);
                // Only data requests are compared: exactly one, to 4711, and none to the
                // unconnected 4712.
                Assert.Equal(new[] { "MwlRequestData 0 4711" }, TraceLines().Where(l => l.StartsWith("MwlRequestData")));
            }
        }

        [Fact]
        public void SwitchingGaugeInactiveClosesIt()
        {
            _service.JoinInputPlugin(_plugin);
            using (var config = MdmClients.Config())
            {
                WaitUntil(() => Connected(config, "4711"));
                config.Service.SetDeviceConfigParameter(InputId, "4711", "isActive", new[] { "False" });
                // As with the open, the close must already be traced when the set call returns.
                Assert.Contains("MwlClose 0 4711", TraceLines());
                Assert.False(Connected(config, "4711"));
            }
        }

        [Fact]
        public void SearchModeListsPairingGaugeAsNew()
        {
            // Only a MarCator1087BRi (type 2) is waiting to be paired.
            Environment.SetEnvironmentVariable("MWL_PAIRING", "2");
            _service.JoinInputPlugin(_plugin);
            using (var config = MdmClients.Config())
            {
                WaitUntil(() => Connected(config, "4711"));
                config.Service.SetInputConfigParameter(InputId, "searchMode", new[] { "True" });
                // Waiting until the new list is non-empty lets Assert.Single then require exactly
                // one gauge.
                WaitUntil(() => config.Service.GetDeviceList(InputId, "new").Count > 0);
                DeviceWcfBase found = Assert.Single(config.Service.GetDeviceList(InputId, "new"));
                Assert.Equal("MarCator1087BRi", found.DeviceType);
                // The stored gauge was closed for the search.
                Assert.Contains("MwlClose 0 4711", TraceLines());
            }
        }

        [Fact]
        public void NineGaugesOnTwoSticksAreOpenedAndClosedForSearch()
        {
            Environment.SetEnvironmentVariable("MWL_STICKS", "2");
            // This replaces the settings copied by the constructor with nine active gauges,
            // numbered 1 to 9 and all of type 2, before the join.
            MdmPaths.WritePluginSettings(SettingsName, "<receivers><receiver ID=\"" + InputId + "\" Name=\"Mahr i-Stick\" isActive=\"true\"><Devices>" +
                string.Concat(Enumerable.Range(1, 9).Select(i => "<MahrIntWireless-Device Serialnumber=\"" + i + "\" Name=\"" + i + "\" isActive=\"true\" ReactOutputID=\"\" DeviceNumber=\"" + i + "\" MahrType=\"2\" EcoMode=\"false\" FreqId=\"0\" />")) +
                "</Devices></receiver></receivers>");
            _service.JoinInputPlugin(_plugin);
            // Two sticks give sixteen channels.
            WaitUntil(() => TraceLines().Count(l => l.StartsWith("MwlOpen")) == 9);
            using (var config = MdmClients.Config())
            {
                // The set call runs on another task so the test can inject a message while the
                // search is under way. search.Wait() rethrows any failure of the call, wrapped in
                // an AggregateException.
                var search = System.Threading.Tasks.Task.Run(() => config.Service.SetInputConfigParameter(InputId, "searchMode", new[] { "True" }));
                // While the stored gauges are closed for the search, no gauge to pair is opened yet;
                // a connect message then, as Mwl.dll sends it, finds none.
                WaitUntil(() => TraceLines().Any(l => l.StartsWith("MwlClose")));
                ((MahrIntegratedWirelessReceiver)_plugin.Inputs[InputId]).MessageCallback((int)MwlMessageIdEnum.WM_MarWL_DeviceConnected, 15, 1);
                search.Wait();
                // Exactly nine closes, one for each stored gauge, and the search must finish
                // despite the injected message.
                Assert.Equal(9, TraceLines().Count(l => l.StartsWith("MwlClose")));
            }
        }

        [Fact]
        public void GaugesSurviveReload()
        {
            string zipPath = Path.Combine(Path.GetTempPath(), "mdm-mahr-reload.zip");
            using (ZipFile zip = new ZipFile())
            {
                // The archive holds only a text file, so the reload gets no settings file of this
                // input. finally removes that text file from the plug-in folder.
                zip.AddEntry("MahrReloadTest.txt", "reload", Encoding.UTF8);
                zip.Save(zipPath);
            }
            _service.JoinInputPlugin(_plugin);
            try
            {
                using (var config = MdmClients.Config())
                {
                    Assert.True(config.Service.SubscribeConfigCallback());
                    config.Service.SetDeviceConfigParameter(InputId, "4712", "isActive", new[] { "True" });
                    WaitUntil(() => Connected(config, "4712"));
                    config.Service.SetMainConfigParameter("ReloadConfigs", new[] { zipPath });
                    config.Callbacks.WaitFor("OnBaseUpdate", "Main", "all");
                    Assert.Equal(new[] { "4711 MarCator1087BRi True", "4712 Micromar40EWRi True" },
                        config.Service.GetDeviceList(InputId, "stored").Select(d => d.SerialNumber + " " + d.DeviceType + " " + d.IsActive).OrderBy(s => s));
                    // The reloaded gauges are opened again under their device numbers.
                    WaitUntil(() => Connected(config, "4711") && Connected(config, "4712"));
                    // Two opens of 4712 are expected: one when it was switched active and one
                    // after the reload.
                    Assert.Equal(2, TraceLines().Count(l => l.StartsWith("MwlOpen") && l.EndsWith(" 4712")));
                }
            }
            finally
            {
                File.Delete(zipPath);
                File.Delete(Path.Combine(MdmPaths.PluginFolder, "MahrReloadTest.txt"));
            }
        }

        /// <summary>
        /// Only the first element of the parameter's values is compared.
        /// </summary>
        private static bool Connected(MdmClient<MdmWcfConfigInterface> config, string serialNumber)
        {
            return config.Service.GetDeviceConfigParameter(InputId, serialNumber, "Connected")[0] == "True";
        }

        private string[] TraceLines()
        {
            // The whole file is read on each call, so every check sees all calls traced since the
            // test began.
            return File.ReadAllLines(_trace);
        }

        /// <summary>
        /// Unlike ComPortFixture.WaitUntil, this fails the test through an assertion after a fixed
        /// 10 s, checking the time before each 50 ms sleep.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "condition not met in 10 s");
                Thread.Sleep(50);
            }
        }
    }
}
