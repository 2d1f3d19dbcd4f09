using System;
using System.Collections.Generic;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// An input plug-in: the service creates it after the scan, calls LoadPlugin, and takes its
    /// inputs whenever UpdatedInputs is raised.
    /// </summary>
    public interface IInputPlugin
    {
        IDictionary<string, IInputBase> Inputs { get; }

        string PluginName { get; }

        void LoadPlugin();

        void UnloadPlugin();

        void SavePluginSettings();

        void LoadPluginSettings();

        event EventHandler UpdatedInputs;
    }

    /// <summary>
    /// One input (receiver) of a plug-in, as the service and the plug-ins see it.
    /// </summary>
    public interface IInputBase
    {
        string Id { get; }

        string Name { get; set; }

        bool IsActive { get; set; }

        bool HasError { get; set; }

        IInputPlugin ParentPlugin { get; }

        IDictionary<string, DeviceBase> StoredDevices { get; }

        void InitializeInput();

        string[] GetInputConfigParameter(string parameter);

        void SetInputConfigParameter(string parameter, params string[] value);

        string[] GetDeviceConfigParameter(string serialNumber, string parameter);

        void SetDeviceConfigParameter(string serialNumber, string parameter, string[] value);

        IList<DeviceWcfBase> GetDeviceList(string parameter);
    }
}
