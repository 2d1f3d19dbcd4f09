/*
 * Wraps the native Mwl.dll library through P/Invoke so managed code can initialize it, open
 * devices, request readings and receive message and data callbacks. The static IsInitialized flag
 * is shared process-wide and gates the public wrappers: until InitializeLibrary succeeds, each one
 * returns MWL_NOT_INITIALIZED (-100) without calling the library, and FreeLibrary clears the flag
 * again. Native int results are cast to MwlReturnCodes. The structs and delegates fix the memory
 * layout and calling convention the library is declared with, and the enums name its message IDs,
 * device types and result codes.
 */
using System.Runtime.InteropServices;
using System;
namespace Telvatec.Mdm.Plugins
{
    public static class MwlWrapper
    {
        /// <summary>
        /// Every import uses StdCall and SetLastError, so Marshal.GetLastWin32Error can be read
        /// right after a call; most are private and reached only through the guarded wrappers
        /// below.
        /// </summary>
        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlInitializeLibrary();
        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlInitializeLibraryForWinForms();

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlFreeLibrary();

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlGetVersion(ref MwlVersion version);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlOpen(ref MwlDevice device);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlClose(int deviceId);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlGetDevice(IntPtr device);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlRequestData(int deviceId);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwLReset(int deviceId);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlRegisterMsgCallback([MarshalAs(UnmanagedType.FunctionPtr)] MwlMsgCallbackDelegate functionCallback);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlUnregisterMsgCallback();

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlRegisterDataCallback([MarshalAs(UnmanagedType.FunctionPtr)] MwlDataCallbackDelegate functionCallback, int numDevices, int[] devNoArray, IntPtr context);

        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MwlUnregisterDataCallback([MarshalAs(UnmanagedType.FunctionPtr)] MwlDataCallbackDelegate functionCallback);

        /// <summary>
        /// Public and unguarded: it calls the library directly even when IsInitialized is false,
        /// and the string is marshalled as ANSI rather than Auto.
        /// </summary>
        [DllImport(@"Mwl.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int MwlGetLastMeasVal(int DeviceID, ref string Val);
		
		/// <summary>
		/// Process-wide state read by every guarded wrapper; only a successful InitializeLibrary
		/// sets it and FreeLibrary clears it.
		/// </summary>
		private static bool IsInitialized { get; set; }

        /// <summary>
        /// Safe to call repeatedly: once initialized, later calls return MCI_SUCCESS without
        /// calling the library again. On failure the flag stays false, so the next call retries.
        /// A forms application passes forWinForms to use the library's entry point for forms.
        /// </summary>
        public static MwlReturnCodes InitializeLibrary(bool forWinForms = false)
        {
            if (!IsInitialized)
            {
                var result = forWinForms ? MwlInitializeLibraryForWinForms() : MwlInitializeLibrary();
                if (result == (int)MwlReturnCodes.MCI_SUCCESS) { IsInitialized = true; }
                else { return (MwlReturnCodes)result; }
            }
            return MwlReturnCodes.MCI_SUCCESS;
        }

        /// <summary>
        /// The flag is cleared before the native free runs, so even if MwlFreeLibrary reports an
        /// error, later calls return MWL_NOT_INITIALIZED until InitializeLibrary succeeds again. A
        /// second FreeLibrary returns -100 without reaching the library.
        /// </summary>
        public static MwlReturnCodes FreeLibrary()
        {
            if (IsInitialized) { IsInitialized = false; return (MwlReturnCodes)MwlFreeLibrary(); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        /// <summary>
        /// Each wrapper from here on follows one pattern: forward to the library when initialized,
        /// otherwise return MWL_NOT_INITIALIZED. A native code with no enum member still passes
        /// through as its number, e.g. -7 becomes (MwlReturnCodes)-7.
        /// </summary>
        public static MwlReturnCodes GetVersion(ref MwlVersion version)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlGetVersion(ref version); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        /// <summary>
        /// The struct goes by reference and is marshalled in and out, so fields the library writes
        /// are copied back into the caller's device.
        /// </summary>
        public static MwlReturnCodes Open(ref MwlDevice device)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlOpen(ref device); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        public static MwlReturnCodes Close(int deviceId)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlClose(deviceId); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        public static MwlReturnCodes RequestData(int deviceId)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlRequestData(deviceId); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        public static MwlReturnCodes Reset(int deviceId)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwLReset(deviceId); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        /// <summary>
        /// The marshaller only keeps the delegate alive for the call itself, so the caller must
        /// hold a reference for as long as it stays registered, or the garbage collector may free
        /// it while the library can still invoke it.
        /// </summary>
        public static MwlReturnCodes RegisterMsgCallback(MwlMsgCallbackDelegate msgCallbackDelegate)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlRegisterMsgCallback(msgCallbackDelegate); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        public static MwlReturnCodes UnregisterMsgCallback()
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlUnregisterMsgCallback(); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        /// <summary>
        /// The int array is passed as a pointer to its first element, so numDevices must not exceed
        /// devNoArray.Length; the same delegate lifetime rule as RegisterMsgCallback applies.
        /// </summary>
        public static MwlReturnCodes RegisterDataCallback(MwlDataCallbackDelegate dataCallbackDelagte, int numDevices, int[] devNoArray, IntPtr context)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlRegisterDataCallback(dataCallbackDelagte, numDevices, devNoArray, context); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }

        /// <summary>
        /// Takes the delegate as an argument, so the caller should pass the same instance it
        /// registered.
        /// </summary>
        public static MwlReturnCodes UnregisterDataCallback(MwlDataCallbackDelegate dataCallbackDelagte)
        {
            if (IsInitialized) { return (MwlReturnCodes)MwlUnregisterDataCallback(dataCallbackDelagte); }
            else { return MwlReturnCodes.MWL_NOT_INITIALIZED; }
        }
    }

    /// <summary>
    /// Four sequential 32-bit integers, 16 bytes in all, filled by GetVersion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MwlVersion
    {
        public Int32 major;
        public Int32 minor;
        public Int32 micro;
        public Int32 nano;
    }

    /// <summary>
    /// Field order and sizes must match the native structure exactly, since sequential layout maps
    /// each field by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MwlDevice
    {
        public Int32 DeviceId;
        public Int32 DeviceNo;

        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL, not a 1-byte bool, which keeps later field offsets
        /// aligned with the native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean Eco;

        public Int32 FreqId;
        public Int32 DeviceTypeId;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean Pairing;

        public UInt32 TimeOut;

        /// <summary>
        /// An inline fixed-size character buffer of 8, not a pointer; longer strings are truncated
        /// when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public String PartNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public String Serialnumber;
    }

    /// <summary>
    /// StdCall must match the convention the library uses to call back, or the stack is unbalanced
    /// on return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void MwlMsgCallbackDelegate(Int32 messageId, Int32 deviceId, Int32 parameter);

    /// <summary>
    /// The arrays are sized by numDevices (SizeParamIndex 0), so each holds an entry per device.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void MwlDataCallbackDelegate(Int32 numDevices, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] deviceIds, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] double[] data, IntPtr context);

    /// <summary>
    /// Seven consecutive IDs from 0x7e9 to 0x7ef.
    /// </summary>
    public enum MwlMessageIdEnum
    {
        WM_MarWL_Tick = 0x7e9,
        WM_MarWL_UsbStickCountChanged = 0x7ea,
        WM_MarWL_DeviceOpened = 0x7eb,
        WM_MarWL_DeviceConnected = 0x7ec,
        WM_MarWL_NewMeasVal = 0x7ed,
        WM_MarWL_Id = 0x7ee,
        WM_MarWL_NoRequestAnswer = 0x7ef,
    }

    public enum MwlDeviceEnum
    {
        MarCator1087Ri = 1,
        MarCator1087BRi = 2,
        MarCator1086Ri = 3,
        MarCal16EWRi = 4,
        Micromar40EWRi = 5,

    }

    /// <summary>
    /// MCI_SUCCESS is 0 and all failures are negative.
    /// </summary>
    public enum MwlReturnCodes
    {
        MCI_SUCCESS = 0,
        MCI_FAILURE = -1,
        MCI_INVALID_DEVID = -2,
        MWL_NO_ISTICK = -3,
        MWL_NO_FREE_CHANNEL = -4,
        MWL_DEVICE_BUSY = -5,
        MWL_NOT_INITIALIZED = -100,
    }
}
