/*
 * Carries a filter string and a callback that takes a string.
 */
using System;

namespace Telvatec.Mdm.Tool.EventArguments
{
    public class GetFileEventArgs : EventArgs
    {
        public string Filter { get; set; }
        public Action<string> Callback { get; set; }
    }
}
