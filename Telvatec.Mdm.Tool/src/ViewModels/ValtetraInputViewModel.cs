/*
 * Edits a Valtetra input's COM port and baud rate through local copies. The copies are committed
 * to the model on SaveChanges and reloaded on DiscardChanges, while the model's update events
 * overwrite them directly. ComPorts is an observable copy of the model's port list, reconciled in
 * place. OnDropDownOpened and RefreshComPorts both add new ports and drop vanished ones except the
 * selected one; only RefreshComPorts also updates the friendly names of ports already listed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.ViewModels
{
    internal class ValtetraInputViewModel: InputViewModel
    {

        private ValtetraInputModel _plugin;
        
        public ValtetraInputViewModel(InputTreeViewModel parent, ValtetraInputModel plugin) :
            base(parent, plugin)
        {
            _plugin = plugin;
            _plugin.ComPortUpdated += ComPortUpdated;
            _plugin.BaudRateUpdated += BaudRateUpdated;

            // Seeding the fields directly skips the setters and their notifications.
            _comPort = plugin.ComPort;
            _comPorts = new ObservableCollection<ComPort>(plugin.ComPorts);
            _baudRate = plugin.BaudRate;

            base.SaveChanges += SaveChanges;
            base.DiscardChanges += DiscardChanges;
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

        /// <summary>
        /// Does the add-and-remove part of RefreshComPorts without the friendly-name pass, so a
        /// port already listed keeps its old FriendlyName until RefreshComPorts runs.
        /// </summary>
        public void OnDropDownOpened()
        {
            var availablePorts = new List<ComPort>(_plugin.ComPorts);

            //rajouter nouveau
            for (var i = 0; i < availablePorts.Count; i++)
            {
                if (!_comPorts.Contains(availablePorts[i]))
                {
                    _comPorts.Add(availablePorts[i]);
                }

            }

            //supprimer inexistants
            var portsToRemove = new List<ComPort>();
            for (var i = 0; i < _comPorts.Count; i++)
            {
                var port = _comPorts[i];
                // The currently selected port name is kept even if the model no longer reports it,
                // so the selection still has a matching item.
                if (!availablePorts.Contains(port) && !port.PortName.Equals(_comPort))
                    portsToRemove.Add(port);
            }

            foreach (var port in portsToRemove)
            {
                _comPorts.Remove(port);
            }
        }

        public string Serialnumber
        {
            get { return _plugin.Serialnumber; }
        }

        private string _comPort;
        public string ComPort
        {
            get { return _comPort; }
            set
            {
                // Null is ignored, so clearing the selection keeps the last chosen port.
                if (value == _comPort || value == null) return;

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

        public void RefreshComPorts()
        {
            // Works from a fresh snapshot of the model's ports; Contains and Remove rely on
            // ComPort's own equality.
            var availablePorts = new List<ComPort>(_plugin.ComPorts);

            //màj les noms
            for (var i = 0; i < availablePorts.Count; i++)
            {
                var port = availablePorts[i];
                for (var j = 0; j < _comPorts.Count; j++)
                {
                    var listPort = _comPorts[j];
                    // Ports are matched by PortName, and only a differing FriendlyName is copied
                    // onto the listed object, which keeps its place.
                    if (port.PortName.Equals(listPort.PortName) && !port.FriendlyName.Equals(listPort.FriendlyName))
                        listPort.FriendlyName = port.FriendlyName;
                }
            }

            //rajouter nouveau
            for (var i = 0; i < availablePorts.Count; i++)
            {
                if (!_comPorts.Contains(availablePorts[i]))
                {
                    _comPorts.Add(availablePorts[i]);
                }

            }

            //supprimer inexistants
            var portsToRemove = new List<ComPort>();
            for (var i = 0; i < _comPorts.Count; i++)
            {
                var port = _comPorts[i];
                // Example: listed COM1 and COM4, COM4 selected, model now reports only COM1, so
                // COM4 stays.
                if (!availablePorts.Contains(port) && !port.PortName.Equals(_comPort))
                    portsToRemove.Add(port);
            }

            foreach (var port in portsToRemove)
            {
                _comPorts.Remove(port);
            }
        }


        private void DiscardChanges(object sender, System.EventArgs e)
        {
            // A null model port is ignored by the setter, so the edited port stays.
            ComPort = _plugin.ComPort;
            BaudRate = _plugin.BaudRate;
        }

        private void SaveChanges(object sender, System.EventArgs e)
        {
            // Both edited copies are written only here, when the base class raises SaveChanges.
            _plugin.ComPort = ComPort;
            _plugin.BaudRate = BaudRate;
        }
    }
}
