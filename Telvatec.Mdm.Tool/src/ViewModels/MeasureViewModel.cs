/*
 * Displays the latest measurement. It subscribes to the shared Database's NewMeasureData event,
 * copies the value, serial number and input id into bindable properties, looks up the device name
 * and can play a notification sound. Each property raises a change notification only when its
 * value actually changes.
 */
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.Properties;
using System;
using System.Media;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class MeasureViewModel : ViewModelBase
    {
        private string _data;
        private string _serialnumber;
        private string _devicename;
        private string _plugin;
        private SoundPlayer _notificationSoundPlayer;

        public MeasureViewModel()
        {
            Database.Instance.NewMeasureData += UpdateData;

            // If building the player fails, the exception is swallowed and the player stays null,
            // which the null-conditional call in PlaySound allows for.
            try
            {
                _notificationSoundPlayer = new SoundPlayer(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\sounds\NewMeasure.wav");
            }
            catch 
            {
            }           
        }

        void UpdateData(object sender, EventMeasureData e)
        {
            this.MeasureData = e.MeasureData;
            this.SerialNumber = e.Serialnumber;
            this.Plugin = e.InputId;

            try
            {
                // If the input or serial number is not found, DeviceName is emptied.
                this.DeviceName = Database.Instance.InputModelList[Plugin].Devices[SerialNumber].Name;
            }
            catch
            {
                // The catch is unfiltered, so any other failure during the two indexer lookups
                // also empties the name.
                this.DeviceName = "";
            }
          
            // The sound plays only after all four properties have been updated.
            PlaySound();
        }

        private void PlaySound()
        {
            if (Settings.Default.PlaySoundOnNewValue)
            {
                try
                {
                    // PlaySync blocks the calling thread until playback ends, so UpdateData does
                    // not return before the sound finishes; playback errors are ignored.
                    _notificationSoundPlayer?.PlaySync();
                }
                catch
                {
                }
            }
        }

        public string MeasureData
        {
            get
            {
                return _data;
            }
            private set
            {
                // The setters are private, so these values change only through UpdateData.
                if (value == _data)
                    return;

                _data = value;
                OnPropertyChanged("MeasureData");
            }
        }

        public string SerialNumber
        {
            get
            {
                return _serialnumber;
            }
            private set
            {
                if (value == _serialnumber)
                    return;

                _serialnumber = value;
                OnPropertyChanged("SerialNumber");
            }
        }

        public string DeviceName
        {
            get
            {
                return _devicename;
            }
            private set
            {
                if (value == _devicename)
                    return;

                _devicename = value;
                OnPropertyChanged("DeviceName");
            }
        }

        public string Plugin
        {
            get
            {
                return _plugin;
            }
            private set
            {
                if (value == _plugin)
                    return;

                _plugin = value;
                OnPropertyChanged("Plugin");
            }
        }
    }
}
