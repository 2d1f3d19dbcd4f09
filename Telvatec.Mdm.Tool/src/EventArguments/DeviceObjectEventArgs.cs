/*
 * Carries a device view model and a callback for an event's handler.
 */
using System;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.EventArguments
{
    public class DeviceObjectEventArgs : EventArgs
    {
        public DeviceViewModel DeviceVM { get; set; }
        public Action<object> Callback { get; set; }
    }
}
