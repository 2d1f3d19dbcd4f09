using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Service;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// A DC-Hi-Net gateway on a socat pty (socat's other end is this object's stdin/stdout): it
    /// answers dch_32's stand-in "?" with "N &lt;channels&gt;" and sends value lines.
    /// </summary>
    public sealed class DcHiNetGateway : IDisposable
    {
        private readonly Process _socat;
        private int _inits;

        public DcHiNetGateway(string link, int channels)
        {
            Channels = channels;
            File.Delete(link);
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + link + " STDIO")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // The handler runs on a thread-pool thread, hence Interlocked here and the lock in
            // Send.
            _socat.OutputDataReceived += (s, e) =>
            {
                if (e.Data == "?")
                {
                    Interlocked.Increment(ref _inits);
                    // Channels is read when the question comes, so a change made to it applies
                    // from the next connect.
                    Send("N " + Channels);
                }
            };
            // Without this call, OutputDataReceived is never raised.
            _socat.BeginOutputReadLine();
            // The receiver must not be pointed at the link before socat has made it.
            ValtetraInputTests.WaitUntil(() => File.Exists(link));
        }

        public int Channels { get; set; }

        /// <summary>How often the stand-in has asked for the channel count (one per connect).</summary>
        public int Inits
        {
            get { return _inits; }
        }

        public void Send(string line)
        {
            lock (_socat)
            {
                // "\n" rather than WriteLine keeps the line end a single LF on any platform. The
                // lock stops answers and test lines from interleaving.
                _socat.StandardInput.Write(line + "\n");
                _socat.StandardInput.Flush();
            }
        }

        public void Dispose()
        {
            // socat is sent SIGTERM rather than Process.Kill, then waited for.
            Process.Start("kill", "-TERM " + _socat.Id).WaitForExit();
            _socat.WaitForExit();
        }
    }

    /// <summary>
    /// Valtetra input joined behind the licence to the hosted service, its gateway on
    /// /tmp/ttyMdmValtetra with three channels (ValtetraInput.xml names two devices, the first
    /// related to a RecordingOutput).
    /// </summary>
    public class ValtetraInputTests : IDisposable
    {
        private const string Id = "ValtetraInput_0001";
        /// <summary>
        /// CodeBase is a URI, so its local path is taken before the directory. The file sits in a
        /// Valtetra folder next to the test assembly.
        /// </summary>
        private static readonly string SettingsXml = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ValtetraInputTests).Assembly.CodeBase).LocalPath), "Valtetra", "ValtetraInput.xml");

        private readonly DcHiNetGateway _gateway;
        private readonly MdmHostedService _service;

        public ValtetraInputTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own gateway and
            // service.
            _gateway = new DcHiNetGateway("/tmp/ttyMdmValtetra", 3);
            try
            {
                MdmPaths.WritePluginSettings("ValtetraInput.xml", File.ReadAllText(SettingsXml));
                _service = new MdmHostedService();
                _service.JoinInputPlugin(new ValtetraInputPlugin());
            }
            catch
            {
                // The service may not exist if writing the settings failed. The gateway always
                // does, because it is created before the try.
                _service?.Dispose();
                _gateway.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            _service.Dispose();
            _gateway.Dispose();
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("condition not met after " + seconds + " s");
                }
                Thread.Sleep(50);
            }
        }

        private static string[] Devices(MdmClient<MdmWcfConfigInterface> config)
        {
            // Sorted, so comparisons don't depend on the order the service lists devices in.
            return config.Service.GetDeviceList(Id, "stored").Select(d => d.SerialNumber).OrderBy(s => s).ToArray();
        }

        private static int Count(MdmCallbacks callbacks, string serialNumber, double value)
        {
            // Callback values are compared as strings. Both sides use the current culture's
            // ToString, so 2.5 matches even where it prints as "2,5".
            return callbacks.Calls.Count(c => c.SequenceEqual(new[] { "OnNewMeasure", Id, serialNumber, value.ToString() }));
        }

        [Fact]
        public void ConnectsWithOneDevicePerChannel()
        {
            using (var config = MdmClients.Config())
            {
                // Exactly one connect since the service started.
                Assert.Equal(1, _gateway.Inits);
                Assert.Equal(new[] { Id + "_1", Id + "_2", Id + "_3" }, Devices(config));
                Assert.All(Devices(config), sn => Assert.Equal(new[] { "True" }, config.Service.GetDeviceConfigParameter(Id, sn, "Connected")));
            }
        }

        [Fact]
        public void TriggeredChannelReachesMeasurementClient()
        {
            using (var measurement = MdmClients.Measurement())
            {
                Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                _gateway.Send("1 1.25");
                _gateway.Send("2 2.5 T");
                measurement.Callbacks.WaitFor("OnNewMeasure", Id, Id + "_2", 2.5.ToString());
                // The untriggered line for channel 1 must not reach the client.
                Assert.DoesNotContain(measurement.Callbacks.Calls, c => c[0] == "OnNewMeasure" && c[2] != Id + "_2");
            }
        }

        [Fact]
        public void RequestsSendCurrentValues()
        {
            using (var measurement = MdmClients.Measurement())
            {
                Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                _gateway.Send("1 1.5");
                _gateway.Send("2 2.5");
                _gateway.Send("3 3.5 T");
                // The trigger's value shows the lines before it have been read.
                measurement.Callbacks.WaitFor("OnNewMeasure", Id, Id + "_3", 3.5.ToString());
                measurement.Service.RequestMeasurements(new[] { Id }, LedStatusEnum.NONE);
                // Channel 3 counts twice: once for its trigger and once for the request. The other
                // channels count once, from the request only.
                WaitUntil(() => Count(measurement.Callbacks, Id + "_1", 1.5) == 1 && Count(measurement.Callbacks, Id + "_2", 2.5) == 1 && Count(measurement.Callbacks, Id + "_3", 3.5) == 2);
                // A request for one device sends that device's channel.
                measurement.Service.RequestMeasurement(Id + "_2", LedStatusEnum.NONE);
                WaitUntil(() => Count(measurement.Callbacks, Id + "_2", 2.5) == 2);
                // Channel 1 still counts once, so the single-device request sent nothing for it.
                Assert.Equal(1, Count(measurement.Callbacks, Id + "_1", 1.5));
            }
        }

        [Fact]
        public void ComPortAndBaudRateReconnectTheGateway()
        {
            using (var other = new DcHiNetGateway("/tmp/ttyMdmValtetra2", 2))
            using (var config = MdmClients.Config())
            {
                config.Service.SetInputConfigParameter(Id, "ComPort", new[] { "/tmp/ttyMdmValtetra2" });
                // The ComPort change makes the receiver connect to the other gateway, which
                // reports two channels.
                WaitUntil(() => other.Inits == 1 && Devices(config).Length == 2);
                Assert.Equal(new[] { "/tmp/ttyMdmValtetra2" }, config.Service.GetInputConfigParameter(Id, "ComPort"));
                // Set before the baud change, so the reconnect's question is answered with 4.
                other.Channels = 4;
                config.Service.SetInputConfigParameter(Id, "BaudRate", new[] { "19200" });
                WaitUntil(() => other.Inits == 2 && Devices(config).Length == 4);
                Assert.Equal(new[] { "19200" }, config.Service.GetInputConfigParameter(Id, "BaudRate"));
            }
        }

        [Fact]
        public void ReceiverAndDevicesSurviveReload()
        {
            string zipPath = Path.Combine(Path.GetTempPath(), "mdm-valtetra-reload.zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddFile(SettingsXml, "");
                zip.Save(zipPath);
            }
            // The database is shared by the whole process, so the preset is restored in the
            // finally.
            string[] preset = Database.Instance.ParameterList["PresetOutput"];
            using (var config = MdmClients.Config())
            using (var measurement = MdmClients.Measurement())
            {
                // The preset output, as the service's start makes its output: new devices start related to it.
                RecordingOutput output = new RecordingOutput();
                _service.JoinOutputPlugin(output);
                Database.Instance.ParameterList["PresetOutput"] = new[] { output.Id };
                try
                {
                    Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                    config.Service.SetMainConfigParameter("ReloadConfigs", new[] { zipPath });
                    // One connect comes from the constructor's receiver and one from the reloaded
                    // one. They are counted as soon as the call returns, without waiting.
                    Assert.Equal(2, _gateway.Inits);
                    Assert.Equal(new[] { Id + "_1", Id + "_2", Id + "_3" }, Devices(config));
                    Assert.Equal(new[] { "/tmp/ttyMdmValtetra" }, config.Service.GetInputConfigParameter(Id, "ComPort"));
                    Assert.Equal(new[] { output.Id }, config.Service.GetDeviceConfigParameter(Id, Id + "_1", "Relations"));
                    Assert.Empty(config.Service.GetDeviceConfigParameter(Id, Id + "_2", "Relations"));
                    // Only the reloaded receiver polls the gateway: every triggered value arrives once.
                    for (int i = 1; i <= 3; i++)
                    {
                        // For example, i = 2 sends "2 2.5 T" and expects 2.5 from device _2.
                        _gateway.Send(i + " " + i + ".5 T");
                        measurement.Callbacks.WaitFor("OnNewMeasure", Id, Id + "_" + i, (i + 0.5).ToString());
                    }
                    Assert.All(new[] { 1, 2, 3 }, i => Assert.Equal(1, Count(measurement.Callbacks, Id + "_" + i, i + 0.5)));
                }
                finally
                {
                    Database.Instance.ParameterList["PresetOutput"] = preset;
                }
            }
        }
    }
}
