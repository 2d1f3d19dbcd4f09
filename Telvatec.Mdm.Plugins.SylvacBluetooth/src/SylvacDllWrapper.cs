/*
 * Wraps the functions of the native Sylvac instruments library through P/Invoke and turns its
 * single message callback into .NET events. Init hands the native side a callback and only starts
 * initialization, since IsInitialized turns true once that callback later receives an EndInit
 * message. Until then, and after Quit, almost every wrapper method either throws, returns 0 or an
 * empty string, or only logs an error. Callers therefore have to call Init, wait for EndInit, and
 * only then scan, query, connect, send commands or disconnect.
 */
using System;
using System.Runtime.InteropServices;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
	public class SylvacDllWrapper
	{
		/// <summary>
		/// Static, so one logger is shared by every wrapper instance and by the callback.
		/// </summary>
		private static Logger _logger = LogManager.GetLogger();
		/// <summary>
		/// Callback Methode zum Empfangen der Informationen aus Sylvac.dll
		/// </summary>
		/// <param name="arg1">SerienNr oder Empfangene Werte</param>
		/// <param name="arg2">SerienNr</param>
		/// <param name="data">TypeData </param>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate void SylvacMessageCallback([MarshalAs(UnmanagedType.BStr)]string arg1, [MarshalAs(UnmanagedType.BStr)]string arg2, TypeData data);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern int SY_getNumberDeviceConnected();

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_getDeviceInfo(uint indexNumber, ref DeviceInfo device);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_runAScan(TypeScan typeScan, [MarshalAs(UnmanagedType.BStr)]string arg, uint deviceNumber);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_quit();

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern bool SY_sendCmd([MarshalAs(UnmanagedType.BStr)]string cmd, ref DeviceInfo device, int instrNumber = -1);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		[return: MarshalAs(UnmanagedType.BStr)]
		private static extern string SY_getDLLVersion();

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_init([MarshalAs(UnmanagedType.FunctionPtr)]SylvacMessageCallback functionCallback, TypeDecimalSeparator typeDecimal);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern bool SY_connectInstr(uint dongleNumber, uint instrNumber);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_connectInstrWithoutDiscoverService(uint dongleNumber, uint instrNumber, ushort writeHandle);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_disconnect(ref DeviceInfo device);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_disconnectInstr(uint dongleNumber, uint instrNumber, bool withRST);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		[return: MarshalAs(UnmanagedType.BStr)]
		private static extern string SY_toString(uint deviceNumber);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern int SY_getNumberInstrFound(uint dongleNumber);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern int SY_getNumberInstrConnectedByDongle(uint dongleNumber);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern bool SY_getBTInstrFromDongle(uint dongleNumber, int indexInstr, ref BtInstrument instr);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern bool SY_getFoundBTInstr(uint dongleNumber, int indexInstr, ref BtInstrument instr);

        [DllImport("SylvacInstrumentsCommunicationdll.dll")]
        private static extern bool SY_changeParamCommunication(ref DeviceInfo device, ParamBaudRate baudRate, ParamByteSize byteSize, ParamParity parity, ParamStopBit stopBits);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_resetDongle(uint dongleNumber);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_stopScan(uint dongleNumber);

        [DllImport("SylvacInstrumentsCommunicationdll.dll")]
        private static extern void SY_deleteBond(uint dongleNumber, ushort bond);

		[DllImport("SylvacInstrumentsCommunicationdll.dll")]
		private static extern void SY_clearFoundInstrList(uint dongleNumber);

		/// <summary>
		/// Holds the delegate that was marshalled to SY_init. Keeping it in an instance field keeps
		/// it reachable for the garbage collector, so the function pointer the native side stores
		/// stays valid as long as this wrapper lives.
		/// </summary>
		private SylvacMessageCallback _sylvacCallback;
		private object _lockInitialize = new object();

		public SylvacDllWrapper()
		{
			// Created once per instance, so repeated Init calls always pass the same delegate.
			_sylvacCallback = SylvacCallback;
		}

		#region Events
		public event EventHandler<DeviceEventArgs> NewDevice;
		public event EventHandler<DeviceEventArgs> RemoveDevice;
		public event EventHandler<DeviceEventArgs> InfoMessage;

		public event EventHandler<SerialNumberEventArgs> ConnectSuccess;
		public event EventHandler<SerialNumberEventArgs> ConnectFail;
		public event EventHandler<SerialNumberEventArgs> Disconnected;
		public event EventHandler<SerialNumberEventArgs> DesiredDisconnected;
		public event EventHandler EndInit;

		public event EventHandler<MeasurementEventArgs> DataMessage;
		public event EventHandler<SerialNumberEventArgs> FoundInstrument;

		public event EventHandler<DeviceEventArgs> ScanStop;
		public event EventHandler<DeviceEventArgs> ScanStart;
		public event EventHandler<DeviceEventArgs> Error;
		#endregion

		/// <summary>
		/// Every native message arrives here, possibly on a thread owned by the native library, and
		/// handlers run on that same thread.
		/// </summary>
		private void SylvacCallback(string arg1, string arg2, TypeData data)
		{
			// Once initialized, each TypeData value is mapped to exactly one event, and values
			// without a case are only traced.
			if (IsInitialized)
			{
				_logger.Trace("SylvacCallback({0}, {1}, {2})", arg1, arg2, data.ToString());
				switch (data)
				{
					case TypeData.InfoMessage:
						// DeviceEventArgs takes arg2 first and arg1 second, the reverse of
						// SerialNumberEventArgs below; keep that order when adding cases.
						InfoMessage?.Invoke(this, new DeviceEventArgs(arg2, arg1));
						break;
					case TypeData.DataMessage:
						DataMessage?.Invoke(this, new MeasurementEventArgs(arg2, arg1));
						break;
					case TypeData.NewDevice:
						// Device-level notifications only carry arg2, and the second argument is
						// filled with an empty string.
						NewDevice?.Invoke(this, new DeviceEventArgs(arg2, ""));
						break;
					case TypeData.RemoveDevice:
						RemoveDevice?.Invoke(this, new DeviceEventArgs(arg2, ""));
						break;
					case TypeData.FoundInstrument:
						FoundInstrument?.Invoke(this, new SerialNumberEventArgs(arg1, arg2));
						break;
					case TypeData.ConnectSuccess:
						ConnectSuccess?.Invoke(this, new SerialNumberEventArgs(arg1, arg2));
						break;
					case TypeData.ConnectFail:
						ConnectFail?.Invoke(this, new SerialNumberEventArgs(arg1, arg2));
						break;
					case TypeData.DisconnectEvent:
						Disconnected?.Invoke(this, new SerialNumberEventArgs(arg1, arg2));
						break;
					// The enum member is spelled DesiredDisconnectEevent; it raises
					// DesiredDisconnected, separate from the plain DisconnectEvent case.
					case TypeData.DesiredDisconnectEevent:
						DesiredDisconnected?.Invoke(this, new SerialNumberEventArgs(arg1, arg2));
						break;
					case TypeData.ScanStart:
						ScanStart?.Invoke(this, new DeviceEventArgs(arg2, ""));
						break;
					case TypeData.ScanStop:
						ScanStop?.Invoke(this, new DeviceEventArgs(arg2, ""));
						break;
					case TypeData.EndInit:
						EndInit?.Invoke(this, EventArgs.Empty);
						break;
					case TypeData.Error:
						// Errors are logged at warning level before being raised, so they are
						// recorded even with no subscriber.
						_logger.Warn("SylvacWrapperError: {0} , {1}", arg1, arg2);
						Error?.Invoke(this, new DeviceEventArgs(arg2, arg1));
						break;
				}
			}
			else
			{
				// Before initialization, every message except EndInit is only traced and dropped,
				// so no NewDevice, DataMessage or Error events can reach subscribers yet.
				_logger.Trace("SylvacCallback Not Initialized ({0}, {1}, {2})", arg1, arg2, data.ToString());
				switch (data)
				{
					case TypeData.EndInit:
						// The flag is set before EndInit is raised, so handlers of EndInit can
						// already call the gated wrapper methods.
						IsInitialized = true;
						EndInit?.Invoke(this, EventArgs.Empty);
						break;
				}
			}
		}

		/// <summary>
		/// Written only by the callback (true on EndInit) and by Quit (false), and read by all
		/// gated methods.
		/// </summary>
		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Returns right after SY_init, before EndInit has arrived. A second call made before
		/// EndInit still sees the flag false and calls SY_init again.
		/// </summary>
		public void Init(TypeDecimalSeparator typeDecimal)
		{
			if (!IsInitialized)
			{
				SY_init(_sylvacCallback, typeDecimal);
			}
		}

		public void Quit()
		{
			// After Quit the flag is false, so later native messages are dropped again until
			// another EndInit.
			if (IsInitialized)
			{
				SY_quit();
				IsInitialized = false;
			}
		}

		public void RunAScan(uint dongleNumber, int milliseconds)
		{
			_logger.Trace("RunAScan for {0} ms, donglenumber: {1}", milliseconds, dongleNumber);
			if(IsInitialized)
			{
				// The duration is passed as text, for example 5000 becomes "5000", together with
				// TypeScan.SCAN_DURING_TIME.
				SY_runAScan(TypeScan.SCAN_DURING_TIME, milliseconds.ToString(), dongleNumber);
				return;
			}
			_logger.Error("RunAScan Error. Dll is not initialized!");
			// Scanning before initialization throws, unlike the connect and disconnect methods,
			// which only log.
			throw new Exception("Sylvac dll is not initialized!");
		}

		public void StopScan(uint dongleNumber)
		{
			_logger.Trace("StopScan");
			if (IsInitialized)
			{
				SY_stopScan(dongleNumber);
				return;
			}
			_logger.Error("StopScan Error. Dll is not initialized!");
			throw new Exception("Sylvac dll is not initialized!");
		}

		/// <summary>
		/// When not initialized this returns 0, the same value as a real count of zero; only the
		/// error log tells the two apart.
		/// </summary>
		public int GetNumberDeviceConnected()
		{
			_logger.Trace("GetNumberDeviceConnected");
			if (IsInitialized)
			{
				return SY_getNumberDeviceConnected();
			}
			_logger.Error("GetNumberDeviceConnected Error. Dll is not initialized!");
			return 0;
		}

		/// <summary>
		/// The native call fills the struct passed by reference; a default DeviceInfo is allocated
		/// first to receive it.
		/// </summary>
		internal DeviceInfo GetDeviceInfo(uint index)
		{
			_logger.Trace("GetDeviceInfo");
			if (IsInitialized)
			{
				DeviceInfo device = new DeviceInfo();
				SY_getDeviceInfo(index, ref device);
				return device;
			}
			_logger.Error("GetDeviceInfo Error. Dll is not initialized!");
			throw new Exception("Sylvac dll is not initialized!");
		}

		public int GetNumberInstrFound(uint dongleNumber)
		{
			_logger.Trace("GetNumberInstrFound");
			if (IsInitialized)
			{
				return SY_getNumberInstrFound(dongleNumber);
			}
			_logger.Error("GetNumberInstrFound Error. Dll is not initialized!");
			return 0;
		}

		/// <summary>
		/// A false result from the native lookup is turned into an exception, and so is a missing
		/// initialization.
		/// </summary>
		public BtInstrument GetFoundBtInstrument(uint dongleNumber, int index)
		{
			_logger.Trace("GetFoundBtInstrument");
			if (IsInitialized)
			{
				BtInstrument instrument = new BtInstrument();
				if (SY_getFoundBTInstr(dongleNumber, index, ref instrument))
					return instrument;
				else
				{
					_logger.Error("SyGetFoundBTInstr Error");
                    throw new Exception("SyGetFoundBTInstr Error");
				}
			}
			_logger.Error("GetFoundBtInstrument Error. Dll is not initialized!");
			throw new Exception("Sylvac dll is not initialized!");
		}

		/// <summary>
		/// Like the other count methods, this returns 0 when not initialized instead of throwing.
		/// </summary>
		public int GetNumberInstrConnectedByDongle(uint dongleNumber)
		{
			_logger.Trace("GetNumberInstrConnectedByDongle");
			if (IsInitialized)
			{
				return SY_getNumberInstrConnectedByDongle(dongleNumber);
			}
			_logger.Error("GetNumberInstrConnectedByDongle Error. Dll is not initialized!");
			return 0;
		}

		/// <summary>
		/// Reads entries from the dongle's connected list, while GetFoundBtInstrument reads from
		/// the list filled by scanning.
		/// </summary>
		public BtInstrument GetBtInstrumentFromDongle(uint dongleNumber, int index)
		{
			_logger.Trace("GetBtInstrumentFromDongle");
			if (IsInitialized)
			{
				BtInstrument instrument = new BtInstrument();
				if (SY_getBTInstrFromDongle(dongleNumber, index, ref instrument))
					return instrument;
				else
				{
					_logger.Error("SyGetBTInstrFromDongle Error");
					throw new Exception("SyGetBTInstrFromDongle Error");
				}
			}
			_logger.Error("GetBtInstrumentFromDongle Error. Dll is not initialized!");
			throw new Exception("Sylvac dll is not initialized!");
		}

		/// <summary>
		/// The bool returned by SY_connectInstr is not checked, and the uninitialized case is only
		/// logged.
		/// </summary>
		public void ConnectInstr(uint dongleNumber, uint instrumentNumber)
		{
			_logger.Trace("ConnectInstr");
			if (IsInitialized)
			{
				SY_connectInstr(dongleNumber, instrumentNumber);
				return;
			}
			_logger.Error("ConnectInstr Error. Dll is not initialized!");
		}

        /// <summary>
        /// Passes the caller's write handle straight to the native connect that skips service
        /// discovery.
        /// </summary>
        public void ConnectInstrWithoutDiscover(uint dongleNumber, uint instrumentNumber, ushort writeHandle)
        {
            _logger.Trace("ConnectInstrWithoutDiscover");
            if (IsInitialized)
            {
                SY_connectInstrWithoutDiscoverService(dongleNumber, instrumentNumber, writeHandle);
                return;
            }
            _logger.Error("ConnectInstrWithoutDiscover Error. Dll is not initialized!");
        }

        /// <summary>
        /// The device struct is passed by reference, so the native call can change the caller's
        /// copy. The default instrument number -1 is forwarded unchanged, and the bool result is
        /// not returned.
        /// </summary>
        public void SendCommand(string command, ref DeviceInfo device, int instrumentNumber = -1)
		{
			_logger.Trace("SendCommand");
			if (IsInitialized)
			{
				SY_sendCmd(command, ref device, instrumentNumber);
				return;
			}
			_logger.Error("SendCommand Error. Dll is not initialized!");
		}

		public void ResetDongle(uint dongleNumber)
		{
			_logger.Trace("ResetDongle");
			if (IsInitialized)
			{
				SY_resetDongle(dongleNumber);
				return;
			}
			_logger.Error("ResetDongle Error. Dll is not initialized!");
		}

		/// <summary>
		/// Returns an empty string without logging when not initialized.
		/// </summary>
		public string DeviceToString(uint deviceNumber)
		{
			_logger.Trace("DeviceToString");
			if (IsInitialized)
			{
				return SY_toString(deviceNumber);
			}
			else
			{
				return "";
			}
		}

		public void DisconnectInstr(uint dongleNumber, uint instrumentNumber)
		{
			_logger.Trace("DisconnectInstr");
			if (IsInitialized)
			{
				// withRST is always passed as false from this wrapper.
				SY_disconnectInstr(dongleNumber, instrumentNumber, false);
				return;
			}
			_logger.Error("DisconnectInstr Error. Dll is not initialized!");
		}

        /// <summary>
        /// Takes the device by reference, like SendCommand, so the native side can change the
        /// caller's struct.
        /// </summary>
        public void Disconnect(ref DeviceInfo device)
        {
            _logger.Trace("Disconnect");
            if (IsInitialized)
            {
                SY_disconnect(ref device);
                return;
            }
            _logger.Error("Disconnect Error. Dll is not initialized!");
        }

        /// <summary>
        /// The bond value is forwarded unchanged, and nothing is returned to the caller.
        /// </summary>
        public void DeleteBonding(uint dongleNumber, ushort bond)
		{
			_logger.Trace("DeleteBonding");
			if (IsInitialized)
			{
				SY_deleteBond(dongleNumber, bond);
				return;
			}
			_logger.Error("DeleteBonding Error. Dll is not initialized!");
		}

		/// <summary>
		/// The uninitialized case is only logged and does not throw.
		/// </summary>
		public void ClearFoundInstrList(uint dongleNumber)
		{
			_logger.Trace("ClearFoundInstrList");
			if (IsInitialized)
			{
				SY_clearFoundInstrList(dongleNumber);
				return;
			}
			_logger.Error("ClearFoundInstrList Error. Dll is not initialized!");
		}

		/// <summary>
		/// The only method that is not gated on IsInitialized, so it can be called before Init.
		/// </summary>
		public string GetDllVersion()
		{
			return SY_getDLLVersion();
		}
	}
}
