/*
 * Bindable pair of serial number and name that raises a property-change notification on every set.
 * Equality and hashing use only the serial number, so two devices with the same serial number and
 * different names are equal. ToParameterString and the string constructor convert to and from the
 * "serial$name" form.
 */
using Telvatec.Mdm.Tool.DataModel;
using Telvatec.Mdm.Tool.ViewModels;

namespace Telvatec.Mdm.Tool.DataModels
{
	public class MeasurementDevice : ViewModelBase
	{

		#region Fields
		private string _serialNumber;
		private string _name;
		#endregion

		#region Properties
		public string SerialNumber
		{
			get
			{
				return _serialNumber;
			}
			set
			{
				_serialNumber = value;
				OnPropertyChanged("SerialNumber");
			}
		}
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
				OnPropertyChanged("Name");
			}
		}
		#endregion

		#region Constructors
		public MeasurementDevice(string serialNumber, string name)
		{
			SerialNumber = serialNumber;
			Name = name;
		}

		public MeasurementDevice(DeviceModel deviceBase)
		{
			SerialNumber = deviceBase.SerialNumber;
			Name = deviceBase.Name;
		}

		/// <summary>
		/// Splits on '$' and uses the first two parts: "S1$Gauge" gives S1 and Gauge, "A$B$C" gives
		/// Name "B", and a string without '$' throws on splitParam[1].
		/// </summary>
		public MeasurementDevice(string parameterString) {
			var splitParam = parameterString.Split('$');
			SerialNumber = splitParam[0];
			Name = splitParam[1];
		}
		#endregion

		#region Methodes

		public string ToParameterString() {
			return SerialNumber + "$" + Name;
		}

		/// <summary>
		/// The hash check comes first, then the serial numbers are compared; Name is never
		/// considered. A null SerialNumber throws from GetHashCode.
		/// </summary>
		public override bool Equals(object obj)
		{
			bool equal = false;
			MeasurementDevice otherDevice = obj as MeasurementDevice;
			if ((otherDevice != null) && otherDevice.GetHashCode() == this.GetHashCode())
			{
				equal = this.SerialNumber.Equals(otherDevice.SerialNumber);
			}
			return equal;
		}

		public override int GetHashCode()
		{
			return this.SerialNumber.GetHashCode();
		}

		public override string ToString()
		{
			return SerialNumber + " - " + Name;
		}
		#endregion
	}
}
