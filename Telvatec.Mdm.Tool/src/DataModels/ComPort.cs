/*
 * Describes one serial port by its port name and a display name, raising property-change
 * notifications through the view-model base so bound views update, with equality on both names and
 * hashing on the port name.
 */
using System;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.DataModels
{
    public class ComPort : ViewModelBase
    {
        private string _portName;
        public string PortName 
        { 
            get { return _portName; } 
            set
            {
                
                _portName = value;
                OnPropertyChanged("PortName");
            }
        }

        private string _friendlyName;
        public string FriendlyName 
        { 
            get { return _friendlyName; } 
            set
            {
                _friendlyName = value;
                OnPropertyChanged("FriendlyName");
            }
        }

        public ComPort(string portName, string friendlyName)
        {
            PortName = portName;
            FriendlyName = friendlyName;
        }

        /// <summary>
        /// Equal only when both names match; the hash comparison first rejects ports whose port
        /// names hash differently.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool equal = false;
            ComPort other = obj as ComPort;
            if (other != null && this.GetHashCode() == obj.GetHashCode())
            {
                equal = PortName.Equals(other.PortName) && FriendlyName.Equals(other.FriendlyName);
            }
            return equal;
        }

        /// <summary>
        /// Example: "COM3" with "USB Serial" gives "COM3: USB Serial".
        /// </summary>
        public override string ToString()
        {
            return PortName + ": " + FriendlyName;
        }

        /// <summary>
        /// Hashes only the port name, so ports that Equals accepts always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return PortName.GetHashCode();
        }
    }
}
