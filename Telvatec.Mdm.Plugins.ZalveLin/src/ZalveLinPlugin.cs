/*
 * Sends measurement data to a serial FTDI adapter found by its description, and reads
 * carriage-return-terminated text back from it. InitializeOutput creates the driver object and
 * scans at once. A one-shot 3-second timer then repeats the scan while the search flag stays set.
 * When a matching adapter is found, ConnectValtetra opens it by serial number, configures it and
 * starts a background worker that splits incoming text into lines for IncomingData. SendData
 * writes under a lock; a failed write closes the handle and re-arms the timer so the scan runs
 * again. ShutDownOutput clears the flag under the timer lock, stops the timer and closes the
 * device, which also ends the worker loop.
 */
using System.Threading;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using FTD2XX_NET;
using System;
using System.ComponentModel;
using System.Timers;
using FTDIDevice = Telvatec.Common.Serial.FtdiReceiver.FTDIDevice;

namespace Telvatec.Mdm.Plugins
{
    public class ZalveLinPlugin : OutputBase
    {
        private FTDI _ftdiDevice;
        private FTDIDevice _valtetraDevice;
        /// <summary>
        /// Both locks are static, so every instance of the plugin shares them and their writes and
        /// receives are serialized together.
        /// </summary>
        private static object _lockReceiver = new object();
        private static object _writeFTDILock = new object();
        private ManualResetEvent _eventHandle;
        private BackgroundWorker _worker;
        /// <summary>
        /// Read and written only while holding the lock on the timer, except the first set in
        /// InitializeOutput, which runs before the timer is first enabled.
        /// </summary>
        private bool _searching;

        private static Logger _logger = LogManager.GetLogger();

        private System.Timers.Timer _findValtetraFtdiTimer;

        /// <summary>
        /// The id given to the base constructor is replaced below by a fixed Id. The timer fires
        /// once, 3000 ms after each enable.
        /// </summary>
        public ZalveLinPlugin(string id) : base(id)
        {
            _findValtetraFtdiTimer = new System.Timers.Timer(3000);
            _findValtetraFtdiTimer.AutoReset = false;
            _findValtetraFtdiTimer.Elapsed += FindValtetraFtdiTimer_Elapsed;
            Id = "Valtetra_0001";
            Name = "Valtetra";
            AutoResponse = AutoResponseMode.OnlyResponse;
            IsActive = true;
        }
        
        /// <summary>
        /// The timer has AutoReset off, so it is re-armed only after the scan finishes, and only
        /// until the output is shut down. A slow scan therefore never overlaps the next one, and
        /// ShutDownOutput waits for a running scan, so none opens the device after it.
        /// </summary>
        private void FindValtetraFtdiTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_findValtetraFtdiTimer)
            {
                if (_searching)
                {
                    FindValtetraFTDI();
                    _findValtetraFtdiTimer.Enabled = IsActive;
                }
            }
        }
        
        #region overrides
        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            return false;
        }

        protected override void NewMeasureData(EventMeasureData e)
        {
            // Each value is framed with a "01 " prefix and a carriage return, so a value of 42 is
            // sent as "01 42\r".
            SendData($"01 {e.MeasureData}\r");

        }

        protected override void ClientConnected(bool connected)
        {
            
        }

        /// <summary>
        /// Clearing the flag inside the lock makes a scan that fires later do nothing. Closing the
        /// device makes the worker's loop condition false, so the worker stops.
        /// </summary>
        public override void ShutDownOutput()
        {
            lock (_findValtetraFtdiTimer)
            {
                _searching = false;
            }
            _findValtetraFtdiTimer.Enabled = false;
            if (_ftdiDevice.IsOpen)
            {
                _ftdiDevice.Close();
            }
        }

        public override void InitializeOutput()
        {
            // The flag is set before the first scan so timer ticks after this call keep scanning.
            // The timer is enabled only after the immediate scan, so the next scan comes about 3 s
            // later.
            _searching = true;
            _ftdiDevice = new FTDI();
            FindValtetraFTDI();
            _findValtetraFtdiTimer.Enabled = true;
        }

        protected override void SavePluginSettings()
        {
           
        }

        private void FindValtetraFTDI()
        {
            _logger.Trace("FindValtetraFTDI()");
            try
            {
                // Get the list of FTDI devices connected to the machine
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[255];
                if (_ftdiDevice.GetDeviceList(ftdiDeviceList) == FTDI.FT_STATUS.FT_OK)
                {
                    // This flag is true while no receiver has been found. Only then is a leftover
                    // open handle closed below.
                    bool valtetraNotFound = true;
                    foreach (var device in ftdiDeviceList)
                    {
                        if (device != null && !device.SerialNumber.Equals(""))
                        {
                            FTDIDevice ftdiDev = new FTDIDevice();
                            ftdiDev.FTDIDescription = device.Description;
                            ftdiDev.FTDISerialNumber = device.SerialNumber;
                            ftdiDev.FTDIId = device.ID.ToString();
                            ftdiDev.FTDILocId = device.LocId.ToString();
                            ftdiDev.FTDIftHandle = device.ftHandle.ToString();
                            ftdiDev.FTDIType = device.Type.ToString();
                            ftdiDev.FTDIFlags = device.Flags.ToString();
                            _logger.Debug("New FTDI found {0} {1}", device.Description, device.SerialNumber);
                            // The description must contain all three words, in any letter case.
                            // Only the first matching adapter is used, because the loop breaks
                            // after it.
                            if (ftdiDev.FTDIDescription.ToLower().Contains("valtetra") && ftdiDev.FTDIDescription.ToLower().Contains("input") && ftdiDev.FTDIDescription.ToLower().Contains("blue-dat"))
                            {
                                valtetraNotFound = false;
                                _logger.Info("Valtetra Device found: {0}", ftdiDev.FTDIDescription);
                                _valtetraDevice = ftdiDev;
                                ConnectValtetra();
                                break;
                            }
                        }
                    }
                    if (valtetraNotFound && _ftdiDevice != null && _ftdiDevice.IsOpen)
                    {
                        _ftdiDevice.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the timer callback still re-arms the
                // timer and the scan is retried.
                _logger.WarningException(e, "Cannot search Valtetra FTDI");
            }
        }

        #endregion

        /// <summary>
        /// A failed open returns without error, and the next timer scan tries again.
        /// </summary>
        public void ConnectValtetra()
        {
            // An adapter already open is kept: its worker still reads it.
            if (_ftdiDevice.IsOpen)
            {
                return;
            }

            if (_ftdiDevice.OpenBySerialNumber(_valtetraDevice.FTDISerialNumber) != FTDI.FT_STATUS.FT_OK)
            {
                return;
            }

            _ftdiDevice.SetDTR(true);
            _ftdiDevice.SetFlowControl(0, 0, 0);
            // The link is 8 data bits, 1 stop bit, no parity and no flow control, at 4800 baud.
            _ftdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
            _ftdiDevice.SetBaudRate(4800);
            // A new event object is made for each connection, and the worker compares against it
            // to decide whether it is still current.
            _eventHandle = new ManualResetEvent(false);
            // The mask asks the driver to signal the event when characters are received; the worker
            // waits on this handle.
            _ftdiDevice.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, _eventHandle);
            _worker = new BackgroundWorker();
            _worker.DoWork += Worker_DoWork;
            _worker.RunWorkerAsync(_eventHandle);
            _logger.Debug("Valtetra connected");
        }

        private void SendData(string data)
        {
            _logger.Debug("SendData {0} from {1}", data, Id);
            lock (_writeFTDILock)
            {
                uint bytesWrote = 0;
                // The byte count passed to Write equals the string length, which matches only
                // while the text is single-byte.
                // After a failed write, the handle is closed and the search timer restarted so the
                // device is found again.
                if (_ftdiDevice.Write(data, data.Length, ref bytesWrote) != FTDI.FT_STATUS.FT_OK)
                {
                    try
                    {
                        _ftdiDevice.Close();
                        if (!_findValtetraFtdiTimer.Enabled)
                        {
                            _findValtetraFtdiTimer.Enabled = true;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.InfoException(e, "Error while Closing Valtetra FTDI");
                    }
                }
            }
        }

        private void IncomingData(string data)
        {
            _logger.Debug("incoming Data {0} in {1}", data, Id);
            lock (_lockReceiver)
            {
            }
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            uint ftdiBytesAvail = 0;
            uint bytesRead = 0;
            string data = "";
            // Each connection has its own event, so a worker whose device was closed and opened
            // again by a later connection stops and leaves the reading to that connection's worker.
            ManualResetEvent eventHandle = (ManualResetEvent)e.Argument;
            //Rx Stuff
            while (_ftdiDevice.IsOpen && eventHandle == _eventHandle)
            {
                if (eventHandle.WaitOne(200))
                {
                    // The event is manual-reset, so it is cleared by hand before draining.
                    // Otherwise WaitOne would return at once on every pass.
                    eventHandle.Reset();
                    // Reads repeat until the driver reports no bytes waiting, so data that arrives
                    // during a read is taken in the same wake-up.
                    while (_ftdiDevice.GetRxBytesAvailable(ref ftdiBytesAvail) == FTDI.FT_STATUS.FT_OK)
                    {
                        if (ftdiBytesAvail == 0) { break; }
                        byte[] rxData = new byte[ftdiBytesAvail];
                        if (_ftdiDevice.Read(rxData, ftdiBytesAvail, ref bytesRead) == FTDI.FT_STATUS.FT_OK)
                        {
                            if (ftdiBytesAvail != bytesRead)
                            {
                                _logger.Error("Data length error in infra-Dat Receiver {0}", Id);
                            }
                            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                            data += ascii.GetString(rxData);
                            // The buffer keeps any unterminated tail between reads. For example
                            // "12\r34\r5" splits into "12", "34" and "5". The first two go to
                            // IncomingData and "5" waits for more data. With "12\r" the split ends
                            // in an empty string, so the buffer is left empty.
                            var valtetraData = data.Split('\r');

                            if (valtetraData.Length > 1)
                            {
                                for (int i = 0; i < valtetraData.Length - 1; i++)
                                {
                                    IncomingData(valtetraData[i]);
                                }

                                data = valtetraData[valtetraData.Length - 1];
                            }
                        }
                    }
                }
            }
        }
    }
}
