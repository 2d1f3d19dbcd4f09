using System;
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
	public class BlueDatDeviceModel : MeasurementDeviceModel
	{
		/// <summary>
		/// The numeric values are what gets stored under "DataFormat", so they must stay as they
		/// are.
		/// </summary>
		public enum DataFormatEnum
		{
			Unknown = -1,
			Digimatic = 0, // (Digimatic CABLE = Mitutoyo, Mahr, Brown & Sharpe, Hommel)
			Opto_Simplex = 1, // (Sylvac, TESA GALAXY, Trimos)
			Opto_Duplex = 2, //  (Mahr TWB)
			MarConnect = 3, //  (Mahr, some Hexagon, Sylvac & 3rd)
			Extramess = 4, //  (Baty, Bowers, DEA, Seefluth, M&W, Klingelnberg, Alycones, Schmidt, Verpa)
			RS_232 = 5, //  (Seefluth, PBS, Compac, Haußmann)
			Opto_Tesa = 6, //  (TESA Protocol)
			Manual_Input = 7 //  (usercoded)
		}

		#region Fields
		private int _switchOffTime;
		private DataFormatEnum _dataFormat;
		#endregion

		#region Properties
		public int SwitchOffTime
		{
			get
			{
                return _switchOffTime;
            }
			set
			{
                if (value == _switchOffTime)
                    return;
                _switchOffTime = value;
                SetOneParameter("SwitchOffTime", value.ToString());
            }
		}
		public DataFormatEnum DataFormat
		{
			get
			{
                return _dataFormat;
            }
			set
			{
                if (value == _dataFormat)
                    return;
                _dataFormat = value;
                // Written twice: the number under "DataFormat" and the enum name under
                // "AdapterType".
                SetOneParameter("DataFormat", ((int)value).ToString());
                SetOneParameter("AdapterType", value.ToString());
            }
		}
		#endregion

		#region Constructors
		public BlueDatDeviceModel(DeviceWcfBase deviceBase, MdmWcfConfigInterfaceClient configClient)
            : base(deviceBase, configClient)
		{
			// A value that cannot be read or parsed falls back to 0.
			try
			{
				var switchOffTimeString = GetParameter("SwitchOffTime");
				_switchOffTime = Int32.Parse(switchOffTimeString[0]);
			}
			catch (Exception)
			{
				_switchOffTime = 0;
			}

			try
			{
				var dataFormatString = GetParameter("DataFormat");
				// Enum.Parse takes either a name or a number; any failure gives Unknown.
				_dataFormat = (DataFormatEnum)Enum.Parse(typeof(DataFormatEnum), dataFormatString[0]);
			}
			catch (Exception)
			{
				_dataFormat = DataFormatEnum.Unknown;
			}
		}
		#endregion
	}
}
