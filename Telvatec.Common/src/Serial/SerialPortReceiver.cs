using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Telvatec.Common.Logging;

namespace Telvatec.Common.Serial
{
    /// <summary>
    /// Bytes read from the port, as they came.
    /// </summary>
    public delegate void DataReceivedEventHandler(byte[] data);

    /// <summary>
    /// The port was lost while open.
    /// </summary>
    public delegate void PortClosedEventHandler();

    /// <summary>
    /// A serial port that hands on what it receives. Mono's SerialPort never raises DataReceived, so a
    /// thread of its own reads while the port is open and raises DataReceivedEvent with the bytes read;
    /// when the port is lost it closes it and raises PortClosedEvent.
    /// </summary>
    public class SerialPortReceiver
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Pause of the read loop while nothing is waiting.
        /// </summary>
        private const int ReadPollInterval = 20;

        private readonly object _lockPort = new object();
        private SerialPort _port;
        private Thread _readThread;

        public event DataReceivedEventHandler DataReceivedEvent;
        public event PortClosedEventHandler PortClosedEvent;

        /// <summary>
        /// Name of the port ("COM3", "/dev/ttyUSB0"); empty while none is configured. Takes effect at the next OpenPort.
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// Baud rate; takes effect at the next OpenPort.
        /// </summary>
        public int BaudRate { get; set; }

        public bool IsOpen
        {
            get
            {
                lock (_lockPort)
                {
                    return _port != null && _port.IsOpen;
                }
            }
        }

        public SerialPortReceiver(string portName, int baudRate)
        {
            PortName = portName;
            BaudRate = baudRate;
        }

        /// <summary>
        /// Opens the port unless it is open already and starts reading.
        /// </summary>
        /// <returns>true while the port is open.</returns>
        public bool OpenPort()
        {
            lock (_lockPort)
            {
                if (_port != null && _port.IsOpen)
                {
                    return true;
                }
                if (string.IsNullOrEmpty(PortName))
                {
                    return false;
                }
                SerialPort port = new SerialPort(PortName, BaudRate);
                // Gauges and multiplexers on RS-232 draw their supply from the modem lines.
                port.DtrEnable = true;
                port.RtsEnable = true;
                try
                {
                    port.Open();
                }
                catch (Exception ex)
                {
                    _logger.Debug("SerialPortReceiver OpenPort {0} failed: {1}", PortName, ex.Message);
                    port.Dispose();
                    return false;
                }
                _port = port;
                _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "SerialPortReceiver " + PortName };
                _readThread.Start(port);
                _logger.Info("SerialPortReceiver opened {0} with {1} baud.", PortName, BaudRate);
                return true;
            }
        }

        /// <summary>
        /// Closes the port and stops reading; raises no PortClosedEvent.
        /// </summary>
        public void ClosePort()
        {
            Thread readThread;
            lock (_lockPort)
            {
                if (_port == null)
                {
                    return;
                }
                _port.Close();
                _port = null;
                readThread = _readThread;
                _readThread = null;
            }
            if (readThread != null && readThread != Thread.CurrentThread)
            {
                readThread.Join(1000);
            }
        }

        /// <summary>
        /// Treats an open port whose device is gone as lost.
        /// </summary>
        public void CheckConnection()
        {
            SerialPort port;
            lock (_lockPort)
            {
                port = _port;
            }
            if (port != null && (!port.IsOpen || !PortExists(port.PortName)))
            {
                PortLost(port);
            }
        }

        /// <summary>
        /// Describes the device behind a port, as far as the system tells it; empty if nothing is known.
        /// </summary>
        public static string GetFriendlyComPortName(string portName)
        {
            try
            {
                string device = Path.Combine("/sys/class/tty", Path.GetFileName(portName), "device");
                // A USB adapter names its product two levels above its tty interface.
                string product = Path.Combine(device, "..", "..", "product");
                if (File.Exists(product))
                {
                    return File.ReadAllText(product).Trim();
                }
                string uevent = Path.Combine(device, "uevent");
                if (File.Exists(uevent))
                {
                    string driver = File.ReadAllLines(uevent).FirstOrDefault(line => line.StartsWith("DRIVER="));
                    return driver == null ? string.Empty : driver.Substring("DRIVER=".Length);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("SerialPortReceiver GetFriendlyComPortName {0}: {1}", portName, ex.Message);
            }
            return string.Empty;
        }

        private static bool PortExists(string portName)
        {
            return File.Exists(portName) || SerialPort.GetPortNames().Contains(portName);
        }

        /// <summary>
        /// Reads while the port it was started for is the open one.
        /// </summary>
        private void ReadLoop(object state)
        {
            SerialPort port = (SerialPort)state;
            try
            {
                while (port.IsOpen)
                {
                    // Reading only what is waiting: a read on an empty port blocks until ReadTimeout on Mono.
                    int count = port.BytesToRead;
                    if (count == 0)
                    {
                        Thread.Sleep(ReadPollInterval);
                        continue;
                    }
                    byte[] data = new byte[count];
                    int read = port.Read(data, 0, count);
                    if (read < count)
                    {
                        Array.Resize(ref data, read);
                    }
                    DataReceivedEvent?.Invoke(data);
                }
            }
            catch (Exception ex)
            {
                if (port.IsOpen)
                {
                    _logger.WarningException("SerialPortReceiver lost " + port.PortName, ex);
                    PortLost(port);
                }
            }
        }

        /// <summary>
        /// Closes a port that is gone and tells so, once.
        /// </summary>
        private void PortLost(SerialPort port)
        {
            lock (_lockPort)
            {
                if (_port != port)
                {
                    return;
                }
                _port = null;
                _readThread = null;
            }
            try
            {
                port.Close();
            }
            catch (Exception ex)
            {
                _logger.Debug("SerialPortReceiver closing lost port: {0}", ex.Message);
            }
            PortClosedEvent?.Invoke();
        }
    }
}
