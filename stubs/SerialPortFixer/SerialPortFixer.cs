// Stand-in for the outside library SerialPortTester.SerialPortFixer, which no package registry serves.
// Written from its only caller (ComPortInputDevice.OpenComPort), which calls Execute(portName)
// right before SerialPort.Open(). The real one sets a flag of the Windows serial driver for the port;
// there is no such flag for a Linux tty or pty, so this stand-in leaves the port as it is.

namespace SerialPortTester
{
    public static class SerialPortFixer
    {
        /// <summary>
        /// Prepares the named port for opening. Nothing needs preparing here.
        /// </summary>
        public static void Execute(string portName)
        {
        }
    }
}
