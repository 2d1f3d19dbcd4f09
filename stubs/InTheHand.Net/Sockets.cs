// Stand-in for the addresses, device records and RFCOMM client of the 32feet.NET 3.x API
// (InTheHand.Net): a gauge's serial link is a loopback TCP connection to the port the setting
// described in Radio.cs names. Not the real library.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    /// <summary>
    /// Unlike the library's BluetoothAddress, this stub has no Equals override, so two instances
    /// with the same address are unequal. Compare their ToString values.
    /// </summary>
    public class BluetoothAddress
    {
        private readonly long _address;

        internal BluetoothAddress(long address)
        {
            _address = address & 0xFFFFFFFFFFFFL;
        }

        /// <summary>
        /// Upper 16 bits.
        /// </summary>
        public ushort Nap
        {
            get { return (ushort)(_address >> 32); }
        }

        /// <summary>
        /// Lower 32 bits.
        /// </summary>
        public uint Sap
        {
            get { return (uint)_address; }
        }

        /// <summary>
        /// 12 hex digits without separators.
        /// </summary>
        public override string ToString()
        {
            return _address.ToString("X12");
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; private set; }

        public Guid Service { get; private set; }

        public int Port { get; set; }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        private readonly BluetoothAddress _address;

        internal BluetoothDeviceInfo(BluetoothAddress address)
        {
            _address = address;
            Refresh();
        }

        public string DeviceName { get; private set; }

        public BluetoothAddress DeviceAddress
        {
            get { return _address; }
        }

        public bool Authenticated { get; private set; }

        public bool Remembered { get; private set; }

        /// <summary>
        /// True while a BluetoothClient holds an open link to this gauge.
        /// </summary>
        public bool Connected { get; private set; }

        public DateTime LastSeen { get; private set; }

        public DateTime LastUsed { get; private set; }

        /// <summary>
        /// Rereads the gauge from the radio; a gauge gone out of range keeps its name.
        /// </summary>
        public void Refresh()
        {
            var gauge = BluetoothRadio.PrimaryRadio == null ? null : BluetoothRadio.Find(_address);
            if (gauge != null)
            {
                DeviceName = gauge.Name;
                Authenticated = gauge.Paired;
                Remembered = gauge.Paired;
                LastSeen = DateTime.Now;
            }
            else if (DeviceName == null)
                DeviceName = _address.ToString();
            Connected = BluetoothClient.IsLinked(_address);
            if (Connected)
                LastUsed = DateTime.Now;
        }
    }

    public class BluetoothClient
    {
        /// <summary>
        /// Open links by address.
        /// </summary>
        private static readonly Dictionary<string, BluetoothClient> Links = new Dictionary<string, BluetoothClient>();

        private Socket _socket;
        private NetworkStream _stream;
        private string _address;
        private volatile bool _linkDown;

        internal static bool IsLinked(BluetoothAddress address)
        {
            lock (Links)
            {
                BluetoothClient client;
                return Links.TryGetValue(address.ToString(), out client) && !client._linkDown;
            }
        }

        public IAsyncResult BeginConnect(BluetoothEndPoint remoteEP, AsyncCallback requestCallback, object state)
        {
            var task = Task.Factory.StartNew(_ => Connect(remoteEP), state);
            if (requestCallback != null)
                task.ContinueWith(t => requestCallback(t));
            return task;
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The library's BluetoothClient has a public Connect. Here it is private, so only
        /// BeginConnect reaches it.
        /// </summary>
        private void Connect(BluetoothEndPoint remoteEP)
        {
            var gauge = BluetoothRadio.PrimaryRadio == null ? null : BluetoothRadio.Find(remoteEP.Address);
            if (gauge == null)
                throw new SocketException((int)SocketError.HostUnreachable);
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(new IPEndPoint(IPAddress.Loopback, gauge.Port));
            lock (Links)
            {
                _socket = socket;
                _address = gauge.Address.ToString();
                Links[_address] = this;
            }
        }

        public NetworkStream GetStream()
        {
            if (_socket == null)
                throw new InvalidOperationException("Not connected");
            if (_stream == null)
                _stream = new LinkStream(this);
            return _stream;
        }

        public void Close()
        {
            lock (Links)
            {
                BluetoothClient linked;
                if (_address != null && Links.TryGetValue(_address, out linked) && linked == this)
                    Links.Remove(_address);
                _linkDown = true;
            }
            if (_stream != null)
                _stream.Close();
            if (_socket != null)
                _socket.Close();
        }

        /// <summary>
        /// The link's stream; a read of 0 bytes (the gauge hung up) marks the link down.
        /// </summary>
        private class LinkStream : NetworkStream
        {
            private readonly BluetoothClient _client;

            public LinkStream(BluetoothClient client)
                : base(client._socket, true)
            {
                _client = client;
            }

            public override int EndRead(IAsyncResult asyncResult)
            {
                int read = base.EndRead(asyncResult);
                if (read == 0)
                    _client._linkDown = true;
                return read;
            }
        }
    }
}
