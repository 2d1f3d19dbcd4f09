using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Service;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// Plug-in BluetoothClassic behind the licence. The InTheHand.Net stand-in is the radio: BT_STANDIN_GAUGES
    /// lists the gauges in range, and each gauge's serial link is a TcpListener here.
    /// </summary>
    public class BluetoothClassicTests : IDisposable
    {
        private const string Gauges = "BT_STANDIN_GAUGES";
        private const string InputId = "BluetoothClassic_0001";
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own host and plug-in.
        /// </summary>
        private readonly MdmHostedService _host = new MdmHostedService();
        private readonly BluetoothClassicPlugin _plugin = new BluetoothClassicPlugin();

        public void Dispose()
        {
            // Without the radio the plug-in shuts its receiver down. The host's stop unloads it,
            // which stops its radio poll, but a check running just then starts the poll again, and
            // the poll would bring the receiver back into the next test's service; so the poll's
            // timer is disposed.
            Environment.SetEnvironmentVariable(Gauges, null);
            // Waits until the plug-in has noticed the radio is gone: its receiver is either
            // removed or reports an error.
            Poll(() => !_plugin.Inputs.ContainsKey(InputId) || _plugin.Inputs[InputId].HasError);
            ((System.Timers.Timer)typeof(BluetoothClassicPlugin).GetField("_checkDongleTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_plugin)).Dispose();
            _host.Dispose();
        }

        internal static void Poll(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A condition that is already true returns without sleeping. Otherwise the check
            // repeats every 50 ms until the limit passes.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("Condition not met after " + seconds + " s");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>Reads what arrived on a link within 10 s.</summary>
        internal static string Read(NetworkStream link)
        {
            // Only what has arrived by now is read, at most 64 bytes, so a reply must be short and
            // must arrive in one piece.
            Poll(() => link.DataAvailable);
            byte[] buffer = new byte[64];
            return Encoding.ASCII.GetString(buffer, 0, link.Read(buffer, 0, buffer.Length));
        }

        internal static TcpClient Accept(TcpListener listener)
        {
            // Waiting for Pending first keeps AcceptTcpClient from blocking beyond the 10 s limit.
            Poll(() => listener.Pending());
            return listener.AcceptTcpClient();
        }

        /// <summary>
        /// Joins the plug-in with these gauges in range and waits until its first search has
        /// stored the paired ones.
        /// </summary>
        private MdmClient<MdmWcfConfigInterface> Join(string gauges)
        {
            Environment.SetEnvironmentVariable(Gauges, gauges);
            var config = MdmClients.Config();
            // The subscription comes before the join so the callback of the first search is not
            // missed.
            Assert.True(config.Service.SubscribeConfigCallback());
            _host.JoinInputPlugin(_plugin);
            // The join is done once the first "deviceList" update has been reported.
            config.Callbacks.WaitFor("OnBaseUpdate", InputId, "deviceList");
            return config;
        }

        [Fact]
        public void ReceiverAppearsWithTheRadio()
        {
            Environment.SetEnvironmentVariable(Gauges, null);
            _host.JoinInputPlugin(_plugin);
            using (var config = MdmClients.Config())
            {
                Assert.DoesNotContain(InputId, config.Service.GetMainConfigParameter("Inputs"));
                // A radio with no gauges is enough for the receiver to appear.
                Environment.SetEnvironmentVariable(Gauges, ";");
                Poll(() => config.Service.GetMainConfigParameter("Inputs").Contains(InputId));
                Assert.Equal(new[] { "infra-DAT BTS" }, config.Service.GetInputConfigParameter(InputId, "Name"));
            }
        }

        [Fact]
        public void ReceiverIsAddedAgainBySettingsReloadWithTheRadio()
        {
            using (var config = Join("TELVATEC12345,00A0B0C0D041,47141,paired"))
            {
                _plugin.LoadPluginSettings();
                Assert.Contains(InputId, config.Service.GetMainConfigParameter("Inputs"));
                // It starts again: its first search lists the stored gauge once more.
                Poll(() => config.Callbacks.Calls.Count(c => c.SequenceEqual(new[] { "OnBaseUpdate", InputId, "deviceList", "" })) >= 2);
                Assert.Equal("12345", config.Service.GetDeviceList(InputId, "stored").Single().SerialNumber);
            }
        }

        [Fact]
        public void RememberedGaugeIsStoredUnderTheDigitsOfItsName()
        {
            // Only TELVATEC12345 is stored. TELVATEC1234 has one digit fewer, TELVATEC54321 is not
            // paired, and OTHERNAME1234 lacks the prefix.
            using (var config = Join("TELVATEC12345,00A0B0C0D001,47101,paired;TELVATEC1234,00A0B0C0D002,47102,paired;"
                + "TELVATEC54321,00A0B0C0D003,47103;OTHERNAME1234,00A0B0C0D004,47104,paired"))
            {
                DeviceWcfBase device = config.Service.GetDeviceList(InputId, "stored").Single();
                Assert.Equal("12345", device.SerialNumber);
                Assert.Equal("TELVATEC12345", device.Name);
                // A stored gauge starts inactive.
                Assert.False(device.IsActive);
            }
        }

        [Fact]
        public void SearchModeListsAnUnknownGaugeAndAddingPairsIt()
        {
            using (var config = Join("TELVATEC54321,00A0B0C0D011,47111"))
            {
                // In search mode an unpaired gauge is listed under "new".
                config.Service.SetInputConfigParameter(InputId, "searchmode", new[] { "True" });
                Poll(() => config.Service.GetDeviceList(InputId, "new").Count > 0);
                Assert.Equal("54321", config.Service.GetDeviceList(InputId, "new").Single().SerialNumber);
                config.Service.SetDeviceConfigParameter(InputId, "54321", "add", new string[0]);
                Assert.Equal("54321", config.Service.GetDeviceList(InputId, "stored").Single().SerialNumber);
                // Adding the gauge pairs it.
                Assert.True(((BluetoothClassicDevice)_plugin.Inputs[InputId].StoredDevices["54321"]).Authenticated);
            }
        }

        [Fact]
        public void ActiveGaugeSendsValuesAndTakesRequests()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 47121);
            listener.Start();
            try
            {
                using (var config = Join("TELVATEC12345,00A0B0C0D021,47121,paired"))
                using (var measurement = MdmClients.Measurement())
                {
                    Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                    // Activating the gauge makes the plug-in open its link, which Accept waits
                    // for.
                    config.Service.SetDeviceConfigParameter(InputId, "12345", "isActive", new[] { "True" });
                    using (TcpClient gauge = Accept(listener))
                    {
                        NetworkStream link = gauge.GetStream();
                        // Only the value line gives a measurement; the K01 line gives none, as the
                        // Single assert checks.
                        byte[] lines = Encoding.ASCII.GetBytes("12345678 K01\r12345678 +0012.345\r");
                        link.Write(lines, 0, lines.Length);
                        measurement.Callbacks.WaitFor("OnNewMeasure", InputId, "12345", "+0012.345");
                        Assert.Single(measurement.Callbacks.Calls, c => c[0] == "OnNewMeasure");

                        measurement.Service.RequestMeasurements(new[] { InputId }, LedStatusEnum.RED);
                        // A RED request reaches the gauge as "2\r".
                        Assert.Equal("2\r", Read(link));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SwitchingASendingGaugeOffLetsAnotherSend()
        {
            // Each gauge has its own port, so the two links cannot be confused.
            TcpListener first = new TcpListener(IPAddress.Loopback, 47131);
            TcpListener second = new TcpListener(IPAddress.Loopback, 47132);
            first.Start();
            second.Start();
            try
            {
                using (var config = Join("TELVATEC12345,00A0B0C0D031,47131,paired;TELVATEC54321,00A0B0C0D032,47132,paired"))
                using (var measurement = MdmClients.Measurement())
                {
                    Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                    config.Service.SetDeviceConfigParameter(InputId, "12345", "isActive", new[] { "True" });
                    using (TcpClient gauge = Accept(first))
                    {
                        NetworkStream link = gauge.GetStream();
                        byte[] line = Encoding.ASCII.GetBytes("12345678 +0012.345\r");
                        link.Write(line, 0, line.Length);
                        measurement.Callbacks.WaitFor("OnNewMeasure", InputId, "12345", "+0012.345");

                        config.Service.SetDeviceConfigParameter(InputId, "12345", "isActive", new[] { "False" });
                        // The plug-in hangs up the link of the gauge switched off.
                        link.ReadTimeout = 10000;
                        // A read of 0 bytes means the plug-in closed its end.
                        Assert.Equal(0, link.Read(new byte[64], 0, 64));
                        // The receiver skips EndRead of the read pending on the closed link only
                        // when its stream no longer reads; else EndRead throws on a pool thread,
                        // which ends the service. The test host runs with
                        // legacyUnhandledExceptionPolicy and drops that exception unseen, so the
                        // stream is checked here.
                        Assert.False(((BluetoothClassicDevice)_plugin.Inputs[InputId].StoredDevices["12345"]).NetStream.CanRead);
                    }
                    // The second gauge is switched on only after the first link is down.
                    config.Service.SetDeviceConfigParameter(InputId, "54321", "isActive", new[] { "True" });
                    using (TcpClient gauge = Accept(second))
                    {
                        byte[] line = Encoding.ASCII.GetBytes("54321678 +0054.321\r");
                        gauge.GetStream().Write(line, 0, line.Length);
                        measurement.Callbacks.WaitFor("OnNewMeasure", InputId, "54321", "+0054.321");
                    }
                }
            }
            finally
            {
                first.Stop();
                second.Stop();
            }
        }
    }
}
