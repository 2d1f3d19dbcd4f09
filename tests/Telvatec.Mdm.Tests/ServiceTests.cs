using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Service;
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

        /// <summary>
        /// The service process is shared by every test in this class. Tests that stop it start it
        /// again before they end.
        /// </summary>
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
                // A second read must give the same key.
                Assert.Equal(key, config.Service.GetMainConfigParameter("RegistrationKey")[0]);
                // A client that is already subscribed is refused a second subscription.
                Assert.False(config.Service.SubscribeConfigCallback());
                config.Service.SetMainConfigParameter("AutoDisableDevicesTimeout", new[] { "17" });
                Assert.Equal(new[] { "17" }, config.Service.GetMainConfigParameter("AutoDisableDevicesTimeout"));
            }
            // The restart shows the value was persisted, not just held in memory. It needs a new
            // client, because the old channel went to the stopped process.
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
            // Raw SOAP calls let the fault's XML be checked as sent, not as a client exception.
            foreach (string reply in new[]
            {
                MdmClients.RawConfigCall("GetMainConfigParameter", "<parameter>NoSuchParameter</parameter>"),
                MdmClients.RawConfigCall("SetMainConfigParameter", "<parameter>NoSuchParameter</parameter><value xmlns:a=\"http://schemas.microsoft.com/2003/10/Serialization/Arrays\"><a:string>1</a:string></value>")
            })
            {
                Assert.Contains("Fault>", reply);
                // The pattern allows attributes on the detail element and whitespace before Id.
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
                // The callback joins the values with ';'. Once the client is gone, its name is
                // empty, giving "False;".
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
            // A leftover file from an earlier run would make the final assert fail for the wrong
            // reason.
            File.Delete(outside);
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("MainSettings.xml", "<MainSettings><Parameter Name=\"AutoDisableDevicesTimeout\"><Value>42</Value></Parameter></MainSettings>", Encoding.UTF8);
                zip.AddEntry("ReloadTest.xml", "<test />", Encoding.UTF8);
                // This entry's path leads out of the plug-in folder, and the test expects it not
                // to be written there.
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

        [Fact]
        public void StopOrSuspendRightAfterStartEndsItAndResumeStartsAgain()
        {
            // Suspend and resume reach only a service in this process (mono-service sends no power events).
            _service.Stop();
            MdmMainService main = new MdmMainService();
            try
            {
                // OnStart and OnPowerEvent are not public, so they are reached through reflection.
                Call(main, "OnStart", new string[0]);
                Call(main, "OnPowerEvent", PowerBroadcastStatus.Suspend);
                // The start's task (about a second here) opens no host after the suspend.
                Thread.Sleep(3000);
                Assert.False(MdmPaths.PortAnswers(MdmPaths.ConfigPort));
                Call(main, "OnPowerEvent", PowerBroadcastStatus.ResumeSuspend);
                MdmPaths.WaitForPorts(true);
                // Only the resume's event handler is left to tell config clients of a change.
                using (var config = MdmClients.Config())
                {
                    Assert.True(config.Service.SubscribeConfigCallback());
                    using (var measurement = MdmClients.Measurement())
                    {
                        Assert.True(measurement.Service.SubscribeMeasurementCallback("CAQ"));
                        config.Callbacks.WaitFor("OnBaseUpdate", "Main", "WcfMeasureClientConnected", "True;CAQ");
                        measurement.Service.UnsubscribeMeasurementCallback();
                    }
                    config.Callbacks.WaitFor("OnBaseUpdate", "Main", "WcfMeasureClientConnected", "False;");
                    // The pause gives a duplicate update time to arrive before the count.
                    Thread.Sleep(1000);
                    Assert.Single(config.Callbacks.Calls, c => c[0] == "OnBaseUpdate" && c[3] == "False;");
                }
                Call(main, "OnStop");
                MdmPaths.WaitForPorts(false);
                // A plug-in whose unload fails is logged; nothing leaves the stop's thread unhandled,
                // which ends a service process (the test host only reports it).
                Exception unhandled = null;
                UnhandledExceptionEventHandler report = (sender, e) => unhandled = (Exception)e.ExceptionObject;
                AppDomain.CurrentDomain.UnhandledException += report;
                FailingUnloadPlugin failing = new FailingUnloadPlugin();
                using (MdmHostedService host = new MdmHostedService())
                {
                    host.JoinInputPlugin(failing);
                }
                // The handler is removed before the assert, so it does not outlive the test.
                AppDomain.CurrentDomain.UnhandledException -= report;
                // The plug-in is taken out of the shared database, so later hosts do not unload it
                // again.
                Database.Instance.InputPlugins.Remove(failing);
                Assert.Null(unhandled);
            }
            finally
            {
                // A failure part way through can leave this process's hosts holding the ports,
                // which would stop the shared service from starting again.
                main.configServiceHost?.Abort();
                main.measurementServiceHost?.Abort();
                _service.Start();
            }
        }

        private static void Call(MdmMainService service, string method, object argument = null)
        {
            // A null argument means no arguments, so a method can't be passed null through this
            // helper.
            typeof(MdmMainService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, argument == null ? new object[0] : new[] { argument });
        }

        private class FailingUnloadPlugin : IInputPlugin
        {
            public IDictionary<string, IInputBase> Inputs { get; } = new Dictionary<string, IInputBase>();

            public string PluginName { get { return "FailingUnload"; } }

            /// <summary>
            /// Subscriptions are dropped, because this plug-in never changes its inputs.
            /// </summary>
            public event EventHandler UpdatedInputs { add { } remove { } }

            public void LoadPlugin() { }

            public void UnloadPlugin() { throw new IOException("The port is gone"); }

            public void SavePluginSettings() { }

            public void LoadPluginSettings() { }
        }
    }
}
