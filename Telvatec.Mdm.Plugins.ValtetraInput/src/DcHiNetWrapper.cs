/*
 * Wraps the native dch_32.dll library for the Valtetra plugin: it opens a connection, reads
 * measurement arrays per channel or for all channels, asks whether a channel was triggered, checks
 * errors and closes the connection. A zero result from the init or get calls becomes an exception,
 * while the other calls turn their integer results into bools or ignore them. In this program the
 * receiver calls Init(port, baud) first, then polls with GetCurrentMeasurement and WasTriggered,
 * and calls Exit to close.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    public static class DcHiNetWrapper
    {
        /// <summary>
        /// Each extern is bound by its EntryPoint name, and a StringBuilder argument is the output
        /// buffer the native call writes text into.
        /// </summary>
        [DllImport("dch_32.dll", EntryPoint = "HINET_Version")]
        private static extern int HINET_Version([Out][MarshalAs(UnmanagedType.LPStr)] StringBuilder version);

        [DllImport("dch_32.dll", EntryPoint = "HINET_Init")]
        private static extern int HINET_Init();

        [DllImport("dch_32.dll", EntryPoint = "HINET_Init2")]
        private static extern int HINET_Init2(string initString);

        [DllImport("dch_32.dll", EntryPoint = "HINET_Exit")]
        private static extern int HINET_Exit();

        [DllImport("dch_32.dll", EntryPoint = "HINET_Get")]
        private static extern int HINET_Get(int measurementType, int channel, [Out] double[] measurements, int waitingForUserToFetch);

        [DllImport("dch_32.dll", EntryPoint = "HINET_Trigger")]
        private static extern int HINET_Trigger(int channel);

        [DllImport("dch_32.dll", EntryPoint = "HINET_StartMess")]
        private static extern int HINET_StartMess(IntPtr hwnd, int measurementType, int channel, bool contiousMeasurement);

        [DllImport("dch_32.dll", EntryPoint = "HINET_StopMess")]
        private static extern int HINET_StopMess();

        [DllImport("dch_32.dll", EntryPoint = "HINET_Error")]
        private static extern int HINET_Error(int channel);

        [DllImport("dch_32.dll", EntryPoint = "SINGLE_Version")]
        private static extern int SINGLE_Version([MarshalAs(UnmanagedType.LPTStr)] StringBuilder version);

        public static string GetVersion()
        {
            // The buffer is made large enough for the version text the native call writes into it.
            var curVersion = new StringBuilder(256);
            // The integer result is ignored, so the text is whatever the call left in the buffer;
            // it is empty if nothing was written.
            HINET_Version(curVersion);
            return curVersion.ToString();
        }

        public static int Init()
        {
            var result = HINET_Init();
            if (result == 0)
                throw new Exception("Fehler bei der Initialisierung des DC-Hi-Net.");

            return result;
        }

        public static int Init(string portName, int baudRate)
        {
            // Builds the connection string from port and baud, e.g. "COM3" and 9600 give
            // "COM3:9600,n,8,1".
            var result = HINET_Init2(portName + ":" + baudRate + ",n,8,1");
            if (result == 0)
                throw new Exception("Fehler bei der Initialisierung des DC-Hi-Net.");

            return result;
        }

        public static double[] GetMeasurement(MeasurementTypes measurementType, int channel)
        {
            // Fixed 2000-slot buffer the native call fills: for channel 0 index i-1 holds the value
            // of channel i, for one channel index 0 holds its value.
            var measurements = new double[2000];
            // The enum is cast to its declaration index (Current 0, Maximum 1, Minimum 2,
            // Difference 3), and 0 is passed for the last flag.
            var result = HINET_Get((int)measurementType, channel, measurements, 0);
            if (result == 0)
                throw new Exception("Fehler aufgetreten bzw. Warten auf Übernahmekontakt unterbrochen.");

            return measurements;
        }

        public static double[] GetCurrentMeasurement(int channel)
        {
            return GetMeasurement(MeasurementTypes.Current, channel);
        }

        public static bool WasTriggered(int channel)
        {
           // Only an exact result of 1 counts as triggered; every other value returns false.
           return HINET_Trigger(channel) == 1;

        }

        public static void Exit()
        {
            HINET_Exit();
        }

        public static bool errorOccurerd(int channel)
        {
            // Convert.ToBoolean maps any nonzero result to true and zero to false.
            return Convert.ToBoolean(HINET_Error(channel));
        }

        public static bool isConnected()
        {
            // Connection state is taken from whether SINGLE_Version returns nonzero; the version
            // text it writes is discarded.
            return Convert.ToBoolean(SINGLE_Version(new StringBuilder(256)));
        }
    }

    /// <summary>
    /// Reordering these members changes the numbers passed to the native call.
    /// </summary>
    public enum MeasurementTypes
    {
        Current,
        Maximum,
        Minimum,
        Difference
    }
}
