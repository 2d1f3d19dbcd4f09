// Stand-in for the device discovery of the 32feet.NET 3.x API (InTheHand.Net): gauges come from
// the setting described in Radio.cs. Not the real library.
using System;
using System.Collections.Generic;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public class DiscoverDevicesEventArgs : EventArgs
    {
        internal DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; private set; }
    }

    public class BluetoothComponent : IDisposable
    {
        /// <summary>
        /// How long one inquiry takes here.
        /// </summary>
        private const int InquiryMilliseconds = 200;
        private volatile bool _disposed;

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        /// <summary>
        /// Lists paired gauges when authenticated or remembered is asked for, unpaired ones when
        /// unknown is asked for; raises Progress and then Complete on a pool thread.
        /// </summary>
        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown,
            bool discoverableOnly, object state)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(InquiryMilliseconds);
                if (_disposed || BluetoothRadio.PrimaryRadio == null)
                    return;
                var found = new List<BluetoothDeviceInfo>();
                foreach (var gauge in BluetoothRadio.Gauges())
                {
                    if (found.Count < maxDevices && (gauge.Paired ? authenticated || remembered : unknown))
                        found.Add(new BluetoothDeviceInfo(gauge.Address));
                }
                var args = new DiscoverDevicesEventArgs(found.ToArray());
                DiscoverDevicesProgress?.Invoke(this, args);
                if (!_disposed)
                    DiscoverDevicesComplete?.Invoke(this, args);
            });
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
