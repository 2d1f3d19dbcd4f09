using System;
using System.IO;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    /// <summary>
    /// The service as a user starts it (mono-service), talked to as the tool and measurement
    /// clients do.
    /// </summary>
    public class ServiceTests : IClassFixture<MdmServiceProcess>
    {
        private readonly MdmServiceProcess _service;

        public ServiceTests(MdmServiceProcess service)
        {
            _service = service;
        }

        [Fact]
        public void ConfigClientReadsAndKeepsMainParameters()
        {
            using (var config = MdmClients.Config())
            {
                Assert.True(config.Service.SubscribeConfigCallback());
                // The licence refuses every plug-in, so the service runs without inputs and outputs.
                Assert.Empty(config.Service.GetMainConfigParameter("Inputs"));
                Assert.Empty(config.Service.GetMainConfigParameter("Outputs"));
                string key = config.Service.GetMainConfigParameter("RegistrationKey")[0];
                Assert.False(string.IsNullOrEmpty(key));
                Assert.Equal(key, config.Service.GetMainConfigParameter("RegistrationKey")[0]);
                Assert.False(config.Service.SubscribeConfigCallback());
                config.Service.SetMainConfigParameter("AutoDisableDevicesTimeout", new[] { "17" });
                Assert.Equal(new[] { "17" }, config.Service.GetMainConfigParameter("AutoDisableDevicesTimeout"));
            }
            _service.Stop();
            _service.Start();
            using (var config = MdmClients.Config())
            {
                Assert.Equal(new[] { "17" }, config.Service.GetMainConfigParameter("AutoDisableDevicesTimeout"));
            }
        }

        [Fact]
        public void UnknownMainParameterComesBackAsTypedFault()
        {
            foreach (string reply in new[]
            {
                MdmClients.RawConfigCall("GetMainConfigParameter", "<parameter>NoSuchParameter</parameter>"),
                MdmClients.RawConfigCall("SetMainConfigParameter", "<parameter>NoSuchParameter</parameter><value xmlns:a=\"http://schemas.microsoft.com/2003/10/Serialization/Arrays\"><a:string>1</a:string></value>")
            })
            {
                Assert.Contains("Fault>", reply);
                Assert.Matches("<InvalidConfigParameterDetail[^>]*>\\s*<Id>Main</Id>", reply);
                Assert.Contains("<Parameter>NoSuchParameter</Parameter>", reply);
            }
        }

        [Fact]
        public void MeasurementClientIsReportedToConfigClients()
        {
            using (var config = MdmClients.Config())
            using (var measurement = MdmClients.Measurement())
            {
                Assert.True(config.Service.SubscribeConfigCallback());
                Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                Assert.Equal(new[] { "True", "CAQ" }, config.Service.GetMainConfigParameter("WcfMeasureClientConnected"));
                config.Callbacks.WaitFor("OnBaseUpdate", "Main", "WcfMeasureClientConnected", "True;CAQ");
                measurement.Service.UnsubscribeMeasurementCallback();
                config.Callbacks.WaitFor("OnBaseUpdate", "Main", "WcfMeasureClientConnected", "False;");
                Assert.Equal(new[] { "False", "" }, config.Service.GetMainConfigParameter("WcfMeasureClientConnected"));
            }
        }

        [Fact]
        public void ReloadConfigsUnpacksArchiveAndTellsClients()
        {
            string zipPath = Path.Combine(Path.GetTempPath(), "mdm-reload-test.zip");
            string pluginFile = Path.Combine(MdmPaths.PluginFolder, "ReloadTest.xml");
            string outside = Path.Combine(MdmPaths.BaseFolder, "ReloadOutside.xml");
            File.Delete(outside);
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("MainSettings.xml", "<MainSettings><Parameter Name=\"AutoDisableDevicesTimeout\"><Value>42</Value></Parameter></MainSettings>", Encoding.UTF8);
                zip.AddEntry("ReloadTest.xml", "<test />", Encoding.UTF8);
                zip.AddEntry("../ReloadOutside.xml", "<outside />", Encoding.UTF8);
                zip.Save(zipPath);
            }
            try
            {
                using (var config = MdmClients.Config())
                {
                    Assert.True(config.Service.SubscribeConfigCallback());
                    config.Service.SetMainConfigParameter("ReloadConfigs", new[] { zipPath });
                    config.Callbacks.WaitFor("OnBaseUpdate", "Main", "all");
                    Assert.Contains("<Value>42</Value>", File.ReadAllText(Path.Combine(MdmPaths.BaseFolder, "MainSettings.xml")));
                    Assert.Equal(new[] { "42" }, config.Service.GetMainConfigParameter("AutoDisableDevicesTimeout"));
                    Assert.Equal("<test />", File.ReadAllText(pluginFile));
                    Assert.False(File.Exists(outside));
                }
            }
            finally
            {
                File.Delete(pluginFile);
                File.Delete(zipPath);
            }
        }
    }
}
