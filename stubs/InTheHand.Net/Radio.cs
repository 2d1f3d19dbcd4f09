// Stand-in for the radio and the paired gauges of the 32feet.NET 3.x API (InTheHand.Net), written
// from the calls of BluetoothClassic only; it is not the real library.
//
// The radio exists while the environment variable BT_STANDIN_GAUGES is set (";" for none). It lists
// the gauges in range, separated by ';', each as "name,address,port[,paired]":
//   BT_STANDIN_GAUGES="TELVATEC12345,00A0B0C0D0E1,7001,paired;TELVATEC54321,00A0B0C0D0E2,7002"
// address is 12 hex digits; port is the loopback TCP port (127.0.0.1) the gauge's serial link
// listens on; "paired" marks a gauge that is paired (remembered) from the start. Pairing made
// with BluetoothSecurity holds for the process.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace InTheHand.Net.Bluetooth
{
    public enum Manufacturer
    {
        Microsoft = 2
    }

    public class BluetoothRadio
    {
        internal const string Setting = "BT_STANDIN_GAUGES";

        private BluetoothRadio()
        {
        }

        /// <summary>
        /// Null while no radio is configured.
        /// </summary>
        public static BluetoothRadio PrimaryRadio
        {
            get { return Environment.GetEnvironmentVariable(Setting) == null ? null : new BluetoothRadio(); }
        }

        public Manufacturer SoftwareManufacturer
        {
            get { return Manufacturer.Microsoft; }
        }

        /// <summary>
        /// The gauges in range as the setting lists them, with the pairing made since.
        /// </summary>
        internal static List<Gauge> Gauges()
        {
            var list = new List<Gauge>();
            string setting = Environment.GetEnvironmentVariable(Setting) ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split(',');
                var gauge = new Gauge
                {
                    Name = f[0].Trim(),
                    Address = new BluetoothAddress(long.Parse(f[1].Trim(), NumberStyles.HexNumber)),
                    Port = int.Parse(f[2].Trim()),
                    Paired = f.Length > 3 && f[3].Trim().Equals("paired", StringComparison.OrdinalIgnoreCase)
                };
                bool paired;
                lock (PairedSince)
                {
                    if (PairedSince.TryGetValue(gauge.Address.ToString(), out paired))
                        gauge.Paired = paired;
                }
                list.Add(gauge);
            }
            return list;
        }

        internal static Gauge Find(BluetoothAddress address)
        {
            return Gauges().Find(g => g.Address.ToString() == address.ToString());
        }

        /// <summary>
        /// Pairing changes made by BluetoothSecurity, by address.
        /// </summary>
        internal static readonly Dictionary<string, bool> PairedSince = new Dictionary<string, bool>();

        internal class Gauge
        {
            public string Name;
            public BluetoothAddress Address;
            public int Port;
            public bool Paired;
        }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Pairs a gauge in range; any PIN is accepted.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return SetPaired(device, true);
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            return SetPaired(device, false);
        }

        private static bool SetPaired(BluetoothAddress device, bool paired)
        {
            if (BluetoothRadio.PrimaryRadio == null || BluetoothRadio.Find(device) == null)
                return false;
            lock (BluetoothRadio.PairedSince)
                BluetoothRadio.PairedSince[device.ToString()] = paired;
            return true;
        }
    }

    public static class BluetoothService
    {
        /// <summary>
        /// The serial port profile's service class id.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}
