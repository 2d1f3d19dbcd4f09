/*
 * Runs integration tests of the COM-port input against a service hosted in the test process, with
 * socat joining each port path to an instrument end that the tests write to and read from.
 * ComPortFixture is built once for all tests of ComPortTests through IClassFixture. It starts both
 * pty pairs, writes the plug-in settings, joins the plug-in and opens one config client and one
 * measurement client, each subscribed to its callbacks. Tests write text into an instrument end
 * and wait for the measurement callback, or read back what the plug-in wrote to the pty. Because
 * the fixture's state carries from test to test, tests that change the port, baud rate or name
 * restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Ionic.Zip;
using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Service;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// The ComPort plug-in joined to the service hosted in this process, behind the licence, with
    /// its settings (ComPortInputConfig.xml) naming the socat pty /tmp/mdmComPort0; a second pair
    /// /tmp/mdmComPort1 is there for a port change. The other ends (/tmp/mdmComPortSimN) play the instrument.
    /// </summary>
    public sealed class ComPortFixture : IDisposable
    {
        /// <summary>
        /// These must match the receiver ID and device Serialnumber in the ComPortInputConfig.xml
        /// copied next to the test assembly, because Device looks the device up by both.
        /// </summary>
        public const string InputId = "ComPortInput_0001";
        public const string Serial = "ComPortSim1";

        /// <summary>
        /// There is one socat process, one open instrument stream and one received-text buffer per
        /// pair. StartPty appends to all three for pair 0 and then pair 1, so each list is indexed
        /// by pair number.
        /// </summary>
        private readonly List<Process> _socat = new List<Process>();
        private readonly List<FileStream> _sims = new List<FileStream>();
        private readonly List<StringBuilder> _simReceived = new List<StringBuilder>();

        public ComPortFixture()
        {
            try
            {
                // Both pairs exist before the plug-in is joined, so the port path named in the
                // settings is already there when the device opens it.
                for (int i = 0; i < 2; i++)
                {
                    StartPty(i);
                }
                // CodeBase is turned into a local path to find the ComPort folder next to the test
                // assembly. Dispose deletes the same file name from MdmPaths.PluginFolder.
                string settings = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ComPortFixture).Assembly.CodeBase).LocalPath), "ComPort", "ComPortInputConfig.xml");
                MdmPaths.WritePluginSettings("ComPortInputConfig.xml", File.ReadAllText(settings));
                Host = new MdmHostedService();
                Plugin = new ComPortInputPlugin();
                Host.JoinInputPlugin(Plugin);
                // One client of each kind for all tests: closing a client takes long under Mono.
                Config = MdmClients.Config();
                // Subscribing here makes the fixture fail at once if the service refuses either
                // callback, rather than letting a later WaitFor time out.
                Assert.True(Config.Service.SubscribeConfigCallback());
                Measurement = MdmClients.Measurement();
                Assert.True(Measurement.Service.SubscribeMeasurementCallback("CAQ"));
            }
            catch (Exception)
            {
                // Dispose uses null-conditional calls throughout, so it can undo whatever part of
                // the setup had run before the failure, such as started socat processes, before
                // the exception is rethrown.
                Dispose();
                throw;
            }
        }

        public MdmHostedService Host { get; private set; }

        public ComPortInputPlugin Plugin { get; private set; }

        public MdmClient<MdmWcfConfigInterface> Config { get; private set; }

        public MdmClient<MdmWcfMeasurementInterface> Measurement { get; private set; }

        /// <summary>
        /// The device is looked up through the plug-in on each read rather than kept. After the
        /// ReloadConfigs step in DeviceListSurvivesReload, Deliver therefore inspects whatever
        /// device the plug-in holds at that moment.
        /// </summary>
        public ComPortInputDevice Device
        {
            get { return (ComPortInputDevice)Plugin.Inputs[InputId].StoredDevices[Serial]; }
        }

        public static string PortName(int pair)
        {
            return "/tmp/mdmComPort" + pair;
        }

        /// <summary>
        /// The instrument sends text on pair N, once the device has opened that port.
        /// </summary>
        public void Deliver(int pair, string text)
        {
            // The device exposes its port only through the private field _comPort, which is read
            // by reflection. Text is written only once that port is open on this pair's path, for
            // example after portName has been switched to pair 1.
            FieldInfo portField = typeof(ComPortInputDevice).GetField("_comPort", BindingFlags.NonPublic | BindingFlags.Instance);
            WaitUntil(() =>
            {
                SerialPort port = (SerialPort)portField.GetValue(Device);
                return port != null && port.IsOpen && port.PortName == PortName(pair);
            });
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            _sims[pair].Write(bytes, 0, bytes.Length);
            _sims[pair].Flush();
        }

        /// <summary>Takes what the instrument on pair N has received so far.</summary>
        public string TakeReceived(int pair)
        {
            // This locks the same StringBuilder the reader thread locks while appending, so a take
            // never overlaps an append. Reading and clearing in one step means each received byte
            // is returned by at most one call.
            lock (_simReceived[pair])
            {
                string text = _simReceived[pair].ToString();
                _simReceived[pair].Clear();
                return text;
            }
        }

        /// <summary>The line speed the pty's port was last opened with, as stty reads it.</summary>
        public static string Speed(int pair)
        {
            // Redirecting standard output requires UseShellExecute to be false. The output is read
            // to the end before WaitForExit, so stty cannot stall on a full pipe.
            ProcessStartInfo info = new ProcessStartInfo("stty", "-F " + PortName(pair) + " speed") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process stty = Process.Start(info))
            {
                string speed = stty.StandardOutput.ReadToEnd().Trim();
                stty.WaitForExit();
                return speed;
            }
        }

        /// <summary>
        /// The condition is checked before any timing, so one that is already true returns at once;
        /// a condition that throws passes its exception out. With the default 15 s and 50 ms
        /// sleeps, that is roughly 300 polls before the TimeoutException.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("Condition not met after " + seconds + " s");
                }
                Thread.Sleep(50);
            }
        }

        private void StartPty(int pair)
        {
            string sim = "/tmp/mdmComPortSim" + pair;
            // Links left by a run that was cut short would point at old ptys.
            File.Delete(sim);
            File.Delete(PortName(pair));
            // socat links two raw, non-echoing ptys, so bytes written at the instrument path come
            // out at the port path and the other way round. Without a shell, the arguments reach
            // socat exactly as written.
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + PortName(pair) + " pty,raw,echo=0,link=" + sim) { UseShellExecute = false });
            _socat.Add(socat);
            // The links appear only after socat has set up its ptys, so opening the instrument end
            // any earlier would fail with a missing file.
            WaitUntil(() => File.Exists(sim) && File.Exists(PortName(pair)));
            FileStream stream = new FileStream(sim, FileMode.Open, FileAccess.ReadWrite);
            StringBuilder received = new StringBuilder();
            _sims.Add(stream);
            _simReceived.Add(received);
            // Collects what the plug-in writes; the read ends when socat ends.
            new Thread(() =>
            {
                // Read returns 0 at end of stream, and any exception is swallowed, so the thread
                // simply ends. IsBackground stops it from keeping the test process alive.
                byte[] buffer = new byte[64];
                try
                {
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (received)
                        {
                            // Each chunk is decoded on its own; ASCII maps one byte to one
                            // character, so a split between two reads breaks no character.
                            received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing a session waits about a minute for Mono's service to answer; the sessions are
            // cut instead, so the service also stops at once.
            foreach (object client in new object[] { Config?.Service, Measurement?.Service })
            {
                ((ICommunicationObject)client)?.Abort();
            }
            try
            {
                // The finally below makes sure socat is stopped and the settings file removed even
                // if disposing the host or a client throws.
                Host?.Dispose();
                Config?.Dispose();
                Measurement?.Dispose();
            }
            finally
            {
                foreach (Process socat in _socat)
                {
                    // SIGTERM lets socat remove its links.
                    Process.Start("kill", "-TERM " + socat.Id).WaitForExit();
                    // The kill command is waited for first and then socat itself, so the next
                    // StartPty does not meet a socat that is still removing its links.
                    socat.WaitForExit();
                }
                File.Delete(Path.Combine(MdmPaths.PluginFolder, "ComPortInputConfig.xml"));
            }
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test but hands every instance the same fixture, so all
    /// tests share one device, one port and one set of clients.
    /// </summary>
    public class ComPortTests : IClassFixture<ComPortFixture>
    {
        private const string InputId = ComPortFixture.InputId;
        private const string Serial = ComPortFixture.Serial;

        private readonly ComPortFixture _fixture;
        private readonly MdmWcfConfigInterface _config;
        private readonly MdmCallbacks _measured;

        public ComPortTests(ComPortFixture fixture)
        {
            _fixture = fixture;
            _config = fixture.Config.Service;
            // The callbacks collect calls across the whole class run, so tests pick calls by
            // value. Each test delivers its own values (+12.50, 1.5 to 3.5, 7.5, 77.7), so calls
            // from earlier tests cannot match.
            _measured = fixture.Measurement.Callbacks;
        }

        [Fact]
        public void ValueOnThePtyReachesMeasurementClient()
        {
            // The line carries spaces and a unit around a comma-decimal value, which the device
            // and the service reduce to the plain value.
            _fixture.Deliver(0, "+ 12,50 g\r\n");
            // The device passes "+12,50"; the service turns the decimal comma into a dot.
            _measured.WaitFor("OnNewMeasure", InputId, Serial, "+12.50");
        }

        [Fact]
        public void TwoLinesInOneReadGiveEachValueOnce()
        {
            // Both lines go out in one write, so they can reach the device in a single read of the
            // port.
            _fixture.Deliver(0, "1.5\r\n2.5\r\n");
            _measured.WaitFor("OnNewMeasure", InputId, Serial, "2.5");
            // Read on its own, after both lines were taken from the buffer.
            _fixture.Deliver(0, "3.5\r\n");
            // Filtering and sorting fixes the sequence to exactly 1.5, 2.5, 3.5. Any value
            // reported twice would make it longer and fail the Assert.Equal below.
            string[] values = { "1.5", "2.5", "3.5" };
            foreach (string value in values)
            {
                _measured.WaitFor("OnNewMeasure", InputId, Serial, value);
            }
            // Each callback is sent on its own task, so the order may vary.
            Assert.Equal(values, _measured.Calls.Where(c => c[0] == "OnNewMeasure" && values.Contains(c[3])).Select(c => c[3]).OrderBy(v => v));
        }

        [Fact]
        public void RequestFromMeasurementClientWritesPToThePty()
        {
            // Waiting for Connected ensures the port is open. Taking the received text then drops
            // anything written before the request, so the check below sees only this request's
            // output.
            ComPortFixture.WaitUntil(() => _config.GetDeviceConfigParameter(InputId, Serial, "Connected")[0] == "True");
            _fixture.TakeReceived(0);
            // The port stays open on an idle line, so one request is written.
            _fixture.Measurement.Service.RequestMeasurement(Serial, LedStatusEnum.NONE);
            ComPortFixture.WaitUntil(() => _fixture.TakeReceived(0).Contains("P\r"));
        }

        [Fact]
        public void BaudRateAndPortNameReopenThePort()
        {
            // 19200 is the speed the port starts with, and the finally block sets it back to that
            // value for later tests.
            ComPortFixture.WaitUntil(() => ComPortFixture.Speed(0) == "19200");
            try
            {
                _config.SetDeviceConfigParameter(InputId, Serial, "BaudRate", new[] { "9600" });
                ComPortFixture.WaitUntil(() => ComPortFixture.Speed(0) == "9600");

                // The raw call sends a baud rate of "fast", which is not a number. The reply text
                // must be a SOAP fault carrying InvalidValueDetail that names BaudRate.
                string reply = MdmClients.RawConfigCall("SetDeviceConfigParameter", "<inputId>" + InputId + "</inputId><serialNumber>" + Serial + "</serialNumber><parameter>BaudRate</parameter><value xmlns:a=\"http://schemas.microsoft.com/2003/10/Serialization/Arrays\"><a:string>fast</a:string></value>");
                Assert.Contains("Fault>", reply);
                Assert.Matches("<InvalidValueDetail[^>]*>", reply);
                Assert.Contains("<Parameter>BaudRate</Parameter>", reply);

                // Deliver(1) waits until the device's port is open on /tmp/mdmComPort1, so the
                // value arriving shows the port really was reopened on the new path.
                _config.SetDeviceConfigParameter(InputId, Serial, "portName", new[] { ComPortFixture.PortName(1) });
                _fixture.Deliver(1, "7.5\r\n");
                _measured.WaitFor("OnNewMeasure", InputId, Serial, "7.5");
            }
            finally
            {
                // Pair 0 at 19200 is restored even when an assertion fails, because this test
                // itself waits for exactly that state at its start.
                _config.SetDeviceConfigParameter(InputId, Serial, "portName", new[] { ComPortFixture.PortName(0) });
                _config.SetDeviceConfigParameter(InputId, Serial, "BaudRate", new[] { "19200" });
            }
        }

        /// <summary>
        /// A plug-in of its own loads a receiver holding this device entry and saves; the fixture's
        /// settings file is put back.
        /// </summary>
        private static XDocument LoadAndSave(string device, out ComPortInputPlugin plugin)
        {
            string file = Path.Combine(MdmPaths.PluginFolder, "ComPortInputConfig.xml");
            string kept = File.ReadAllText(file);
            try
            {
                // The receiver with its single device is written over the fixture's file. The new
                // plug-in reads it in LoadPlugin and writes it back in SavePluginSettings. The
                // saved file is loaded before the finally block restores the kept text.
                File.WriteAllText(file, "<receivers><receiver ID=\"" + InputId + "\" isActive=\"true\"><Devices>" + device + "</Devices></receiver></receivers>");
                plugin = new ComPortInputPlugin();
                plugin.LoadPlugin();
                plugin.SavePluginSettings();
                return XDocument.Load(file);
            }
            finally
            {
                File.WriteAllText(file, kept);
            }
        }

        [Fact]
        public void ReceiverWhoseDevicesAllFailToLoadIsListed()
        {
            ComPortInputPlugin plugin;
            // No baud rate: the device is not loaded.
            LoadAndSave("<comPort-Device Serialnumber=\"NoBaud\" PortName=\"/tmp/mdmComPort1\" />", out plugin);
            // The receiver must appear among the inputs on its own, even though its one device was
            // not loaded.
            Assert.Equal(new[] { InputId }, plugin.Inputs.Keys);
        }

        [Fact]
        public void DeviceLackingAttributesIsSavedWithDefaults()
        {
            ComPortInputPlugin plugin;
            // Single fails if the device was dropped or written twice on save. Each attribute
            // missing from the input must come back as an empty string, and DeviceType as ComPort.
            XElement saved = LoadAndSave("<comPort-Device Serialnumber=\"Bare\" BaudRate=\"9600\" />", out plugin).Descendants("comPort-Device").Single();
            Assert.Equal("Bare", (string)saved.Attribute("Serialnumber"));
            Assert.Equal("ComPort", (string)saved.Attribute("DeviceType"));
            foreach (string name in new[] { "InstanceName", "ReactOutputID", "PortName" })
            {
                Assert.Equal("", (string)saved.Attribute(name));
            }
        }

        [Fact]
        public void DeviceListSurvivesReload()
        {
            // The archive has a fixed name in the temp folder and is deleted in finally, so a
            // failed run does not leave it behind for the next one.
            string zipPath = Path.Combine(Path.GetTempPath(), "mdm-comport-reload.zip");
            try
            {
                // Renaming "Scale" to "Scale 2" gives the reload a value that must survive;
                // finally puts "Scale" back.
                _config.SetDeviceConfigParameter(InputId, Serial, "Name", new[] { "Scale 2" });
                Func<string> list = () => string.Join(" | ", _config.GetDeviceList(InputId, "stored").Select(d => d.SerialNumber + ", " + d.Name + ", " + d.IsActive));
                Assert.Equal(Serial + ", Scale 2, True", list());
                // A settings archive as a user restores it, holding the file the plug-in saved.
                using (ZipFile zip = new ZipFile())
                {
                    // The file is read after the rename, so the archive carries "Scale 2", and the
                    // list check after the reload depends on it.
                    zip.AddEntry("ComPortInputConfig.xml", File.ReadAllBytes(Path.Combine(MdmPaths.PluginFolder, "ComPortInputConfig.xml")));
                    zip.Save(zipPath);
                }
                _config.SetMainConfigParameter("ReloadConfigs", new[] { zipPath });
                // The config client subscribed in the fixture, so it receives this OnBaseUpdate
                // once the reload has finished.
                _fixture.Config.Callbacks.WaitFor("OnBaseUpdate", "Main", "all");
                Assert.Equal(Serial + ", Scale 2, True", list());
                Assert.Equal(new[] { ComPortFixture.PortName(0) }, _config.GetDeviceConfigParameter(InputId, Serial, "PortName"));
                // The port opens again and is read once.
                _fixture.Deliver(0, "77.7\r\n");
                _measured.WaitFor("OnNewMeasure", InputId, Serial, "77.7");
                // A device left over from before the reload and still reading the port would
                // report 77.7 a second time.
                Assert.Single(_measured.Calls, c => c[0] == "OnNewMeasure" && c[3] == "77.7");
            }
            finally
            {
                _config.SetDeviceConfigParameter(InputId, Serial, "Name", new[] { "Scale" });
                File.Delete(zipPath);
            }
        }
    }
}
