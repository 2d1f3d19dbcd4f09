using System;
using System.Collections.Generic;
using System.Timers;
using Telvatec.Mdm.Interface;
using InTheHand.Net.Bluetooth;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Exposes a single receiver input, added only while a supported adapter is present.
    /// </summary>
    public class BluetoothClassicPlugin : IInputPlugin
    {
        private Dictionary<string, IInputBase> _inputs;
        private string _settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\plugins\blue-DAT-Config.xml";
        private BluetoothClassicReceiver _receiver;
        private System.Timers.Timer _checkDongleTimer;

        public BluetoothClassicPlugin()
        {
            _inputs = new Dictionary<string, IInputBase>();
            // One-shot 2 second timer; CheckDongle restarts it at its end, so checks never
            // overlap.
            _checkDongleTimer = new System.Timers.Timer(2000);
            _checkDongleTimer.AutoReset = false;
            _checkDongleTimer.Elapsed += new ElapsedEventHandler(CheckDongleTimer_Elapsed);
            _receiver = new BluetoothClassicReceiver(this, "BluetoothClassic_0001");
        }

        private void CheckDongleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckDongle();
        }

        // Synchronized: LoadPlugin runs a check on the caller's thread while the timer's may run.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckDongle()
        {
            var radioHardware = BluetoothRadio.PrimaryRadio;
            bool foundRequiredDongle = false;
            // Only the Microsoft stack is accepted; any other stack is handled as if no adapter
            // were present.
            if (radioHardware != null && radioHardware.SoftwareManufacturer == Manufacturer.Microsoft)
            {
                foundRequiredDongle = true;
                // HasError starts true in the receiver, so the first check that finds an adapter
                // runs this branch.
                if (_receiver.HasError)
                {
                    _receiver.HasError = false;
                    // First time through the receiver is added as an input; later recoveries just
                    // reinitialize it.
                    if (Inputs.Count == 0)
                    {
                        _receiver.IsActive = true;
                        _inputs.Add(_receiver.Id, _receiver);
                        if (UpdatedInputs != null)
                            UpdatedInputs(this, new EventArgs());
                    }
                    else
                        _receiver.InitializeInput();
                }
            }
            if (!foundRequiredDongle)
            {
                // Only acts once per loss, since HasError is set here and checked first.
                if (Inputs.ContainsKey("BluetoothClassic_0001") && !_receiver.HasError)
                {
                    _receiver.HasError = true;
                    _receiver.ShutDownInput();
                    // The input stays listed while it still has stored devices, so those remain
                    // visible while the adapter is gone.
                    if (_receiver.StoredDevices.Count == 0)
                    {
                        Inputs.Remove("BluetoothClassic_0001");
                        if (UpdatedInputs != null)
                            UpdatedInputs(this, new EventArgs());
                    }
                }
                Console.WriteLine("No radio hardware or unsupported software stack");
            }
            // Runs on every path, keeping the polling loop alive.
            _checkDongleTimer.Start();
        }

        /// <summary>
        /// Liste in diesem Plugin enthaltener Inputs.
        /// </summary>
        public IDictionary<string, IInputBase> Inputs
        {
            get { return _inputs; }
        }

        /// <summary>
        /// Gets the plugin name.
        /// </summary>
        public string PluginName
        {
            get { return "BluetoothClassic"; }
        }

        /// <summary>
        /// Load Plugin
        /// </summary>
        public void LoadPlugin()
        {
            CheckDongle();
        }

        /// <summary>
        /// Unload Plugin
        /// </summary>
        public void UnloadPlugin()
        {
            // The poll stops until LoadPlugin's check starts it again; the receiver is switched off
            // and marked in error, so the next check that finds the adapter adds and starts it.
            _checkDongleTimer.Stop();
            _receiver.IsActive = false;
            _receiver.HasError = true;
        }
        public void SavePluginSettings()
        {
        }

        /// <summary>
        /// Lädt alle Eigenschaften vom Plugin.
        /// </summary>
        public void LoadPluginSettings()
        {
            UnloadPlugin();
            // UnloadPlugin has set the receiver's HasError, so LoadPlugin adds it again while the
            // adapter is present.
            _inputs.Clear();
            if (UpdatedInputs != null)
                UpdatedInputs(this, new EventArgs());
            LoadPlugin();
        }

        /// <summary>
        /// Erstellt ein Event wenn sich die Inputs geändert haben
        /// </summary>
        public event EventHandler UpdatedInputs;
    }
}
