using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Service;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>An input plug-in with two inputs that record what reaches them; both hold a device "RecordingDevice".</summary>
    public class RecordingInputPlugin : IInputPlugin
    {
        public RecordingInputPlugin()
        {
            Inputs = new Dictionary<string, IInputBase>();
        }

        public IDictionary<string, IInputBase> Inputs { get; private set; }

        public string PluginName { get { return "Recording"; } }

        /// <summary>
        /// Builds "RecordingInput_000" + number, so only 1 to 9 give ids of the form LoadPlugin
        /// uses, and only 1 and 2 exist.
        /// </summary>
        public RecordingInput this[int number] { get { return (RecordingInput)Inputs["RecordingInput_000" + number]; } }

        public event EventHandler UpdatedInputs;

        public void LoadPlugin()
        {
            // Both inputs hold a device of the same serial number, so a call made by that serial
            // number reaches each of them.
            foreach (string id in new[] { "RecordingInput_0001", "RecordingInput_0002" })
            {
                Inputs[id] = new RecordingInput(this, id);
            }
            // Raised once both inputs are in the dictionary, so a handler sees the two together.
            UpdatedInputs?.Invoke(this, EventArgs.Empty);
        }

        public void UnloadPlugin() { }

        public void SavePluginSettings() { }

        public void LoadPluginSettings() { }
    }

    public class RecordingInput : InputBase
    {
        /// <summary>
        /// Service threads record while the test thread reads, so every access takes the lock and
        /// Calls hands out a copy.
        /// </summary>
        private readonly List<string> _calls = new List<string>();

        public RecordingInput(IInputPlugin plugin, string id) : base(plugin, id)
        {
            Name = id;
            // Set active, since an inactive device passes no values on.
            Device = new RecordingDevice(this, "RecordingDevice") { IsActive = true };
            AddDeviceToStored(Device);
        }

        public RecordingDevice Device { get; private set; }

        public string[] Calls
        {
            get { lock (_calls) { return _calls.ToArray(); } }
        }

        public void Record(string call)
        {
            lock (_calls) { _calls.Add(call); }
        }

        public void Clear()
        {
            lock (_calls) { _calls.Clear(); }
        }

        /// <summary>
        /// The mode is written by its name, so the tests expect texts such as "RequestMeasurements
        /// redGreen".
        /// </summary>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus) { Record("RequestMeasurements " + ledStatus); }

        public override void InitializeInput() { }

        public override void ShutDownInput() { }

        public override void SendManualInput(string inputValue) { }

        protected override bool SetConfigParameter(string parameter, string[] value) { return false; }

        protected override void AddedDevice(string seriennummer) { }

        protected override void RemovedDevice(DeviceBase device) { }
    }

    public class RecordingDevice : MeasurementDevice
    {
        private readonly RecordingInput _input;

        public RecordingDevice(RecordingInput input, string serialNumber) : base(input, serialNumber)
        {
            _input = input;
        }

        public void Send(string value) { NewData(value); }

        /// <summary>
        /// The answer text is recorded as given, e.g. "Response green" for LedStatusEnum.GREEN.
        /// </summary>
        protected override void OnResponseData(EventResponseData e) { _input.Record("Response " + e.Answer); }

        protected override void RequestMeasurement() { _input.Record("Request"); }

        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate) { return false; }
    }

    /// <summary>
    /// VirtualKeyboard joined to the service; values of a related ManualInput device on the pty.
    /// </summary>
    [Collection("SerialInputs")]
    public class VirtualKeyboardTests
    {
        private const string Keyboard = "VirtualKeyboard_0001";
        private const string Manual = SerialInputsFixture.Manual;
        private const string Device = SerialInputsFixture.ManualDevice;
        private readonly SerialInputsFixture _f;

        public VirtualKeyboardTests(SerialInputsFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void ValueIsTypedOutWithTheDefaultTemplate()
        {
            Related(() =>
            {
                _f.ManualLine.Write("01A+0012.340\r\n");
                // Defaults are the template "<M>↲" with showPlus off and trimValue on, so
                // "+0012.340" is typed as "12.340↲".
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", "12.340↲");
            });
        }

        [Fact]
        public void PauseMarkSplitsTheText()
        {
            string name = _f.Config.Service.GetDeviceConfigParameter(Manual, Device, "Name")[0];
            Related(() =>
            {
                // The pause mark splits the text into two writeOut updates: "<S>:<M>" before it
                // gives the serial number and value, "<N>" after it the device's name.
                Set("formatString", "<S>:<M><P:100><N>");
                _f.ManualLine.Write("01A+0056.780\r\n");
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", Device + ":56.780");
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", name);
            }, () => Set("formatString", "<M>↲"));
        }

        [Fact]
        public void OutputSettingsChangeTheText()
        {
            Related(() =>
            {
                Set("showPlus", "True");
                _f.ManualLine.Write("01A+0021.500\r\n");
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", "+21.500↲");
                Set("showPlus", "False");
                Set("trimValue", "False");
                _f.ManualLine.Write("01A+0022.500\r\n");
                // trimValue off keeps the leading zeros, while showPlus off still drops the sign:
                // "+0022.500" gives "0022.500".
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", "0022.500↲");
                Set("trimValue", "True");
                Set("decimalOption", "Comma");
                _f.ManualLine.Write("01A1,234.5\r\n");
                // Comma swaps the two marks: "1,234.5" is typed as "1.234,5".
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", "1.234,5↲");
                // Without a decimal option the device's mark stays, and keeps its zero.
                Set("decimalOption", "Disabled");
                _f.ManualLine.Write("01A+0000,050\r\n");
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", "0,050↲");
            }, () =>
            {
                Set("showPlus", "False");
                Set("trimValue", "True");
                Set("decimalOption", "Dot");
            });
        }

        [Fact]
        public void UnparsableDecimalOptionIsRefusedAndKept()
        {
            Related(() =>
            {
                Set("decimalOption", "Comma");
                // Sent raw, because the WCF client under Mono reads no fault. "Sideways" is no
                // decimal option, so a typed fault comes back and the stored "Comma" still
                // applies.
                string reply = MdmClients.RawConfigCall("SetOutputConfigParameter", "<outputId>" + Keyboard + "</outputId><parameter>decimalOption</parameter>"
                    + "<value xmlns:a=\"http://schemas.microsoft.com/2003/10/Serialization/Arrays\"><a:string>Sideways</a:string></value>");
                Assert.Matches("<InvalidValueDetail[^>]*>\\s*<Id>" + Keyboard + "</Id>\\s*<Parameter>decimalOption</Parameter>", reply);
                Assert.Equal(new[] { "Comma" }, _f.Config.Service.GetOutputConfigParameter(Keyboard, "decimalOption"));
                _f.ManualLine.Write("01A+0034.560\r\n");
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Keyboard, "writeOut", "34,560↲");
            }, () => Set("decimalOption", "Dot"));
        }

        [Fact]
        public void DisabledModeKeepsTheDecimalPartOnACultureWithDotGroupMark()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE "." is the group mark, which is what the Disabled mode must not let cost
            // the decimal part.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            VirtualKeyboardPlugin keyboard = new VirtualKeyboardPlugin("id");
            // A new plug-in reads the stored settings (see SettingsSurviveAReload), so a change
            // made here reaches other tests unless the old option is put back.
            string[] kept = keyboard.GetOutputConfigParameter("decimalOption");
            try
            {
                keyboard.SetOutputConfigParameter("decimalOption", new[] { "Disabled" });
                // Only the plus sign goes; the trailing zeros and the dot stay.
                Assert.Equal(new[] { "0.000", "0.000", "0.05" }, new[] { "+0.000", "0.000", "0.05" }.Select(keyboard.FormatValue));
            }
            finally
            {
                keyboard.SetOutputConfigParameter("decimalOption", kept);
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SettingsSurviveAReload()
        {
            try
            {
                Set("formatString", "<N>=<M>");
                Set("showPlus", "True");
                // A fresh instance reads what the service's keyboard saved; AutoResponse, never
                // set here, keeps "Send".
                VirtualKeyboardPlugin reloaded = new VirtualKeyboardPlugin("id");
                Assert.Equal(new[] { "<N>=<M>" }, reloaded.GetOutputConfigParameter("formatString"));
                Assert.Equal(new[] { "True" }, reloaded.GetOutputConfigParameter("showPlus"));
                Assert.Equal(new[] { "Send" }, reloaded.GetOutputConfigParameter("AutoResponse"));
            }
            finally
            {
                // These are the defaults that other tests of the collection expect.
                Set("formatString", "<M>↲");
                Set("showPlus", "False");
            }
        }

        private void Set(string parameter, string value)
        {
            _f.Config.Service.SetOutputConfigParameter(Keyboard, parameter, new[] { value });
        }

        /// <summary>Runs the action with the ManualInput device related to the keyboard.</summary>
        private void Related(Action action, Action cleanUp = null)
        {
            // toggleRelation switches the relation, so the same call in the finally block removes
            // it again.
            _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "toggleRelation", new[] { Keyboard });
            try
            {
                action();
            }
            finally
            {
                // Runs while the device is still related, before the relation is undone.
                cleanUp?.Invoke();
                _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "toggleRelation", new[] { Keyboard });
            }
        }
    }

    /// <summary>
    /// Answers and requests of measurement clients and outputs, as they reach the inputs.
    /// </summary>
    [Collection("SerialInputs")]
    public class ResponseTests
    {
        private readonly SerialInputsFixture _f;
        private readonly RecordingInputPlugin _recording;

        public ResponseTests(SerialInputsFixture fixture)
        {
            _f = fixture;
            _recording = fixture.Recording;
            // The fixture and its plug-in live for the whole collection; xUnit makes a new
            // instance per test, so every test starts from empty records.
            _recording[1].Clear();
            _recording[2].Clear();
        }

        [Fact]
        public void MeasurementClientAnswersAndRequestsReachTheInputs()
        {
            // Both inputs hold "RecordingDevice", so each records the answer and then the request.
            _f.Measurement.Service.ResponseToMeasurement("RecordingDevice", LedStatusEnum.GREEN);
            _f.Measurement.Service.RequestMeasurement("RecordingDevice", LedStatusEnum.RED);
            foreach (RecordingInput input in new[] { _recording[1], _recording[2] })
            {
                Assert.Equal(new[] { "Response green", "Request" }, input.Calls);
            }
        }

        [Fact]
        public void RequestMeasurementsAskAllOrTheNamedInputs()
        {
            // "all" asks every input and a named id asks only that one: input 1 records one call,
            // input 2 records two.
            _f.Measurement.Service.RequestMeasurements(new[] { "all" }, LedStatusEnum.RED);
            _f.Measurement.Service.RequestMeasurements(new[] { "RecordingInput_0002" }, LedStatusEnum.REDGREEN);
            Assert.Equal(new[] { "RequestMeasurements red" }, _recording[1].Calls);
            Assert.Equal(new[] { "RequestMeasurements red", "RequestMeasurements redGreen" }, _recording[2].Calls);
        }

        [Fact]
        public void OutputAnswerReachesEveryInput()
        {
            const string keyboard = "VirtualKeyboard_0001";
            _f.Config.Service.SetDeviceConfigParameter("RecordingInput_0001", "RecordingDevice", "toggleRelation", new[] { keyboard });
            // The keyboard's answer to the value goes back as "green" and reaches both inputs,
            // since each holds a device of that serial number.
            _f.Config.Service.SetDeviceConfigParameter("RecordingInput_0001", "RecordingDevice", "ReactPlugin", new[] { keyboard });
            try
            {
                _recording[1].Device.Send("+3.5");
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", keyboard, "writeOut", "3.5↲");
                Assert.Equal(new[] { "Response green" }, _recording[1].Calls);
                Assert.Equal(new[] { "Response green" }, _recording[2].Calls);
            }
            finally
            {
                _f.Config.Service.SetDeviceConfigParameter("RecordingInput_0001", "RecordingDevice", "toggleRelation", new[] { keyboard });
                // An empty string clears ReactPlugin.
                _f.Config.Service.SetDeviceConfigParameter("RecordingInput_0001", "RecordingDevice", "ReactPlugin", new[] { "" });
            }
        }
    }
}
