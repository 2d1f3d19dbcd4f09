/*
 * Edits a mux input's format, COM port, baud rate and channel count through local copies. The
 * copies are committed to the MuxInputModel on the base class's SaveChanges and reloaded from it
 * on DiscardChanges. The model's update events overwrite the matching field directly and raise
 * notification, bypassing the setters' checks. ComPorts is an observable copy of the model's port
 * list; RefreshComPorts reconciles it in place, so bound controls see single adds and removes
 * rather than a replaced collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class MuxInputViewModel : InputViewModel
    {

        private MuxInputModel _plugin;
        
        public MuxInputViewModel(InputTreeViewModel parent, MuxInputModel plugin)
            : base(parent, plugin)
        {
            _plugin = plugin;
            _plugin.MuxFormatUpdated += MuxFormatUpdated;
            _plugin.ComPortUpdated += ComPortUpdated;
            _plugin.BaudRateUpdated += BaudRateUpdated;
            _plugin.ChannelNumberUpdated += ChannelNumberUpdated;

            // Seeding the fields directly skips the setters and their notifications.
            _muxFormat = plugin.MuxFormat;
            _comPort = plugin.ComPort;
            _comPorts = new ObservableCollection<ComPort>(plugin.ComPorts);

            _baudRate = plugin.BaudRate;
            _numberOfChannels = plugin.NumberOfChannels;
            
            base.SaveChanges += SaveChanges;
            base.DiscardChanges += DiscardChanges;
        }

        private void MuxFormatUpdated(object sender, System.EventArgs e)
        {
            _muxFormat = _plugin.MuxFormat;
            OnPropertyChanged("MuxFormat");
        }

        private void ComPortUpdated(object sender, System.EventArgs e)
        {
            _comPort = _plugin.ComPort;
            OnPropertyChanged("ComPort");
        }

        private void BaudRateUpdated(object sender, System.EventArgs e)
        {
            _baudRate = _plugin.BaudRate;
            OnPropertyChanged("BaudRate");
        }

        private void ChannelNumberUpdated(object sender, System.EventArgs e)
        {
            _numberOfChannels = _plugin.NumberOfChannels;
            OnPropertyChanged("NumberOfChannels");
        }
        
        public string Serialnumber
        {
            get { return _plugin.Serialnumber; }
        }

        private string _muxFormat;
        public string MuxFormat
        {
            get { return _muxFormat; }
            set
            {
                if(value == _muxFormat) return;

                _muxFormat = value;
                OnPropertyChanged("MuxFormat");
            }
        }

        public string[] MuxFormats
        {
            get { return _plugin.MuxFormats; }
        }

        private string _comPort;
        public string ComPort
        {
            get { return _comPort; }
            set
            {
                // Null is ignored, so clearing the selection keeps the last chosen port.
                if(value == _comPort || value==null) return;

                _comPort = value;
                OnPropertyChanged("ComPort");
            }
        }

        private ObservableCollection<ComPort> _comPorts;
        public ObservableCollection<ComPort> ComPorts
        {
            get { return _comPorts; }
        }

        private string _baudRate;
        public string BaudRate
        {
            get { return _baudRate; }
            set
            {
                if (value == _baudRate) return;

                _baudRate = value;
                OnPropertyChanged("BaudRate");
            }
        }

        public string[] BaudRates
        {
            get { return _plugin.BaudRates; }
        }

        private int _numberOfChannels;

        public int NumberOfChannels
        {
            get { return _numberOfChannels; }
            set
            {
                if (value == _numberOfChannels) return;

                _numberOfChannels = value;
                OnPropertyChanged("NumberOfChannels");
            }
        }

        private RelayCommand _refreshComPortsCommand;

        /// <summary>
        /// Gets the RefreshComPortsCommand.
        /// </summary>
        public System.Windows.Input.ICommand RefreshComPortsCommand
        {
            get
            {
                if (_refreshComPortsCommand == null)
                {
                    _refreshComPortsCommand = new RelayCommand(
                        param => this.RefreshComPorts(),
                        param => true);
                }
                    
                return _refreshComPortsCommand;
            }
        }

        /// <summary>
        /// Works from a fresh snapshot of the model's ports in three passes: update friendly names,
        /// add ports not yet listed, then remove listed ports missing from the snapshot. Contains
        /// and Remove rely on ComPort's own equality.
        /// </summary>
        public void RefreshComPorts()
        {
            var availablePorts = new List<ComPort>(_plugin.ComPorts);
            
            //màj les noms
            for (var i = 0; i < availablePorts.Count; i++)
            {
                var port = availablePorts[i];
                for (var j = 0; j < _comPorts.Count; j++)
                {
                    var listPort = _comPorts[j];
                    // Ports are matched by PortName. Only a differing FriendlyName is copied onto
                    // the existing listed object, which stays in its place in the list.
                    if (port.PortName.Equals(listPort.PortName) && !port.FriendlyName.Equals(listPort.FriendlyName))
                        listPort.FriendlyName = port.FriendlyName;
                }
            }

            //rajouter nouveau
            for (var i = 0; i < availablePorts.Count; i++)
            {
                if(!_comPorts.Contains(availablePorts[i]))
                    _comPorts.Add(availablePorts[i]);
            }

            //supprimer inexistants
            var portsToRemove = new List<ComPort>();
            for (var i = 0; i < _comPorts.Count; i++)
            {
                var port = _comPorts[i];
                // The port named by the current selection is kept even when it has disappeared.
                // Example: listed COM1 and COM3, COM3 selected, model now reports only COM1, so
                // COM3 stays and nothing is removed.
                if(!availablePorts.Contains(port) && !port.PortName.Equals(_comPort))
                    portsToRemove.Add(port);
            }

            foreach (var port in portsToRemove)
            {
                _comPorts.Remove(port);
            }
        }


        private void DiscardChanges(object sender, System.EventArgs e)
        {
            MuxFormat = _plugin.MuxFormat;
            // The ComPort setter ignores null, so a null model port leaves the edited value in
            // place.
            ComPort = _plugin.ComPort;
            BaudRate = _plugin.BaudRate;
            NumberOfChannels = _plugin.NumberOfChannels;
        }

        private void SaveChanges(object sender, System.EventArgs e)
        {
            // Writes all four edited copies to the model in this order.
            _plugin.MuxFormat = MuxFormat;
            _plugin.ComPort = ComPort;
            _plugin.BaudRate = BaudRate;
            _plugin.NumberOfChannels = NumberOfChannels;
        }
    }
}
