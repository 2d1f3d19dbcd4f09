using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Service;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// One fixture serves every class in "SerialInputs". xUnit runs the classes of a collection one
    /// at a time, which these tests need because they share the ptys and the service.
    /// </summary>
    [CollectionDefinition("SerialInputs")]
    public class SerialInputsCollection : ICollectionFixture<SerialInputsFixture>
    {
    }

    /// <summary>A settings import as the tool makes it: an archive handed to "ReloadConfigs".</summary>
    public static class SettingsImport
    {
        /// <summary>Imports the files given as name, then content.</summary>
        public static void Reload(MdmWcfConfigInterface config, params string[] files)
        {
            // A fixed file name is enough while the tests of the collection run one at a time.
            string zipPath = Path.Combine(Path.GetTempPath(), "mdm-serial-import.zip");
            using (ZipFile zip = new ZipFile())
            {
                // Entries come as name/content pairs; an odd count throws IndexOutOfRangeException
                // at the last name.
                for (int i = 0; i < files.Length; i += 2)
                {
                    zip.AddEntry(files[i], files[i + 1], Encoding.UTF8);
                }
                zip.Save(zipPath);
            }
            try
            {
                config.SetMainConfigParameter("ReloadConfigs", new[] { zipPath });
            }
            finally
            {
                // Deleted once the call returns, whether or not it failed, so the service must
                // have read the archive by then.
                File.Delete(zipPath);
            }
        }
    }

    /// <summary>
    /// ManualInput on a pty, through the service as its clients see it.
    /// </summary>
    [Collection("SerialInputs")]
    public class ManualInputTests
    {
        private const string Manual = SerialInputsFixture.Manual;
        private const string Device = SerialInputsFixture.ManualDevice;
        private readonly SerialInputsFixture _f;

        public ManualInputTests(SerialInputsFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void Manual10ValueReachesMeasurementAndConfigClients()
        {
            // Type 2 (maximum) is not a value to pass on; it goes first, so it would have arrived before the values.
            _f.ManualLine.Write("21A+99.9\r\n");
            // Type 1 is the current value, as the format gives it.
            _f.ManualLine.Write("11A+11.345\r\n");
            _f.ManualLine.Write("01A+12.345\r\n");
            _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Manual, Device, "+11.345");
            _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Manual, Device, "+12.345");
            _f.Config.Callbacks.WaitFor("OnNewMeasure", Manual, Device, "+12.345");
            // Checked only after the later values are in, since lines are handled in the order
            // they came.
            Assert.DoesNotContain(_f.Measurement.Callbacks.Calls.Concat(_f.Config.Callbacks.Calls), c => c.Contains("+99.9"));
        }

        [Fact]
        public void GermanSeparatorsAreTurnedForMeasurementClientsOnly()
        {
            _f.ManualLine.Write("01A1.002,5\r\n");
            // Measurement clients get a dot for the decimal mark and a comma for the group mark;
            // config clients get the device's text unchanged.
            _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Manual, Device, "1,002.5");
            _f.Config.Callbacks.WaitFor("OnNewMeasure", Manual, Device, "1.002,5");
        }

        [Fact]
        public void Manual50FormatIsReportedAndParsed()
        {
            try
            {
                _f.Config.Service.SetInputConfigParameter(Manual, "ManualFormat", new[] { "Manual50" });
                // The change is reported to config clients before it is read back.
                _f.Config.Callbacks.WaitFor("OnBaseUpdate", Manual, "ManualFormat", "Manual50");
                Assert.Equal(new[] { "Manual50" }, _f.Config.Service.GetInputConfigParameter(Manual, "ManualFormat"));
                _f.ManualLine.Write("1 MW +23.456 mm\r\n");
                _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Manual, Device, "+23.456");
            }
            finally
            {
                // Other tests of the collection expect Manual10.
                _f.Config.Service.SetInputConfigParameter(Manual, "ManualFormat", new[] { "Manual10" });
            }
        }

        [Fact]
        public void ConfigServiceReadsInputParameters()
        {
            Assert.Equal(new[] { "ManualInput" }, _f.Config.Service.GetInputConfigParameter(Manual, "Name"));
            Assert.Equal(new[] { "True" }, _f.Config.Service.GetInputConfigParameter(Manual, "isActive"));
            Assert.Equal(new[] { "Manual10" }, _f.Config.Service.GetInputConfigParameter(Manual, "ManualFormat"));
            Assert.Equal(new[] { _f.ManualLine.PortName }, _f.Config.Service.GetInputConfigParameter(Manual, "ComPort"));
            Assert.Equal(new[] { "9600" }, _f.Config.Service.GetInputConfigParameter(Manual, "BaudRate"));
        }

        [Fact]
        public void UnknownIdSerialNumberOrParameterComeBackAsTypedFaults()
        {
            // Mono's WCF client reads no fault, so the replies are read as they come.
            Assert.Matches("<InvalidIdDetail[^>]*>\\s*<Id>NoInput_0001</Id>",
                MdmClients.RawConfigCall("GetInputConfigParameter", "<inputId>NoInput_0001</inputId><parameter>Name</parameter>"));
            Assert.Matches("<InvalidSerialNumberDetail[^>]*>\\s*<Id>ManualInput_0001</Id>\\s*<Serialnumber>NoDevice</Serialnumber>",
                MdmClients.RawConfigCall("GetDeviceConfigParameter", "<inputId>ManualInput_0001</inputId><serialNumber>NoDevice</serialNumber><parameter>Name</parameter>"));
            Assert.Matches("<InvalidConfigParameterDetail[^>]*>\\s*<Id>ManualInput_0001</Id>\\s*<Parameter>NoParameter</Parameter>",
                MdmClients.RawConfigCall("GetInputConfigParameter", "<inputId>ManualInput_0001</inputId><parameter>NoParameter</parameter>"));
        }

        [Fact]
        public void RenamedDeviceIsReportedAndSaved()
        {
            _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "Name", new[] { "Caliper" });
            _f.Config.Callbacks.WaitFor("OnDeviceUpdate", Manual, Device, "Name", "Caliper");
            // The settings file is written as soon as the name changes.
            Assert.Contains("Name=\"Caliper\"", File.ReadAllText(_f.ManualSettingsFile));
        }

        [Fact]
        public void ManualInputOfMeasurementClientComesBackAsValue()
        {
            _f.Measurement.Service.SendManualInput(new[] { Manual }, "8,125");
            // The client's comma comes back as a dot: "8,125" becomes "8.125".
            _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Manual, Device, "8.125");
        }

        [Fact]
        public void ProtocolParametersAreReadAndKept()
        {
            // The configuration tool reads these of each measurement device while it loads.
            Assert.Equal(new[] { "None" }, _f.Config.Service.GetDeviceConfigParameter(Manual, Device, "ParserProtocol"));
            Assert.Empty(_f.Config.Service.GetDeviceConfigParameter(Manual, Device, "ActiveProtocolValues"));
            Assert.Empty(_f.Config.Service.GetDeviceConfigParameter(Manual, Device, "AvailableParserProtocols"));
            Assert.Empty(_f.Config.Service.GetDeviceConfigParameter(Manual, Device, "AvailableProtocolValues For None"));
            try
            {
                _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "ParserProtocol", new[] { "P1" });
                _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "ActiveProtocolValues", new[] { "A", "B" });
                // Saved with the device: an import of the saved settings brings them back.
                SettingsImport.Reload(_f.Config.Service, "ManualInputConfig.xml", File.ReadAllText(_f.ManualSettingsFile));
                Assert.Equal(new[] { "P1" }, _f.Config.Service.GetDeviceConfigParameter(Manual, Device, "ParserProtocol"));
                Assert.Equal(new[] { "A", "B" }, _f.Config.Service.GetDeviceConfigParameter(Manual, Device, "ActiveProtocolValues"));
            }
            finally
            {
                _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "ParserProtocol", new[] { "None" });
                // An empty array clears the values.
                _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "ActiveProtocolValues", new string[0]);
            }
        }

        [Fact]
        public void RelatedOutputGetsEachValue()
        {
            RecordingOutput output = new RecordingOutput();
            _f.Host.JoinOutputPlugin(output);
            try
            {
                _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "toggleRelation", new[] { output.Id });
                // Both lines go in one write. Once the second value is in, the first has been
                // handled too.
                _f.ManualLine.Write("01A+41.0\r\n01A+42.0\r\n");
                Poll.Until(() => output.Values.Contains(Device + "=+42.0"), "values at the output");
                Assert.Contains(Device + "=+41.0", output.Values);
            }
            finally
            {
                _f.Config.Service.SetDeviceConfigParameter(Manual, Device, "toggleRelation", new[] { output.Id });
                // If joining made this output the preset, the preset is cleared, so no later
                // device is related to an output that is gone.
                Database.Instance.OutputList.Remove(output.Id);
                if (Database.Instance.ParameterList["PresetOutput"][0] == output.Id)
                {
                    Database.Instance.ParameterList["PresetOutput"] = new[] { "" };
                }
            }
        }

        [Fact]
        public void ValuesAfterAnImportArriveOnce()
        {
            // The import puts both inputs' receivers in place again; each value is then awaited on
            // both lines.
            SettingsImport.Reload(_f.Config.Service, "ManualInputConfig.xml", SerialInputsFixture.ManualSettings, "MuxInputConfig.xml", SerialInputsFixture.MuxSettings);
            // A receiver left reading beside the new one takes values away from it.
            string[] values = { "+71.1", "+71.2", "+71.3", "+71.4" };
            foreach (string value in values)
            {
                _f.ManualLine.Write("01A" + value + "\r\n");
                _f.MuxLine.Write("02X" + value + "\r\n");
                _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Manual, Device, value);
                _f.Measurement.Callbacks.WaitFor("OnNewMeasure", SerialInputsFixture.Mux, SerialInputsFixture.Mux + "_2", value);
            }
            // Each value exactly once per input: 4 values on 2 inputs give 8 callbacks.
            Assert.Equal(2 * values.Length, _f.Measurement.Callbacks.Calls.Count(c => c[0] == "OnNewMeasure" && values.Contains(c[3])));
        }
    }

    /// <summary>
    /// MuxInput with three channels on a pty.
    /// </summary>
    [Collection("SerialInputs")]
    public class MuxInputTests
    {
        private const string Mux = SerialInputsFixture.Mux;
        private readonly SerialInputsFixture _f;

        public MuxInputTests(SerialInputsFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void TelegramsReachTheDeviceOfTheirChannel()
        {
            // The leading "03" picks channel 3, whose device is Mux + "_3".
            _f.MuxLine.Write("03X-0.5\r\n");
            _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Mux, Mux + "_3", "-0.5");
            try
            {
                _f.Config.Service.SetInputConfigParameter(Mux, "MuxFormat", new[] { "MUX50" });
                _f.MuxLine.Write("3 MW +7.25 mm\r\n");
                _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Mux, Mux + "_3", "+7.25");
            }
            finally
            {
                _f.Config.Service.SetInputConfigParameter(Mux, "MuxFormat", new[] { "MUX10" });
            }
        }

        [Fact]
        public void InactiveDevicePassesNothingOn()
        {
            _f.Config.Service.SetDeviceConfigParameter(Mux, Mux + "_1", "isActive", new[] { "False" });
            try
            {
                // The lines are handled in the order they came, so channel 1's is done once channel 2's value is in.
                _f.MuxLine.Write("01X+5.5\r\n02X+6.5\r\n");
                _f.Measurement.Callbacks.WaitFor("OnNewMeasure", Mux, Mux + "_2", "+6.5");
                Assert.DoesNotContain(_f.Measurement.Callbacks.Calls, c => c.Contains("+5.5"));
            }
            finally
            {
                _f.Config.Service.SetDeviceConfigParameter(Mux, Mux + "_1", "isActive", new[] { "True" });
            }
        }

        [Fact]
        public void NumberOfChannelsAddsAndRemovesDevices()
        {
            try
            {
                _f.Config.Service.SetInputConfigParameter(Mux, "NumberOfChannels", new[] { "5" });
                // Channel numbers are sorted as strings, which keeps the order right only up to
                // nine channels.
                Assert.Equal(new[] { "1", "2", "3", "4", "5" }, StoredChannels());
                _f.Config.Service.SetInputConfigParameter(Mux, "NumberOfChannels", new[] { "2" });
                Assert.Equal(new[] { "1", "2" }, StoredChannels());
            }
            finally
            {
                _f.Config.Service.SetInputConfigParameter(Mux, "NumberOfChannels", new[] { "3" });
            }
        }

        [Fact]
        public void ChannelAddedWhileAutoDisableIsOnSwitchesOffWhenSilent()
        {
            // Kept so the finally block can put the old timeout back.
            string[] timeout = Database.Instance.ParameterList["AutoDisableDevicesTimeout"];
            // As if read from MainSettings.xml at start: set in the hosted service's settings, so no
            // present device's timer is started.
            Database.Instance.ParameterList["AutoDisableDevices"] = new[] { "True" };
            Database.Instance.ParameterList["AutoDisableDevicesTimeout"] = new[] { "1" };
            try
            {
                // Channel 4 is added while auto-disable is on, so it is the only device whose
                // timer runs.
                _f.Config.Service.SetInputConfigParameter(Mux, "NumberOfChannels", new[] { "4" });
                // The timeout is given in whole minutes: one is the shortest.
                _f.Config.Callbacks.WaitFor(TimeSpan.FromSeconds(80), "OnDeviceUpdate", Mux, Mux + "_4", "isActive", "False");
            }
            finally
            {
                // Through the config service, which stops the timers again.
                _f.Config.Service.SetMainConfigParameter("AutoDisableDevicesTimeout", timeout);
                _f.Config.Service.SetMainConfigParameter("AutoDisableDevices", new[] { "False" });
                _f.Config.Service.SetInputConfigParameter(Mux, "NumberOfChannels", new[] { "3" });
            }
        }

        [Fact]
        public void ImportKeepsStoredRelationsAndThePresetOutput()
        {
            RecordingOutput output = new RecordingOutput();
            string[] preset = Database.Instance.ParameterList["PresetOutput"];
            _f.Host.JoinOutputPlugin(output);
            // The preset output, as the service's start makes its output: new devices start related to it.
            Database.Instance.ParameterList["PresetOutput"] = new[] { output.Id };
            try
            {
                XDocument mux = XDocument.Parse(SerialInputsFixture.MuxSettings);
                // The first device element is channel 1, the only one given a stored relation.
                mux.Descendants("MUX-Input-Device").First().Add(new XElement("outputID", output.Id));
                // Channel 1 related to the preset output, the others and the ManualInput device to nothing;
                // main settings that name no preset output.
                SettingsImport.Reload(_f.Config.Service, "MuxInputConfig.xml", mux.ToString(), "ManualInputConfig.xml", SerialInputsFixture.ManualSettings,
                    "MainSettings.xml", "<MainSettings />");
                Assert.Equal(new[] { output.Id }, _f.Config.Service.GetDeviceConfigParameter(Mux, Mux + "_1", "Relations"));
                Assert.Empty(_f.Config.Service.GetDeviceConfigParameter(Mux, Mux + "_2", "Relations"));
                Assert.Empty(_f.Config.Service.GetDeviceConfigParameter(SerialInputsFixture.Manual, SerialInputsFixture.ManualDevice, "Relations"));
                // The new channel 4 is related to the preset output, so the preset survived an
                // import whose main settings name none.
                _f.Config.Service.SetInputConfigParameter(Mux, "NumberOfChannels", new[] { "4" });
                Assert.Equal(new[] { output.Id }, _f.Config.Service.GetDeviceConfigParameter(Mux, Mux + "_4", "Relations"));
            }
            finally
            {
                _f.Config.Service.SetInputConfigParameter(Mux, "NumberOfChannels", new[] { "3" });
                Database.Instance.OutputList.Remove(output.Id);
                // Set directly, as it was taken, and not through the config service.
                Database.Instance.ParameterList["PresetOutput"] = preset;
            }
        }

        private string[] StoredChannels()
        {
            // Drops the Mux + "_" prefix, leaving the channel number, e.g. "_3" gives "3".
            return _f.Config.Service.GetDeviceList(Mux, "stored").Select(d => d.SerialNumber.Substring(Mux.Length + 1)).OrderBy(s => s).ToArray();
        }
    }
}
