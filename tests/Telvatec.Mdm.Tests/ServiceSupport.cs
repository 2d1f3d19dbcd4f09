using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Threading;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Service;

namespace Telvatec.Mdm.Tests
{
    /// <summary>Folders and ports of the service (CommonApplicationData is /usr/share under Mono).</summary>
    public static class MdmPaths
    {
        public const int ConfigPort = 18733;
        public const int MeasurementPort = 18734;

        public static readonly string BaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TELVATEC GmbH", "mdm");
        public static readonly string PluginFolder = Path.Combine(BaseFolder, "plugins");

        /// <summary>Writes a plug-in settings file (e.g. "ManualInputConfig.xml") into the plug-in folder.</summary>
        public static string WritePluginSettings(string fileName, string xml)
        {
            Directory.CreateDirectory(PluginFolder);
            string path = Path.Combine(PluginFolder, fileName);
            File.WriteAllText(path, xml);
            return path;
        }

        private static TcpListener _guard;

        /// <summary>
        /// Waits (up to 10 min) until no other test run on this machine holds the service's ports,
        /// then holds them: a listener on port 18735 serves as the machine-wide lock.
        /// </summary>
        public static void AcquireServicePorts()
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (_guard == null)
            {
                try
                {
                    TcpListener guard = new TcpListener(System.Net.IPAddress.Loopback, MeasurementPort + 1) { ExclusiveAddressUse = true };
                    guard.Start();
                    _guard = guard;
                }
                catch (SocketException)
                {
                    if (watch.Elapsed.TotalMinutes > 10)
                    {
                        throw;
                    }
                    Thread.Sleep(500);
                }
            }
            // A run of an older copy of these helpers does not take the lock; wait for its end too.
            WaitForPorts(false, 600);
        }

        /// <summary>Lets other test runs have the service's ports again.</summary>
        public static void ReleaseServicePorts()
        {
            _guard?.Stop();
            _guard = null;
        }

        /// <summary>True while something accepts connections on the port.</summary>
        public static bool PortAnswers(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect("localhost", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Polls until the config and measurement ports answer (true) or are closed (false).</summary>
        public static void WaitForPorts(bool open, int seconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (open ? !(PortAnswers(ConfigPort) && PortAnswers(MeasurementPort)) : PortAnswers(ConfigPort) || PortAnswers(MeasurementPort))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("MDM ports not " + (open ? "open" : "closed") + " after " + seconds + " s");
                }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>The real service started as a user does: mono-service --no-daemon with MONO_IOMAP=all and MONO_THREADS_PER_CPU=16; Dispose sends SIGTERM.</summary>
    public sealed class MdmServiceProcess : IDisposable
    {
        private Process _process;

        public MdmServiceProcess()
        {
            Start();
        }

        /// <summary>MdmService.exe as built by Telvatec.Mdm.Service in the same configuration as the tests.</summary>
        public static string ExePath
        {
            get
            {
                DirectoryInfo bin = new FileInfo(new Uri(typeof(MdmServiceProcess).Assembly.CodeBase).LocalPath).Directory;
                DirectoryInfo root = bin;
                while (!File.Exists(Path.Combine(root.FullName, "Telvatec.Mdm.slnx")))
                {
                    root = root.Parent;
                }
                return Path.Combine(root.FullName, "Telvatec.Mdm.Service", "bin", bin.Parent.Name, bin.Name, "MdmService.exe");
            }
        }

        /// <summary>Starts the service and waits until both ports answer.</summary>
        public void Start()
        {
            MdmPaths.AcquireServicePorts();
            string lockFile = Path.Combine(Path.GetTempPath(), "mdm-test-" + Process.GetCurrentProcess().Id + ".lock");
            File.Delete(lockFile);
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " \"" + ExePath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_THREADS_PER_CPU"] = "16";
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            MdmPaths.WaitForPorts(true);
        }

        /// <summary>Stops the service with SIGTERM (OnStop) and waits until it has ended.</summary>
        public void Stop()
        {
            if (_process == null)
            {
                return;
            }
            if (!_process.HasExited)
            {
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                if (!_process.WaitForExit(20000))
                {
                    _process.Kill();
                }
            }
            _process = null;
            MdmPaths.WaitForPorts(false);
        }

        public void Dispose()
        {
            Stop();
            MdmPaths.ReleaseServicePorts();
        }
    }

    /// <summary>The service hosted in the test process (OnStart/OnStop called as the service manager does), so plug-ins can be joined behind the licence.</summary>
    public sealed class MdmHostedService : IDisposable
    {
        public MdmHostedService()
        {
            MdmPaths.AcquireServicePorts();
            Service = new MdmMainService();
            Invoke("OnStart", new object[] { new string[0] });
            MdmPaths.WaitForPorts(true);
            // Its own hosts open last in the start task: another service on the ports answers too, and
            // a plug-in joined before the task has loaded its plug-ins would be loaded twice.
            Stopwatch watch = Stopwatch.StartNew();
            while (Service.configServiceHost?.State != CommunicationState.Opened || Service.measurementServiceHost?.State != CommunicationState.Opened)
            {
                if (watch.Elapsed.TotalSeconds > 30)
                {
                    throw new TimeoutException("The hosted service's WCF hosts did not open");
                }
                Thread.Sleep(100);
            }
        }

        public MdmMainService Service { get; private set; }

        /// <summary>Joins an output as LoadOutputPlugins does after the scan; join outputs before inputs.</summary>
        public void JoinOutputPlugin(OutputBase output)
        {
            object handler = typeof(MdmMainService).GetField("_newDataHandler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service);
            Database.Instance.OutputList.Add(output.Id, output);
            output.NewResponseData += (EventHandler<EventResponseData>)Delegate.CreateDelegate(typeof(EventHandler<EventResponseData>), handler, handler.GetType().GetMethod("NewResponseData"));
            output.UpdatedConfig += (EventHandler<EventUpdatedConfig>)Delegate.CreateDelegate(typeof(EventHandler<EventUpdatedConfig>), handler, handler.GetType().GetMethod("UpdatedConfigData"));
            if (Database.Instance.ParameterList["PresetOutput"][0].Equals(""))
            {
                Database.Instance.ParameterList["PresetOutput"] = new string[1] { output.Id };
            }
        }

        /// <summary>Joins an input plug-in as LoadInputPlugins does after the scan, then loads it as OnStart does.</summary>
        public void JoinInputPlugin(IInputPlugin plugin)
        {
            Database.Instance.InputPlugins.Add(plugin);
            plugin.UpdatedInputs += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Service, "Plugin_updatedInputs");
            plugin.LoadPlugin();
        }

        public void Dispose()
        {
            Invoke("OnStop", new object[0]);
            MdmPaths.WaitForPorts(false);
            MdmPaths.ReleaseServicePorts();
        }

        private void Invoke(string method, object[] args)
        {
            typeof(MdmMainService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, args);
        }
    }

    /// <summary>Records the callbacks of the config or measurement service; WaitFor lets a test wait for one.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class MdmCallbacks : MdmWcfConfigCallback, MdmWcfMeasurementCallback
    {
        private readonly List<string[]> _calls = new List<string[]>();

        /// <summary>Each call as {name, arguments...}; a value array is joined with ';'.</summary>
        public string[][] Calls
        {
            get { lock (_calls) { return _calls.ToArray(); } }
        }

        public void OnBaseUpdate(string id, string parameter, string[] value) { Add("OnBaseUpdate", id, parameter, string.Join(";", value ?? new string[0])); }

        public void OnDeviceUpdate(string inputID, string serialNumber, string parameter, string[] value) { Add("OnDeviceUpdate", inputID, serialNumber, parameter, string.Join(";", value ?? new string[0])); }

        public void OnNewMeasure(string inputID, string serialnumber, string measuredata) { Add("OnNewMeasure", inputID, serialnumber, measuredata); }

        public void KeepAlive() { }

        /// <summary>Waits (default 10 s) for a call that starts with the given name and arguments, e.g. WaitFor("OnBaseUpdate", "Main", "all").</summary>
        public string[] WaitFor(params string[] start)
        {
            return WaitFor(TimeSpan.FromSeconds(10), start);
        }

        public string[] WaitFor(TimeSpan timeout, params string[] start)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < timeout)
            {
                string[] call = Calls.FirstOrDefault(c => c.Length >= start.Length && c.Take(start.Length).SequenceEqual(start));
                if (call != null)
                {
                    return call;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No callback " + string.Join(", ", start) + "; got: " + string.Join(" | ", Calls.Select(c => string.Join(", ", c))));
        }

        private void Add(params string[] call)
        {
            lock (_calls) { _calls.Add(call); }
        }
    }

    /// <summary>A duplex client of one of the service's contracts (the service's own interfaces); Dispose closes it.</summary>
    public sealed class MdmClient<T> : IDisposable
    {
        private readonly DuplexChannelFactory<T> _factory;

        public MdmClient(string address)
        {
            Callbacks = new MdmCallbacks();
            _factory = new DuplexChannelFactory<T>(new InstanceContext(Callbacks), MdmClients.Binding(), address);
            Service = MdmClients.Open(() => _factory.CreateChannel());
        }

        public T Service { get; private set; }

        public MdmCallbacks Callbacks { get; private set; }

        /// <summary>Aborts the session: under Mono a graceful Close of a duplex channel waits a minute.</summary>
        public void Dispose()
        {
            ((ICommunicationObject)Service).Abort();
            _factory.Abort();
        }
    }

    /// <summary>Creates clients: MdmClients.Config() for the configuration tool's contract, MdmClients.Measurement() for measurement clients.</summary>
    public static class MdmClients
    {
        /// <summary>The service's binding (net.tcp, security None) with short timeouts for tests.</summary>
        public static NetTcpBinding Binding()
        {
            TimeSpan timeout = TimeSpan.FromSeconds(15);
            return new NetTcpBinding(SecurityMode.None) { OpenTimeout = timeout, SendTimeout = timeout, CloseTimeout = timeout, ReceiveTimeout = TimeSpan.FromMinutes(10) };
        }

        /// <summary>
        /// Sends one config operation as a raw SOAP message and returns the reply's text, e.g.
        /// RawConfigCall("GetMainConfigParameter", "&lt;parameter&gt;x&lt;/parameter&gt;"). Mono's WCF client cannot
        /// read any fault (it rejects the unprefixed fault code Mono's service writes), so tests of
        /// faults read the reply this way.
        /// </summary>
        public static string RawConfigCall(string operation, string parametersXml)
        {
            string address = "net.tcp://localhost:" + MdmPaths.ConfigPort + "/MdmWcfConfigService";
            NetTcpBinding binding = Binding();
            IChannelFactory<IDuplexSessionChannel> factory = binding.BuildChannelFactory<IDuplexSessionChannel>();
            factory.Open();
            try
            {
                IDuplexSessionChannel channel = Open(() => factory.CreateChannel(new EndpointAddress(address)));
                string body = "<" + operation + " xmlns=\"http://Telvatec.Mdm\">" + parametersXml + "</" + operation + ">";
                Message request = Message.CreateMessage(binding.MessageVersion, "http://Telvatec.Mdm/MdmWcfConfigInterface/" + operation, XmlReader.Create(new StringReader(body)));
                request.Headers.MessageId = new UniqueId();
                request.Headers.ReplyTo = new EndpointAddress("http://www.w3.org/2005/08/addressing/anonymous");
                request.Headers.To = new Uri(address);
                channel.Send(request);
                return channel.Receive(TimeSpan.FromSeconds(15)).ToString();
            }
            finally
            {
                factory.Abort();
            }
        }

        /// <summary>
        /// Creates and opens a client channel. Mono's listener (TcpChannelListener.AcceptTcpClient) leaves
        /// a new connection unserved when it comes from the client port of a session it still holds, as
        /// happens when the port of a client just aborted is used again, and Mono's client waits for the
        /// answer to its preamble without a timeout; such a connection is left after 10 s (its factory
        /// closes it) and made again, from another port.
        /// </summary>
        public static TChannel Open<TChannel>(Func<TChannel> create)
        {
            for (int attempt = 1; ; attempt++)
            {
                TChannel channel = create();
                System.Threading.Tasks.Task open = System.Threading.Tasks.Task.Run(() => ((ICommunicationObject)channel).Open());
                if (open.Wait(TimeSpan.FromSeconds(10)))
                {
                    return channel;
                }
                if (attempt == 3)
                {
                    throw new TimeoutException("The service answered none of three connections");
                }
            }
        }

        public static MdmClient<MdmWcfConfigInterface> Config()
        {
            return new MdmClient<MdmWcfConfigInterface>("net.tcp://localhost:" + MdmPaths.ConfigPort + "/MdmWcfConfigService");
        }

        public static MdmClient<MdmWcfMeasurementInterface> Measurement()
        {
            return new MdmClient<MdmWcfMeasurementInterface>("net.tcp://localhost:" + MdmPaths.MeasurementPort + "/MdmWcfMeasurementService");
        }
    }
}
