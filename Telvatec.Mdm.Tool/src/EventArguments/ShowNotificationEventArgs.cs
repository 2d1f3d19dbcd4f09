/*
 * Carries a notification box view model as an event's data.
 */
using System;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.EventArguments
{
    public class ShowNotificationEventArgs : EventArgs
    {
        public NotificationBoxViewModel Data { get; set; }
    }
}
