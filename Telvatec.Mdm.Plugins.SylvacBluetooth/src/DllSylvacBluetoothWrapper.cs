using System.Runtime.InteropServices;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Filled by the native driver; the three BStr fields are marshalled as COM strings.
    /// </summary>
    public struct BtInstrument
    {
        /** The instrument's number(see 'InstrenumMTY' and 'InstrenumSYL' tables to get the meaning of the numbers). */

        public uint instrNumber;

        /** The instrument's bond(see 'Bonds' table to get the meaning of the numbers)(do not used in case of iBLE). */
        public ushort bond;

        /** The dongle's adress. */
        [MarshalAs(UnmanagedType.BStr)]
        public string dongleAdress;

        /** The instrument's mac adress(unique ID). */
        [MarshalAs(UnmanagedType.BStr)]
        public string macAdress;

        /** The instrument's bluetooth name. */
        [MarshalAs(UnmanagedType.BStr)]
        public string name;

        /** The instrument's connection state. */
        public ConnectionState state;

        /** The instrument's type: Instrument or Pedal. */
        public TypeDeviceBluetooth typeDevice;

        /** The instrument's type(Sylvac, iBLE or MTY). */
        public TypeInstrument type;

        /**
         * Handle number used to write a special message to the instrument(see order description in this product's programmer's guide). This
         * number is known only during connection. Thus this information will
         * not be relevant until the instrument is connected.
         */
        public ushort writeHandle;
    }

    /// <summary>
    /// The numbers must match the native driver's values, because they are copied straight from the
    /// native struct.
    /// </summary>
    public enum ConnectionState
    {
        CONNECTION_STATE_NONE = 0,
        CONNECTION_TIMEOUT = 1,
        DEVICE_CONNECTING = 2,
        DEVICE_CONNECTED = 3,
        DEVICE_RECONNECTING = 4,
        DESIRED_DISCONNECTION = 5,
        NON_DESIRED_DISCONNECTION = 6,
        DISCONNECTION_DURING_CONNECTION = 7,
        DEVICE_DISCONNECTED = 8
    } ;

    /// <summary>
    /// Sequential layout keeps the fields in the order the native side expects; changing their
    /// order breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfo
    {
        /** Unique for each device(not unique for all devices). */
        public uint deviceNumber;

        /** The type of the peripheric. */
        public TypeDevice type;

        /** The unique id is designed in each device: port for serial, device id for USB and USB serial number for dongle. */
        [MarshalAs(UnmanagedType.BStr)]
        public string uniqueId;

        /** The serial device manufacturer description(!IMPORTANT: only for serial devices, empty character in all the other cases)('/dev/ttyUSB0' for instance). */
        [MarshalAs(UnmanagedType.BStr)]
        public string description;
    }

    /// <summary>
    /// Each value is the baud rate itself, so a member can be cast to int to get the rate.
    /// </summary>
    public enum ParamBaudRate
    {
        PARAM_110 = 110,
        PARAM_300 = 300,
        PARAM_600 = 600,
        PARAM_1200 = 1200,
        PARAM_2400 = 2400,
        PARAM_4800 = 4800,
        PARAM_9600 = 9600,
        PARAM_14400 = 14400,
        PARAM_19200 = 19200,
        PARAM_38400 = 38400,
        PARAM_57600 = 57600,
        PARAM_115200 = 115200,
        PARAM_128000 = 128000,
        PARAM_256000 = 256000
    } ;

    /// <summary>
    /// Each value is the number of data bits.
    /// </summary>
    public enum ParamByteSize
    {
        BITS_8 = 8,
        BITS_7 = 7,
        BITS_6 = 6,
        BITS_5 = 5
    } ;

    /// <summary>
    /// Values count up from 0 in the order listed, so inserting a member changes the numbers the
    /// driver receives.
    /// </summary>
    public enum ParamParity
    {
        NO_PARITY = 0,
        ODD_PARITY,
        EVEN_PARITY,
        MARK_PARITY,
        SPACE_PARITY
    } ;

    /// <summary>
    /// Values count up from 0 in order, so ONE_HALF_STOP_BIT is 1 and TWO_STOP_BIT is 2.
    /// </summary>
    public enum ParamStopBit
    {
        ONE_STOP_BIT = 0,
        ONE_HALF_STOP_BIT,
        TWO_STOP_BIT
    } ;

    /// <summary>
    /// Has no explicit values, so the order must match the native message types; only append new
    /// members at the end.
    /// </summary>
    public enum TypeData
    {
        InfoMessage,
        DataMessage,
        NewDevice,
        RemoveDevice,
        FoundInstrument,
        InstrConnectionStep,
        ConnectSuccess,
        ConnectFail,
        DisconnectEvent,
        DesiredDisconnectEevent,
        ScanStart,
        ScanStop,
        EndInit,
        LogMessage,
        Error
    };

    /// <summary>
    /// Values are 0, 1 and 2 in the order listed.
    /// </summary>
    public enum TypeDecimalSeparator
    {
        DECIMAL_POINT = 0,
        DECIMAL_COMMA,
        DEFINED_BY_OS
    } ;

    /// <summary>
    /// Values are 0, 1 and 2 in order and must match the driver.
    /// </summary>
    public enum TypeDevice
    {
        /** USB direct device */
        USB_DEVICE = 0,

        /** Communication via a bluetooth dongle */
        DONGLE_DEVICE,

        /** Communication via serial port */
        RS232_DEVICE
    } ;

    /// <summary>
    /// A value of 0 means no instrument is set.
    /// </summary>
    public enum TypeDeviceBluetooth
    {
        /** No bluetooth instrument set */
        TYPE_INSTR_NONE = 0,

        /** Bluetooth instrument */
        TYPE_INSTRUMENT,

        /** Bluetooth pedal */
        TYPE_PEDAL
    } ;

    /// <summary>
    /// Values must match the driver; UNKNOWN_INSTR is 3.
    /// </summary>
    public enum TypeInstrument
    {
        /** A Sylvac instrument */
        SYLVAC_INSTR = 0,

        /** An iBLE instrument */
        IBRBLE_INSTR,

        /** A MicroTouch instrument */
        MTY_INSTR,

        /** Instrument unknown */
        UNKNOWN_INSTR
    } ;

    /// <summary>
    /// The order decides the numbers passed to the driver.
    /// </summary>
    public enum TypeScan
    {
        SCAN_BY_ADDRESS = 0,
        SCAN_DURING_TIME,
        SCAN_DURING_ALL_TIME
    } ;
}
