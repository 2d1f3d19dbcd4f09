/*
 * Carries a license view model and a callback for an event's handler.
 */
using System;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.EventArguments
{
    public class LicenseEventArgs : EventArgs
    {
        public LicenseViewModel LicenseVM { get; set; }
        public Action<object> Callback { get; set; }
    }
}
