/*
 * Wraps one wireless gauge on the MWL native layer, keeping its settings and the id returned by
 * MwlWrapper.Open in a single MwlDevice record. OpenConnection opens the device and registers
 * DataCallback for that id. CloseConnection closes it, unregisters the callback and puts the id
 * back to -1. Readings that arrive in DataCallback are handed to InputBase.FireNewMeasureDataEvent
 * as text, and RequestMeasurement asks the layer to send one. A ManualResetEvent makes an open
 * wait until a close in progress has finished.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using System.Threading;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;


namespace Telvatec.Mdm.Plugins
{
    public class MahrIntegratedWirelessDevice : MeasurementDevice
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Kept in a field so the same delegate instance is given to both register and unregister,
        /// and stays referenced while the native layer may call it.
        /// </summary>
        private MwlDataCallbackDelegate _dataCallbackDelegate;
        private MwlDevice _mwlDevice;

        /// <summary>
        /// Starts signalled so the first OpenConnection does not block; CloseConnection resets it
        /// at its start and sets it again at its end.
        /// </summary>
        private ManualResetEvent _waitCloseHandle;

        public MahrIntegratedWirelessDevice(MahrIntegratedWirelessReceiver inputPlugin, string serialNumber)
            : base(inputPlugin, serialNumber)
        {
            _waitCloseHandle = new ManualResetEvent(true);

            _dataCallbackDelegate = new MwlDataCallbackDelegate(DataCallback);
            // DeviceId starts at -1, the same value CloseConnection restores; Open fills in the
            // real id through the ref parameter.
            _mwlDevice = new MwlDevice()
            {
                DeviceId = -1,
                DeviceNo = 0,
                Eco = false,
                Pairing = false,
                TimeOut = 0
            };
        }

        public int DeviceId { get { return _mwlDevice.DeviceId; } }

        public int DeviceNumber { get { return _mwlDevice.DeviceNo; } set { _mwlDevice.DeviceNo = value; } }

        /// <summary>
        /// Setting the type also sets the base DeviceType string to the enum member's name.
        /// </summary>
        public MwlDeviceEnum MahrType { get { return (MwlDeviceEnum)_mwlDevice.DeviceTypeId; } set { _mwlDevice.DeviceTypeId = (int)value; DeviceType = value.ToString(); } }

        public int FreqId { get { return _mwlDevice.FreqId; } set { _mwlDevice.FreqId = value; } }

        public bool EcoMode { get { return _mwlDevice.Eco; } set { _mwlDevice.Eco = value; } }

        public bool Pairing { get { return _mwlDevice.Pairing; } set { _mwlDevice.Pairing = value; } }

        public void OpenConnection()
        {

            _logger.Trace("OpenConnection");
            // Blocks while a CloseConnection on another thread is between its Reset and its final
            // Set.
            _waitCloseHandle.WaitOne();
            MwlReturnCodes resultCode = MwlWrapper.Open(ref _mwlDevice);
            if (resultCode != MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Error("MwlOpen failed with: {0}", resultCode);
            }
            else
            {
                _logger.Trace("MwlOpen success deviceId: {0}, deviceNo: {1}", _mwlDevice.DeviceId, _mwlDevice.DeviceNo);
            }

            // The callback is registered for exactly one id, this device's current DeviceId, so
            // the count argument is 1.
            int[] deviceIds = { DeviceId };
            resultCode = MwlWrapper.RegisterDataCallback(_dataCallbackDelegate, 1, deviceIds, IntPtr.Zero);
            if (resultCode != MwlReturnCodes.MCI_SUCCESS)
                _logger.Error("MwlRegisterDataCallback failed with: {0}", resultCode);
            else
                _logger.Trace("MwlRegisterDataCallback success");
        }

        public void CloseConnection()
        {
            _waitCloseHandle.Reset();
            _logger.Trace("CloseConnection");
            MwlReturnCodes resultCode = MwlWrapper.Close(DeviceId);
            if (resultCode != MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Error("MwlClose failed with: {0}", resultCode);
            }
            // Cleared whatever Close returned, so GetMeasureData stops sending requests.
            Connected = false;

            resultCode = MwlWrapper.UnregisterDataCallback(_dataCallbackDelegate);
            _logger.Trace("MwlUnregisterDataCallback result: {0}",resultCode);
            if (resultCode != MwlReturnCodes.MCI_SUCCESS)
            {
                _logger.Error("MwlUnregisterDataCallback failed with: {0}", resultCode);
            }
            _mwlDevice.DeviceId = -1;
            // Pauses 50 ms after the id is reset before releasing any OpenConnection waiting on
            // the handle.
            Thread.Sleep(50);
            _waitCloseHandle.Set();
        }

        /// <summary>
        /// Handles only "isActive", and reports it as handled even when InputBase is inactive and
        /// nothing is done; any other parameter returns false. A first value of "true" in any case
        /// opens; any other value closes.
        /// </summary>
        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            if (parameterValueUpdate.Parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                if (InputBase.IsActive)
                {
                    if(parameterValueUpdate.Value[0].Equals("true",StringComparison.OrdinalIgnoreCase))
                          OpenConnection();
                    else
                        CloseConnection();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called by the native layer; forwards only a single value for a single device whose id
        /// equals this device's DeviceId. The number is formatted with the current culture, so 12.5
        /// becomes "12,5" under a German culture.
        /// </summary>
        public void DataCallback(int numDevices, int[] deviceIds, double[] data,IntPtr context)
        {
            _logger.Trace("DataCallback numDevices: {0}", numDevices);

            if (numDevices == 1 && deviceIds.Length == 1 && deviceIds[0] == DeviceId && data.Length == 1)
            {
                string measValue = data[0].ToString();
                InputBase.FireNewMeasureDataEvent(SerialNumber, measValue);
            }
        }

        /// <summary>
        /// Sends a request only when connected; the reading comes back later through DataCallback,
        /// not from this method.
        /// </summary>
        public void GetMeasureData()
        {
            if (!Connected)
                return;
            MwlReturnCodes resultCode = MwlWrapper.RequestData(DeviceId);
            if (resultCode != MwlReturnCodes.MCI_SUCCESS)
                _logger.Error("MwlRequestData failed with: {0}", resultCode);
        }

        protected override void OnResponseData(EventResponseData e)
        {
            _logger.Warn("MahrIntegratedWirelessDevice OnResponseData nicht implementiert.");
        }

        protected override void RequestMeasurement()
        {
            _logger.Trace("MahrIntegratedWirelessDevice RequestMeasurement");
            GetMeasureData();
        }
    }
}
