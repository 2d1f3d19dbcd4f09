using System;
using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// One device per gateway channel; its serial number ends in "_" plus the channel number.
    /// </summary>
    public class ValtetraInputDevice: MeasurementDevice
    {
        private static Logger _logger = LogManager.GetLogger();

        public ValtetraInputDevice(ValtetraInputReceiver inputPlugin, string serialNumber)
            :base(inputPlugin, serialNumber)
        {
            _logger.Trace("ValtetraInputDevice Konstruktor. Receiver = {0}", inputPlugin);
            DeviceType = "Valtetra";
        }

        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate) 
        {
            _logger.Trace("ValtetraInputDevice SetConfigParameter. ({0})", parameterValueUpdate);
            // No device parameter is accepted; every update reports false.
            return false;              
        }
        
        protected override void RequestMeasurement() 
        {
            _logger.Trace("ValtetraInputDevice RequestMeasurement");
            //Parsen der letzten Ziffern vom String nach dem letzen '_'
            string channel_str = "";
            // Walks backwards from the last character and stops at the first '_', collecting the
            // digits after it, e.g. "ValtetraInput_0001_3" gives "3". The loop stops before index
            // 0, so the first character is never read.
            for (int i = SerialNumber.Length - 1; i > 0; i--)
            {
                char c = SerialNumber[i];
                if (c.Equals('_'))
                {
                    i = 0;
                }
                else
                {
                    channel_str = c + channel_str;
                }
            }
            //requesting Measurements
            try
            {
                // Conversion and native errors both land in the catch below and are only logged;
                // no data is sent then.
                double[] measurements = DcHiNetWrapper.GetCurrentMeasurement(Convert.ToInt32(channel_str));
                //fire the event
                NewData(measurements[0].ToString());
            }
            catch (Exception ex)
            {
                //error
                _logger.ErrorException(ex);
            }
        }
        
        protected override void OnResponseData(EventResponseData e)
        {
            _logger.Warn("ValtetraInputDevice OnResponseData nicht implementiert."); 
        }

        
    }
}
