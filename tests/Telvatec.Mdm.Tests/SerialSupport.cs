using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Service;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// A serial cable stood in for by a socat pseudo-terminal pair: the plug-in opens PortName, the
    /// test writes the gauge's lines into the other end.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        private readonly Process _socat;
        private readonly FileStream _gauge;

        public SerialLine(string portName)
        {
            PortName = portName;
            string gaugeName = portName + "Gauge";
            // Stale links from an earlier run are removed first; otherwise the poll below could
            // pass before this socat has made its own links.
            File.Delete(portName);
            File.Delete(gaugeName);
            // raw,echo=0 passes bytes through unchanged and sends nothing back to the writer.
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + portName + " pty,raw,echo=0,link=" + gaugeName) { UseShellExecute = false });
            // socat makes the links some time after Process.Start returns, so the gauge end can't
            // be opened until both exist.
            Poll.Until(() => File.Exists(portName) && File.Exists(gaugeName), "socat links " + portName);
            _gauge = new FileStream(gaugeName, FileMode.Open, FileAccess.ReadWrite);
        }

        public string PortName { get; private set; }

        public void Write(string text)
        {
            // Code page 1252 gives one byte per character.
            byte[] data = Encoding.GetEncoding(1252).GetBytes(text);
            _gauge.Write(data, 0, data.Length);
            // Flushing hands the bytes to the pty now instead of leaving them in the FileStream
            // buffer.
            _gauge.Flush();
        }

        public void Dispose()
        {
            _gauge.Dispose();
            // Kill on a process that has already exited throws, hence the check.
            if (!_socat.HasExited)
            {
                _socat.Kill();
                // Waiting means socat has ended before Dispose returns.
                _socat.WaitForExit();
            }
        }
    }

    public static class Poll
    {
        /// <summary>
        /// Checks first, so a condition already true returns at once. A TimeoutException carrying
        /// what is thrown only after seconds have passed. Checks are 50 ms apart, so the default 10
        /// s allows about 200 checks.
        /// </summary>
        public static void Until(Func<bool> condition, string what, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException(what);
                }
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>An output that records the values handed to it.</summary>
    public class RecordingOutput : OutputBase
    {
        private readonly List<string> _values = new List<string>();

        public RecordingOutput() : base("RecordingOutput_0001")
        {
            Name = "Recording";
            IsActive = true;
        }

        /// <summary>Each value as "serial number=value".</summary>
        public string[] Values
        {
            // Returns a copy taken under the lock, so callers can enumerate it while
            // NewMeasureData adds values from another thread.
            get { lock (_values) { return _values.ToArray(); } }
        }

        protected override void NewMeasureData(EventMeasureData e)
        {
            lock (_values) { _values.Add(e.Sender.SerialNumber + "=" + e.MeasureData); }
        }

        protected override bool SetConfigParameter(string parameter, string[] value) { return false; }

        protected override void ClientConnected(bool connected) { }

        public override void ShutDownOutput() { }

        public override void InitializeOutput() { }

        protected override void SavePluginSettings() { }
    }

    /// <summary>
    /// The service hosted in the test process with ManualInput and MuxInput joined behind the
    /// licence, each reading its own pty, then two recording inputs and the VirtualKeyboard output;
    /// a config and a measurement client are subscribed.
    /// </summary>
    public sealed class SerialInputsFixture : IDisposable
    {
        public const string Manual = "ManualInput_0001";
        public const string ManualDevice = "ManualInput_0001_1";
        public const string Mux = "MuxInput_0001";

        public const string ManualSettings =
@"<receivers>
  <receiver ID=""ManualInput_0001"" Name=""ManualInput"" ManualFormat=""Manual10"" ComPort=""/tmp/ttyMdmManual"" BaudRate=""9600"" isActive=""true"">
    <Devices>
      <Manual-Input-Device Serialnumber=""ManualInput_0001_1"" Name=""1"" isActive=""true"" DeviceType=""ManualInput"" ReactOutputID="""" />
    </Devices>
  </receiver>
</receivers>";

        public const string MuxSettings =
@"<receivers>
  <receiver ID=""MuxInput_0001"" Name=""MuxInput"" MuxFormat=""MUX10"" ComPort=""/tmp/ttyMdmMux"" BaudRate=""9600"" isActive=""true"">
    <Devices>
      <MUX-Input-Device Serialnumber=""MuxInput_0001_1"" Name=""1"" isActive=""true"" DeviceType=""MUX"" ReactOutputID="""" />
      <MUX-Input-Device Serialnumber=""MuxInput_0001_2"" Name=""2"" isActive=""true"" DeviceType=""MUX"" ReactOutputID="""" />
      <MUX-Input-Device Serialnumber=""MuxInput_0001_3"" Name=""3"" isActive=""true"" DeviceType=""MUX"" ReactOutputID="""" />
    </Devices>
  </receiver>
</receivers>";

        public const string KeyboardSettings =
@"<DataItem>
  <valueFormat><value>&lt;M&gt;</value></valueFormat>
  <serialFormat><value>&lt;S&gt;</value></serialFormat>
  <formatString><value>&lt;M&gt;↲</value></formatString>
  <trimValue><value>True</value></trimValue>
  <decimalOption><value>Dot</value></decimalOption>
  <showPlus><value>False</value></showPlus>
  <keyboardDelay><value>10</value></keyboardDelay>
  <isActive><value>True</value></isActive>
  <AutoResponse><value>Send</value></AutoResponse>
</DataItem>";

        public SerialInputsFixture()
        {
            // Host is created before the try, so Dispose can call Host.Dispose without a null
            // check.
            Host = new MdmHostedService();
            try
            {
                // The pty links must exist before the receivers try to open the ComPort paths
                // named in the settings below.
                ManualLine = new SerialLine("/tmp/ttyMdmManual");
                MuxLine = new SerialLine("/tmp/ttyMdmMux");
                ManualSettingsFile = MdmPaths.WritePluginSettings("ManualInputConfig.xml", ManualSettings);
                MdmPaths.WritePluginSettings("MuxInputConfig.xml", MuxSettings);
                Host.JoinInputPlugin(new ManualInputPlugin());
                Host.JoinInputPlugin(new MuxInputPlugin());
                Recording = new RecordingInputPlugin();
                Host.JoinInputPlugin(Recording);
                // Joined after the inputs, so no device is related to it as the preset output.
                MdmPaths.WritePluginSettings("KeyboardPluginConfig.xml", KeyboardSettings);
                Host.JoinOutputPlugin(new VirtualKeyboardPlugin("id"));
                Config = MdmClients.Config();
                Config.Service.SubscribeConfigCallback();
                Measurement = MdmClients.Measurement();
                Measurement.Service.SubscribeMeasurementCallback("tests");
                // The receivers open their ports on their 2-s reconnect timer; a first start in a cold
                // process can take longer.
                Poll.Until(() => Config.Service.GetDeviceConfigParameter(Manual, ManualDevice, "Connected")[0] == "True"
                    && Config.Service.GetDeviceConfigParameter(Mux, Mux + "_1", "Connected")[0] == "True", "ports open", 40);
            }
            catch
            {
                // A throwing constructor leaves no object to dispose, so this cleanup is the only
                // one. It has to cope with any member still null.
                Dispose();
                throw;
            }
        }

        public SerialLine ManualLine { get; private set; }

        public SerialLine MuxLine { get; private set; }

        public string ManualSettingsFile { get; private set; }

        public RecordingInputPlugin Recording { get; private set; }

        public MdmHostedService Host { get; private set; }

        public MdmClient<MdmWcfConfigInterface> Config { get; private set; }

        public MdmClient<MdmWcfMeasurementInterface> Measurement { get; private set; }

        public void Dispose()
        {
            try
            {
                // Mono's Close of a duplex client that got callbacks hangs in its receive loop; Abort ends it.
                if (Measurement != null)
                {
                    ((ICommunicationObject)Measurement.Service).Abort();
                }
                if (Config != null)
                {
                    ((ICommunicationObject)Config.Service).Abort();
                }
                // Closes the ports: the plug-ins keep them open while active.
                foreach (IInputBase input in Database.Instance.InputList.Values.ToList())
                {
                    input.SetInputConfigParameter("isActive", "False");
                }
                Host.Dispose();
            }
            finally
            {
                // Runs even if the service's teardown throws, so no socat process outlives the
                // fixture. The null checks cover a constructor that failed early.
                ManualLine?.Dispose();
                MuxLine?.Dispose();
            }
        }
    }
}
