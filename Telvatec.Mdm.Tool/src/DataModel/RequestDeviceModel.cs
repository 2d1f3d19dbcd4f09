/*
 * Device model that keeps the list of requested devices as strings. The list is read once in the
 * constructor, written back by the RequestedDevices setter, and replaced by UpdatedConfigEvent,
 * which raises RequestedDevicesUpdated and passes other parameters to the base.
 */
using System;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.ConfigService;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.DataModel
{
	public class RequestDeviceModel : DeviceModel
	{
		private static Logger _logger = LogManager.GetLogger();
		#region Fields
		private MeasurementDevice _requestedDevice;
		private string[] _requestedDevices;
		#endregion

		#region Properties
		public string[] RequestedDevices
		{
			get
			{
				return _requestedDevices;
			}
			set
			{
				// This compares array references, so a new array with equal contents is still
				// written. A null value is stored and written as an empty array.
				if (_requestedDevices != value)
				{
					if (value == null)
						_requestedDevices = new string[0];
					else
						_requestedDevices = value;
					SetParameter("RequestedDevices", _requestedDevices);
				}
			}
		}
		#endregion

		#region Constructors
		public RequestDeviceModel(DeviceWcfBase deviceBase, MdmWcfConfigInterfaceClient configClient)
            : base(deviceBase, configClient)
		{
			try
			{
				_requestedDevices = GetParameter("RequestedDevices");
			}
			catch (Exception e)
			{
				_logger.ErrorException(e);
                _requestedDevices = null; // set to null to indicate that no valid Requested Device Setting exists
			}
		}
		#endregion

		#region Methodes
		public event EventHandler<EventArgs> RequestedDeviceUpdated;
		public event EventHandler<EventArgs> RequestedDevicesUpdated;

		public override void UpdatedConfigEvent(string parameter, string[] value)
		{
			if (parameter.Equals("RequestedDevices", StringComparison.OrdinalIgnoreCase))
			{
				// Stored as received, without the null-to-empty step the setter applies.
				_requestedDevices = value;
				if (RequestedDevicesUpdated != null)
					RequestedDevicesUpdated(this, EventArgs.Empty);
			}
			else base.UpdatedConfigEvent(parameter, value);
		}
		#endregion
	}
}
