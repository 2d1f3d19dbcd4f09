using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ionic.Zip;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Service;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// A USB adapter of the FTDI stand-in (stubs/FTD2XX_NET): socat joins a pty, the adapter's port
    /// named in FTDI_STANDIN_DEVICES, to its stdin/stdout, where the test plays the device.
    /// Dispose pulls the adapter out.
    /// </summary>
    public sealed class FtdiAdapter : IDisposable
    {
        /// <summary>
        /// The list is shared by every adapter in the process, because the published variable
        /// always lists all plugged adapters.
        /// </summary>
        private static readonly List<FtdiAdapter> _plugged = new List<FtdiAdapter>();
        private readonly Process _socat;
        private readonly StringBuilder _received = new StringBuilder();

        public FtdiAdapter(string serial, string description)
        {
            Serial = serial;
            Description = description;
            // The path is built from the serial, so adapters with different serials never share a
            // port.
            PortPath = "/tmp/ftdi-" + serial;
            // raw,echo=0 passes bytes through unchanged and sends nothing back, so the test
            // receives only what the plug-in writes.
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + PortPath + " STDIO") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // A background thread, so a Read blocked on socat does not keep the test process
            // alive.
            new Thread(ReadDevice) { IsBackground = true }.Start();
            // socat creates the link on its own time. Publishing before it exists would name a
            // port that cannot be opened yet.
            Poll(() => File.Exists(PortPath), () => "port " + PortPath);
            // Publish rebuilds the variable from the whole list, so adding and publishing happen
            // under one lock.
            lock (_plugged)
            {
                _plugged.Add(this);
                Publish();
            }
        }

        public string Serial { get; private set; }

        public string Description { get; private set; }

        public string PortPath { get; private set; }

        /// <summary>Waits for the text the plug-in sends and takes everything up to its end.</summary>
        public void Expect(string text)
        {
            Poll(() =>
            {
                lock (_received)
                {
                    int at = _received.ToString().IndexOf(text, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        _received.Remove(0, at + text.Length);
                    }
                    return at >= 0;
                }
            }, () => "\"" + text + "\" on " + Serial + "; got \"" + _received + "\"");
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            // Flushes so the bytes reach socat now rather than when a buffer fills.
            _socat.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            _socat.StandardInput.BaseStream.Flush();
        }

        /// <summary>The line settings of the adapter's port, as stty shows them.</summary>
        public string LineSettings()
        {
            // stty reads the line settings the plug-in set on the pty.
            Process stty = Process.Start(new ProcessStartInfo("stty", "-a -F " + PortPath) { UseShellExecute = false, RedirectStandardOutput = true });
            string settings = stty.StandardOutput.ReadToEnd();
            stty.WaitForExit();
            return settings;
        }

        /// <summary>The descriptors this process holds on the adapter's tty, as /proc/self/fd lists them.</summary>
        public string[] Handles()
        {
            // A descriptor counts when its link target is the same tty device that PortPath points
            // to.
            string tty = ReadLink(PortPath);
            return Directory.GetFileSystemEntries("/proc/self/fd").Where(fd => ReadLink(fd) == tty).ToArray();
        }

        public void Dispose()
        {
            // The adapter is unpublished before socat dies, so the published list no longer names
            // this port when the port goes away.
            lock (_plugged)
            {
                _plugged.Remove(this);
                Publish();
            }
            if (!_socat.HasExited)
            {
                _socat.Kill();
            }
            _socat.WaitForExit();
            // A killed socat leaves its link behind, pointing to a pty number that is handed out again.
            File.Delete(PortPath);
        }

        /// <summary>Polls (every 50 ms, at most 10 s) until done is true.</summary>
        public static void Poll(Func<bool> done, Func<string> what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > 10)
                {
                    throw new TimeoutException("No " + what());
                }
                Thread.Sleep(50);
            }
        }

        private void ReadDevice()
        {
            Stream output = _socat.StandardOutput.BaseStream;
            byte[] buffer = new byte[256];
            int count;
            // The loop ends when socat's output closes, which happens after the kill in Dispose.
            while ((count = output.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (_received)
                {
                    _received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                }
            }
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[256];
            // readlink adds no terminating NUL, so only the returned length is decoded. A path
            // that is not a link gives -1, which becomes null and never matches.
            int length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.ASCII.GetString(buffer, 0, length);
        }

        private static void Publish()
        {
            // Format is "serial|description|path", with adapters joined by ';'. No adapters gives
            // an empty string.
            Environment.SetEnvironmentVariable("FTDI_STANDIN_DEVICES", string.Join(";", _plugged.Select(a => a.Serial + "|" + a.Description + "|" + a.PortPath)));
        }
    }

    /// <summary>
    /// InfraDatPro: infra-DAT Pro transceivers on FTDI adapters, joined to the service behind
    /// the licence and used through its config and measurement services.
    /// </summary>
    public class InfraDatProTests : IClassFixture<MdmHostedService>, IDisposable
    {
        internal const string Transceiver = "TELVATEC infra-DAT Transceiver";
        internal static readonly string SettingsFile = Path.Combine(MdmPaths.PluginFolder, "infra-DAT-Config.xml");

        private readonly MdmHostedService _service;
        private readonly List<IDisposable> _cleanup = new List<IDisposable>();
        private InfraDatProPlugin _plugin;

        public InfraDatProTests(MdmHostedService service)
        {
            _service = service;
            // The constructor runs for each test, so every test starts without a settings file.
            File.Delete(SettingsFile);
        }

        /// <summary>Settings with sensor 12345678 stored on receiver InfraDatPro_serial, related to the outputs given.</summary>
        internal static void StoreSensor(string serial, params string[] outputIds)
        {
            // Overwrites the whole settings file. With no output IDs the sensor has no relation.
            MdmPaths.WritePluginSettings("infra-DAT-Config.xml",
                "<receivers><receiver ID=\"InfraDatPro_" + serial + "\" Name=\"infra-DAT Pro\" isActive=\"true\"><Devices>" +
                "<infra-DAT-Device Serialnumber=\"12345678\" Name=\"infra-DAT 12345678\" isActive=\"true\" DeviceType=\"infra-DAT\" ReactOutputID=\"\">" +
                string.Concat(outputIds.Select(id => "<outputID>" + id + "</outputID>")) + "</infra-DAT-Device></Devices></receiver></receivers>");
        }

        /// <summary>Plays the transceiver's start handshake; FQ gives the channel in hex.</summary>
        internal static void PlayHandshake(FtdiAdapter adapter, string channelHex = "36")
        {
            // The order is KE→OK, GET→FQ/ID/RM, then EKO→EK3. Each Expect blocks until the plug-in
            // has sent its part.
            adapter.Expect("KE\r");
            adapter.Send("OK\r");
            adapter.Expect("GET\r");
            adapter.Send("FQ," + channelHex + "\rID,TX-4711\rRM\r");
            adapter.Expect("EKO\r");
            adapter.Send("EK3\r");
        }

        /// <summary>Unloads the plug-in and takes it and its receivers out of the service.</summary>
        internal static void Leave(InfraDatProPlugin plugin)
        {
            plugin.UnloadPlugin();
            // A search already re-armed (at most 1.5 s ahead) still runs once after the unload and
            // may open the next test's adapter; wait for it, then shut what it opened.
            Thread.Sleep(1600);
            plugin.UnloadPlugin();
            // The service fixture is shared across the class, so the plug-in and its inputs are
            // taken out by hand.
            Database.Instance.InputPlugins.Remove(plugin);
            foreach (string id in plugin.Inputs.Keys)
            {
                Database.Instance.InputList.Remove(id);
            }
        }

        /// <summary>Joins a new plug-in as the scan does; it finds the adapter and starts the handshake.</summary>
        private void Join()
        {
            _plugin = new InfraDatProPlugin();
            _service.JoinInputPlugin(_plugin);
        }

        private T Use<T>(T item) where T : IDisposable
        {
            _cleanup.Add(item);
            return item;
        }

        private static void WaitForInput(MdmClient<MdmWcfConfigInterface> config, string id, bool present = true)
        {
            FtdiAdapter.Poll(() => config.Service.GetMainConfigParameter("Inputs").Contains(id) == present, () => "input " + id + (present ? "" : " gone"));
        }

        public void Dispose()
        {
            if (_plugin != null)
            {
                Leave(_plugin);
            }
            // Items are disposed in reverse order of creation, and only after the plug-in has
            // left.
            _cleanup.Reverse();
            _cleanup.ForEach(item => item.Dispose());
        }

        [Fact]
        public void TransceiverAdapterBecomesReceiverAfterStartHandshake()
        {
            // This adapter has a different description and must not become a receiver.
            Use(new FtdiAdapter("USB9", "USB Serial Converter"));
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP1", Transceiver));
            var config = Use(MdmClients.Config());
            Join();
            PlayHandshake(adapter, "14");
            WaitForInput(config, "InfraDatPro_IDP1");
            Assert.DoesNotContain("InfraDatPro_USB9", config.Service.GetMainConfigParameter("Inputs"));
            // FQ gives hex: 0x14 = 20.
            FtdiAdapter.Poll(() => config.Service.GetInputConfigParameter("InfraDatPro_IDP1", "channel")[0] == "20", () => "channel 20 (FQ,14)");
            Assert.Equal(new[] { "TX-4711" }, config.Service.GetInputConfigParameter("InfraDatPro_IDP1", "id"));
        }

        [Fact]
        public void ValueOfStoredSensorReachesMeasurementClient()
        {
            StoreSensor("IDP2");
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP2", Transceiver));
            var measurement = Use(MdmClients.Measurement());
            Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
            Join();
            PlayHandshake(adapter);
            adapter.Send("12345678 +0021.50\r");
            measurement.Callbacks.WaitFor("OnNewMeasure", "InfraDatPro_IDP2", "12345678", "+0021.50");
        }

        [Fact]
        public void SearchModeListsUnknownSensorAsNew()
        {
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP3", Transceiver));
            var config = Use(MdmClients.Config());
            Join();
            PlayHandshake(adapter);
            WaitForInput(config, "InfraDatPro_IDP3");
            // In search mode an unknown sensor goes to "new" and is not stored.
            config.Service.SetInputConfigParameter("InfraDatPro_IDP3", "searchMode", new[] { "True" });
            adapter.Send("87654321 +0001.00\r");
            FtdiAdapter.Poll(() => config.Service.GetDeviceList("InfraDatPro_IDP3", "new").Any(d => d.SerialNumber == "87654321"), () => "new sensor 87654321");
            Assert.Empty(config.Service.GetDeviceList("InfraDatPro_IDP3", "stored"));
        }

        [Fact]
        public void ChannelSetThroughConfigServiceRetunesReceiver()
        {
            StoreSensor("IDP4");
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP4", Transceiver));
            var config = Use(MdmClients.Config());
            Join();
            PlayHandshake(adapter);
            WaitForInput(config, "InfraDatPro_IDP4");
            config.Service.SetInputConfigParameter("InfraDatPro_IDP4", "channel", new[] { "20" });
            // Retuning runs its own handshake: KE/OK, SFQ with the channel in hex (20 → "14"), an
            // FQ reply, then EKO/EK3.
            adapter.Expect("KE\r");
            adapter.Send("OK\r");
            adapter.Expect("SFQ,14\r");
            adapter.Send("FQ\r");
            adapter.Expect("EKO\r");
            adapter.Send("EK3\r");
            Assert.Equal(new[] { "20" }, config.Service.GetInputConfigParameter("InfraDatPro_IDP4", "channel"));
            // Sensors stay on the old channel, so they are dropped.
            Assert.Empty(config.Service.GetDeviceList("InfraDatPro_IDP4", "stored"));
        }

        [Fact]
        public async Task ChannelAndSearchAskedDuringAHandshakeFollowIt()
        {
            FtdiAdapter adapter = Use(new FtdiAdapter("IDPA", Transceiver));
            var config = Use(MdmClients.Config());
            Join();
            adapter.Expect("KE\r");
            adapter.Send("OK\r");
            adapter.Expect("GET\r");
            adapter.Send("FQ,36\rID,TX-4711\rRM\r");
            adapter.Expect("EKO\r");
            WaitForInput(config, "InfraDatPro_IDPA");
            // Each is asked while a handshake runs, which its end (EK3) lets through.
            Task channel = Task.Run(() => config.Service.SetInputConfigParameter("InfraDatPro_IDPA", "channel", new[] { "20" }));
            Thread.Sleep(1000);
            adapter.Send("EK3\r");
            adapter.Expect("KE\r");
            adapter.Send("OK\r");
            adapter.Expect("SFQ,14\r");
            adapter.Send("FQ\r");
            adapter.Expect("EKO\r");
            await channel;
            Task search = Task.Run(() => config.Service.SetInputConfigParameter("InfraDatPro_IDPA", "searchAndConfigure", new string[0]));
            Thread.Sleep(1000);
            adapter.Send("EK3\r");
            adapter.Expect("KE\r");
            adapter.Send("OK\r");
            adapter.Expect("SFQ,36\r");
            await search;
        }

        [Fact]
        public void SensorLackingNameAndTypeIsSavedWithDefaults()
        {
            // The sensor lacks Name, DeviceType and ReactOutputID. Saving after a change must
            // write defaults for them.
            MdmPaths.WritePluginSettings("infra-DAT-Config.xml",
                "<receivers><receiver ID=\"InfraDatPro_IDPB\" isActive=\"true\"><Devices><infra-DAT-Device Serialnumber=\"12345678\" isActive=\"true\" /></Devices></receiver></receivers>");
            var config = Use(MdmClients.Config());
            Join();
            WaitForInput(config, "InfraDatPro_IDPB");
            config.Service.SetDeviceConfigParameter("InfraDatPro_IDPB", "12345678", "isActive", new[] { "False" });
            XElement sensor = XDocument.Load(SettingsFile).Descendants("infra-DAT-Device").Single();
            Assert.False((bool)sensor.Attribute("isActive"));
            Assert.Equal("infra-DAT 12345678", (string)sensor.Attribute("Name"));
            Assert.Equal("infra-DAT", (string)sensor.Attribute("DeviceType"));
            Assert.Equal("", (string)sensor.Attribute("ReactOutputID"));
        }

        [Fact]
        public void RefusedChannelIsNotShown()
        {
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP9", Transceiver));
            var config = Use(MdmClients.Config());
            Join();
            PlayHandshake(adapter, "21");
            WaitForInput(config, "InfraDatPro_IDP9");
            // 0x21 = 33.
            FtdiAdapter.Poll(() => config.Service.GetInputConfigParameter("InfraDatPro_IDP9", "channel")[0] == "33", () => "channel 33 (FQ,21)");
            // This channel is refused, so the shown value stays 33.
            config.Service.SetInputConfigParameter("InfraDatPro_IDP9", "channel", new[] { "75" });
            Assert.Equal(new[] { "33" }, config.Service.GetInputConfigParameter("InfraDatPro_IDP9", "channel"));
        }

        [Fact]
        public void RequestsSendSerialAndMode()
        {
            StoreSensor("IDP5");
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP5", Transceiver));
            var config = Use(MdmClients.Config());
            var measurement = Use(MdmClients.Measurement());
            Join();
            PlayHandshake(adapter);
            WaitForInput(config, "InfraDatPro_IDP5");
            // RED gives mode 02 and GREEN gives 00. The format is "R <serial> <mode> \r", with a
            // trailing space.
            measurement.Service.RequestMeasurements(new[] { "InfraDatPro_IDP5" }, LedStatusEnum.RED);
            adapter.Expect("R 12345678 02 \r");
            measurement.Service.RequestMeasurement("12345678", LedStatusEnum.GREEN);
            adapter.Expect("R 12345678 00 \r");
        }

        [Fact]
        public void ReceiversAndSensorsSurviveReload()
        {
            StoreSensor("IDP6");
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP6", Transceiver));
            var config = Use(MdmClients.Config());
            var measurement = Use(MdmClients.Measurement());
            Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
            Join();
            PlayHandshake(adapter);
            WaitForInput(config, "InfraDatPro_IDP6");
            config.Service.SetDeviceConfigParameter("InfraDatPro_IDP6", "12345678", "Name", new[] { "Bore gauge" });
            // The archive holds the settings file as the plug-in saved it.
            string zipPath = Path.Combine(Path.GetTempPath(), "infra-dat-reload.zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddFile(SettingsFile, "");
                zip.Save(zipPath);
            }
            config.Service.SetMainConfigParameter("ReloadConfigs", new[] { zipPath });
            // A reload restarts the transceiver, which needs a new handshake.
            PlayHandshake(adapter);
            DeviceWcfBase sensor = config.Service.GetDeviceList("InfraDatPro_IDP6", "stored").Single();
            Assert.Equal("12345678", sensor.SerialNumber);
            Assert.Equal("Bore gauge", sensor.Name);
            adapter.Send("12345678 +0003.10\r");
            measurement.Callbacks.WaitFor("OnNewMeasure", "InfraDatPro_IDP6", "12345678", "+0003.10");
        }

        [Fact]
        public void UnpluggedAdapterWithoutSensorsDropsReceiver()
        {
            FtdiAdapter adapter = Use(new FtdiAdapter("IDP8", Transceiver));
            var config = Use(MdmClients.Config());
            Join();
            PlayHandshake(adapter);
            WaitForInput(config, "InfraDatPro_IDP8");
            // Cleanup disposes the adapter again. The second call finds socat exited, and
            // File.Delete ignores the missing link.
            adapter.Dispose();
            WaitForInput(config, "InfraDatPro_IDP8", false);
        }
    }

    /// <summary>ZalveLin output: values of related devices go to a "Valtetra Input blue-DAT" FTDI adapter.</summary>
    public class ZalveLinTests : IClassFixture<MdmHostedService>
    {
        private readonly MdmHostedService _service;

        public ZalveLinTests(MdmHostedService service)
        {
            _service = service;
            File.Delete(InfraDatProTests.SettingsFile);
        }

        [Fact]
        public void ValueOfRelatedDeviceGoesToValtetraAdapter()
        {
            using (FtdiAdapter valtetra = new FtdiAdapter("VT0001", "Valtetra Input blue-DAT"))
            using (FtdiAdapter transceiver = new FtdiAdapter("IDP7", InfraDatProTests.Transceiver))
            {
                ZalveLinPlugin output = new ZalveLinPlugin("id");
                InfraDatProPlugin input = null;
                try
                {
                    _service.JoinOutputPlugin(output);
                    // The output opens the adapter on its own schedule, so the line settings are
                    // polled.
                    FtdiAdapter.Poll(() => valtetra.LineSettings().Contains("speed 4800 baud"), () => "4800 baud on the Valtetra adapter");
                    // No parity, 8 data bits and 1 stop bit.
                    Assert.Matches(@"-parenb\b.* cs8 .*-cstopb\b", valtetra.LineSettings());
                    InfraDatProTests.StoreSensor("IDP7", "Valtetra_0001");
                    input = new InfraDatProPlugin();
                    _service.JoinInputPlugin(input);
                    InfraDatProTests.PlayHandshake(transceiver);
                    transceiver.Send("12345678 +0021.50\r");
                    // The related sensor's value is forwarded in this form.
                    valtetra.Expect("01 +0021.50\r");
                }
                finally
                {
                    // The input leaves before the output shuts down. Both are taken out of the
                    // shared service.
                    if (input != null)
                    {
                        InfraDatProTests.Leave(input);
                    }
                    output.ShutDownOutput();
                    Database.Instance.OutputList.Remove(output.Id);
                }
            }
        }

        [Fact]
        public void SearchKeepsTheOpenAdapterAndStopsWithTheOutput()
        {
            using (FtdiAdapter valtetra = new FtdiAdapter("VT0002", "Valtetra Input blue-DAT"))
            using (var config = MdmClients.Config())
            {
                ZalveLinPlugin output = new ZalveLinPlugin("id");
                try
                {
                    _service.JoinOutputPlugin(output);
                    // Exactly one descriptor once the output has opened the adapter.
                    FtdiAdapter.Poll(() => valtetra.Handles().Length == 1, () => "handle on the Valtetra adapter");
                    string[] handles = valtetra.Handles();
                    // The search runs every 3 s.
                    Thread.Sleep(3500);
                    Assert.Equal(handles, valtetra.Handles());
                    config.Service.SetOutputConfigParameter(output.Id, "isActive", new[] { "False" });
                    Thread.Sleep(3500);
                    // Switching the output off closes the adapter within one search period.
                    Assert.Empty(valtetra.Handles());
                }
                finally
                {
                    output.ShutDownOutput();
                    Database.Instance.OutputList.Remove(output.Id);
                }
            }
        }

        [Fact]
        public void ShutDownOutputKeepsTheAdapterClosed()
        {
            using (FtdiAdapter valtetra = new FtdiAdapter("VT0003", "Valtetra Input blue-DAT"))
            {
                ZalveLinPlugin output = new ZalveLinPlugin("id");
                try
                {
                    _service.JoinOutputPlugin(output);
                    FtdiAdapter.Poll(() => valtetra.Handles().Length == 1, () => "handle on the Valtetra adapter");
                    // As the service's stop does: shut down, still active. A value still on its
                    // way then fails to be written, which restarts the search.
                    output.ShutDownOutput();
                    // This write fails after shut down. The test checks that the search it
                    // restarts leaves the adapter closed.
                    output.ReceiveMeasureData(new EventMeasureData("+1.000", null));
                    Thread.Sleep(3500);
                    Assert.Empty(valtetra.Handles());
                }
                finally
                {
                    output.ShutDownOutput();
                    Database.Instance.OutputList.Remove(output.Id);
                }
            }
        }
    }
}
