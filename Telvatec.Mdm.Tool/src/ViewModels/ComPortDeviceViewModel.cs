using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// A measurement device on a serial port; its port settings are read and written straight
    /// through ComPortDevice.
    /// </summary>
    public class ComPortDeviceViewModel : MeasurementDeviceViewModel
    {
        public ComPortDeviceViewModel(ComPortDeviceModel device, InputViewModel plugin)
            : base(device, plugin)
        {
            ComPortDevice = device;
        }

        public ComPortDeviceModel ComPortDevice { get; private set; }
    }
}
