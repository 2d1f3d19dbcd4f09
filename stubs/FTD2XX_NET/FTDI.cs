// Stand-in for FTDI's managed driver wrapper FTD2XX_NET (served by no registry): only the members
// InfraDatPro and ZalveLin and Telvatec.Common.Serial.FtdiReceiver call, written from those callers.
// It stands for USB serial adapters. Which adapters exist comes from the environment variable
// FTDI_STANDIN_DEVICES = "SERIAL|Description|/path/of/tty;SERIAL2|Description2|/path2" (e.g. socat pty
// links); an adapter counts as plugged in while its path exists. An open adapter reads its tty in a
// thread into a receive queue and signals the handle given to SetEventNotification; line settings are
// applied to the tty; a hang-up of the tty (the adapter pulled out) makes later calls fail.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }

        public enum FT_DEVICE { FT_DEVICE_UNKNOWN }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 1;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
            public IntPtr ftHandle;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);
        [DllImport("libc")]
        private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern int poll(int[] pollfd, uint count, int timeout);
        // Mono's own helper behind System.IO.Ports: sets speed, data bits, parity, stop bits and
        // flow control of a tty (raw mode).
        [DllImport("MonoPosixHelper", SetLastError = true)]
        private static extern bool set_attributes(int fd, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake);

        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, EINTR = 4;

        private volatile int _fd = -1;
        private volatile bool _lost;
        private readonly List<byte> _rxQueue = new List<byte>();
        private uint _eventMask;
        private EventWaitHandle _eventHandle;
        private bool _dtr;
        private int _baudRate = 9600;
        private byte _dataBits = FT_DATA_BITS.FT_BITS_8, _stopBits = FT_STOP_BITS.FT_STOP_BITS_1, _parity = FT_PARITY.FT_PARITY_NONE;
        private ushort _flowControl;

        /// <summary>Adapters named in FTDI_STANDIN_DEVICES whose tty exists: serial, description, path.</summary>
        private static string[][] PluggedAdapters()
        {
            string setting = Environment.GetEnvironmentVariable("FTDI_STANDIN_DEVICES") ?? "";
            return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split('|'))
                .Where(fields => fields.Length == 3 && File.Exists(fields[2]))
                .ToArray();
        }

        public bool IsOpen
        {
            get { return _fd >= 0; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)PluggedAdapters().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[][] adapters = PluggedAdapters();
            for (int i = 0; i < adapters.Length && i < devicelist.Length; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = adapters[i][0], Description = adapters[i][1], LocId = (uint)i + 1 };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            string[] adapter = PluggedAdapters().FirstOrDefault(fields => fields[0] == serialnumber);
            if (adapter == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            int fd = open(adapter[2], O_RDWR | O_NOCTTY);
            if (fd < 0)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (_rxQueue)
            {
                _rxQueue.Clear();
            }
            _lost = false;
            _fd = fd;
            ApplyLineSettings();
            new Thread(() => ReadLoop(fd)) { IsBackground = true, Name = "FTDI stand-in " + serialnumber }.Start();
            return FT_STATUS.FT_OK;
        }

        private void ReadLoop(int fd)
        {
            byte[] buffer = new byte[4096];
            while (_fd == fd && !_lost)
            {
                // struct pollfd: the fd, then events (POLLIN) and revents (0) as two shorts.
                int[] pollfd = { fd, POLLIN };
                // Waits at most 100 ms so a Close is noticed soon.
                if (poll(pollfd, 1, 100) <= 0 || _fd != fd)
                    continue;
                int count = (int)read(fd, buffer, (IntPtr)buffer.Length);
                if (count < 0 && Marshal.GetLastWin32Error() == EINTR)
                    continue;
                if (count <= 0)
                {
                    // The tty was hung up: the adapter is gone.
                    _lost = true;
                    break;
                }
                lock (_rxQueue)
                {
                    if (_fd == fd)
                        _rxQueue.AddRange(buffer.Take(count));
                }
                if ((_eventMask & FT_EVENTS.FT_EVENT_RXCHAR) != 0 && _eventHandle != null)
                    _eventHandle.Set();
            }
            // The descriptor is closed here, after Close, so its number is not reused while open.
            while (_fd == fd)
                Thread.Sleep(100);
            close(fd);
        }

        public FT_STATUS Close()
        {
            if (_fd < 0)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _fd = -1;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS State()
        {
            if (_fd < 0)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            return _lost ? FT_STATUS.FT_IO_ERROR : FT_STATUS.FT_OK;
        }

        private FT_STATUS ApplyLineSettings()
        {
            if (State() != FT_STATUS.FT_OK)
                return State();
            bool applied = set_attributes(_fd, _baudRate, (Parity)_parity, _dataBits,
                _stopBits == FT_STOP_BITS.FT_STOP_BITS_1 ? StopBits.One : StopBits.Two,
                _flowControl == 0 ? Handshake.None : Handshake.RequestToSend);
            return applied ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            _baudRate = (int)BaudRate;
            return ApplyLineSettings();
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            _dataBits = DataBits;
            _stopBits = StopBits;
            _parity = Parity;
            return ApplyLineSettings();
        }

        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            _flowControl = FlowControl;
            return ApplyLineSettings();
        }

        /// <summary>A pty has no modem lines: the level is only kept.</summary>
        public FT_STATUS SetDTR(bool Enable)
        {
            _dtr = Enable;
            return State();
        }

        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle)
        {
            _eventMask = eventmask;
            _eventHandle = eventhandle;
            return State();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            lock (_rxQueue)
            {
                RxQueue = (uint)_rxQueue.Count;
            }
            return State();
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            FT_STATUS status = State();
            if (status != FT_STATUS.FT_OK)
                return status;
            lock (_rxQueue)
            {
                numBytesRead = Math.Min(numBytesToRead, (uint)_rxQueue.Count);
                _rxQueue.CopyTo(0, dataBuffer, 0, (int)numBytesRead);
                _rxQueue.RemoveRange(0, (int)numBytesRead);
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            FT_STATUS status = State();
            if (status != FT_STATUS.FT_OK)
                return status;
            byte[] bytes = Encoding.ASCII.GetBytes(dataBuffer);
            int written = (int)write(_fd, bytes, (IntPtr)Math.Min(numBytesToWrite, bytes.Length));
            if (written < 0)
                return FT_STATUS.FT_IO_ERROR;
            numBytesWritten = (uint)written;
            return FT_STATUS.FT_OK;
        }
    }
}
