using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// Plug-in SylvacBluetooth behind the licence, with the dongle DLL's stand-in: SYLVAC_STANDIN names the
    /// dongle and its instruments, and each instrument's link is a TcpListener here. Mono cannot
    /// marshal the library's records back (ref structs with BSTR fields), so two steps are driven
    /// through the plug-in's own code: the dongle is handed to SylvacBluetoothPlugin.AddDongle (what
    /// the plug-in does with the record of SY_getDeviceInfo), and an instrument is connected
    /// through the receiver's wrapper (what the receiver does with the record of a found one).
    /// </summary>
    public class SylvacBluetoothTests : IDisposable
    {
        private const string InputId = "SylvacBluetooth_DONGLE01";
        private const string Gauge = "00:11:22:33:44:55";
        private const string Button = "00:11:22:33:44:66";
        private const string Settings = "<receivers><receiver ID=\"" + InputId + "\" Name=\"Sylvac Bluetooth\" isActive=\"true\"><Devices>"
            + "<SylvacBluetooth-Device Serialnumber=\"" + Gauge + "\" Name=\"Gauge\" isActive=\"true\" DeviceType=\"sy\" Request=\"false\" ReactOutputID=\"\"/>"
            + "<SylvacBluetooth-Device Serialnumber=\"" + Button + "\" Name=\"Button\" isActive=\"true\" DeviceType=\"SY293\" Request=\"true\" ReactOutputID=\"\"/>"
            + "</Devices></receiver></receivers>";

        private readonly string _settingsFile;
        private readonly TcpListener _gaugeLink = new TcpListener(IPAddress.Loopback, 47201);
        private readonly TcpListener _buttonLink = new TcpListener(IPAddress.Loopback, 47202);
        private readonly MdmHostedService _host = new MdmHostedService();
        private readonly SylvacBluetoothPlugin _plugin = new SylvacBluetoothPlugin();

        public SylvacBluetoothTests()
        {
            Environment.SetEnvironmentVariable("SYLVAC_STANDIN", "DONGLE01/" + Gauge + "/SY289/47201;DONGLE01/" + Button + "/SY293/47202");
            _settingsFile = MdmPaths.WritePluginSettings("SylvacBluetoothConfig.xml", Settings);
            _gaugeLink.Start();
            _buttonLink.Start();
        }

        public void Dispose()
        {
            _host.Dispose();
            _gaugeLink.Stop();
            _buttonLink.Stop();
            File.Delete(_settingsFile);
        }

        /// <summary>Joins the plug-in, waits for the library to start and hands it the dongle.</summary>
        private SylvacBluetoothReceiver Join()
        {
            LoadOutsideTestContext();
            _host.JoinInputPlugin(_plugin);
            BluetoothClassicTests.Poll(() => ((SylvacBluetoothReceiver)_plugin.Inputs[InputId])._sylvacWrapper.IsInitialized);
            _plugin.AddDongle(new DeviceInfo { deviceNumber = 0, type = TypeDevice.DONGLE_DEVICE, uniqueId = "DONGLE01" });
            return (SylvacBluetoothReceiver)_plugin.Inputs[InputId];
        }

        /// <summary>
        /// The plug-in's scan starter is a BackgroundWorker that runs until the plug-in unloads;
        /// started under xunit's test context it would count as pending work the test waits for.
        /// </summary>
        private static void LoadOutsideTestContext()
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>Connects the instrument with this number (its place in SYLVAC_STANDIN); returns its link.</summary>
        private static NetworkStream Connect(SylvacBluetoothReceiver receiver, uint number, string serialNumber, TcpListener link)
        {
            receiver._sylvacWrapper.ConnectInstr(receiver._dongle.deviceNumber, number);
            NetworkStream stream = BluetoothClassicTests.Accept(link).GetStream();
            BluetoothClassicTests.Poll(() => receiver.StoredDevices[serialNumber].Connected);
            return stream;
        }

        private static void Send(NetworkStream link, string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r");
            link.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void PluginMakesTheReceiverOfTheDongle()
        {
            File.Delete(_settingsFile);
            LoadOutsideTestContext();
            _host.JoinInputPlugin(_plugin);
            using (var config = MdmClients.Config())
            {
                Assert.DoesNotContain(InputId, config.Service.GetMainConfigParameter("Inputs"));
                _plugin.AddDongle(new DeviceInfo { deviceNumber = 0, type = TypeDevice.DONGLE_DEVICE, uniqueId = "DONGLE01" });
                Assert.Contains(InputId, config.Service.GetMainConfigParameter("Inputs"));
                Assert.Equal(new[] { "Sylvac Bluetooth" }, config.Service.GetInputConfigParameter(InputId, "Name"));
                Assert.Equal(new[] { "False" }, config.Service.GetInputConfigParameter(InputId, "hasError"));
            }
        }

        [Fact]
        public void ValueOfAStoredActiveInstrumentReachesMeasurementClient()
        {
            SylvacBluetoothReceiver receiver = Join();
            using (var measurement = MdmClients.Measurement())
            {
                Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                Send(Connect(receiver, 0, Gauge, _gaugeLink), "+12.345");
                measurement.Callbacks.WaitFor("OnNewMeasure", InputId, Gauge, "+12.345");
            }
        }

        [Fact]
        public void IdentificationReplySetsTheDeviceType()
        {
            // Here the button gauge is stored as a measurement device; its "SY293" reply makes it
            // a request device.
            MdmPaths.WritePluginSettings("SylvacBluetoothConfig.xml", Settings.Replace("Request=\"true\"", "Request=\"false\""));
            SylvacBluetoothReceiver receiver = Join();
            using (var config = MdmClients.Config())
            {
                Send(Connect(receiver, 0, Gauge, _gaugeLink), "SY289");
                BluetoothClassicTests.Poll(() => config.Service.GetDeviceConfigParameter(InputId, Gauge, "DeviceType")[0] == "SY289");
                Send(Connect(receiver, 1, Button, _buttonLink), "SY293");
                // The measurement device is removed before the request device is stored under the same key.
                BluetoothClassicTests.Poll(() => receiver.StoredDevices.TryGetValue(Button, out DeviceBase device) && device is SylvacBluetoothRequestDevice);
                Assert.Equal(DeviceCatagoryEnum.RequestDevice, config.Service.GetDeviceList(InputId, "stored").Single(d => d.SerialNumber == Button).DeviceCatagory);
                // The settings are saved after the device is stored.
                BluetoothClassicTests.Poll(() => File.ReadAllText(_settingsFile).Contains("Request=\"true\""));
            }
        }

        [Fact]
        public void RequestDeviceFromAnIdentificationReplyStaysConnected()
        {
            MdmPaths.WritePluginSettings("SylvacBluetoothConfig.xml", Settings.Replace("Request=\"true\"", "Request=\"false\""));
            SylvacBluetoothReceiver receiver = Join();
            using (var config = MdmClients.Config())
            {
                Send(Connect(receiver, 1, Button, _buttonLink), "SY293");
                BluetoothClassicTests.Poll(() => receiver.StoredDevices.TryGetValue(Button, out DeviceBase device) && device is SylvacBluetoothRequestDevice);
                Assert.Equal(new[] { "True" }, config.Service.GetDeviceConfigParameter(InputId, Button, "connected"));
            }
        }

        [Fact]
        public void PressOnARequestDeviceAsksForAMeasurement()
        {
            SylvacBluetoothReceiver receiver = Join();
            using (var config = MdmClients.Config())
            {
                config.Service.SetDeviceConfigParameter(InputId, Button, "RequestedDevices", new[] { Gauge });
                NetworkStream gauge = Connect(receiver, 0, Gauge, _gaugeLink);
                Send(Connect(receiver, 1, Button, _buttonLink), "1");
                Assert.Equal("?\r", BluetoothClassicTests.Read(gauge));
            }
        }

        [Fact]
        public void ScansGoOnAfterAReceiverFailsToStartOne()
        {
            SylvacBluetoothReceiver receiver = Join();
            int scans = 0;
            receiver._sylvacWrapper.ScanStop += (sender, e) => Interlocked.Increment(ref scans);
            // The library of this receiver is not started, so its scan throws.
            _plugin.ScanStarter.StartScan(new SylvacBluetoothReceiver(_plugin, "SylvacBluetooth_DONGLE02", new SylvacDllWrapper(), new DeviceInfo { uniqueId = "DONGLE02" }));
            // The scan running or waiting now, then one after the failed one.
            BluetoothClassicTests.Poll(() => scans >= 2);
        }

        [Fact]
        public void InstrumentsSurviveAReload()
        {
            Join();
            using (var config = MdmClients.Config())
            {
                config.Service.SetDeviceConfigParameter(InputId, Gauge, "isActive", new[] { "False" });
                config.Service.SetDeviceConfigParameter(InputId, Button, "RequestedDevices", new[] { Gauge });
                _plugin.LoadPluginSettings();
                var devices = config.Service.GetDeviceList(InputId, "stored").OrderBy(d => d.SerialNumber).ToList();
                Assert.Equal(new[] { Gauge, Button }, devices.Select(d => d.SerialNumber));
                Assert.Equal(new[] { false, true }, devices.Select(d => d.IsActive));
                Assert.Equal(new[] { "MeasurementDevice", "RequestDevice" }, devices.Select(d => d.DeviceCatagory.ToString()));
                Assert.Equal(new[] { Gauge }, config.Service.GetDeviceConfigParameter(InputId, Button, "RequestedDevices"));
            }
        }
    }
}
