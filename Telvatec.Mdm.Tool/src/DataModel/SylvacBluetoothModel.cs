/*
 * Input model whose serial number is the id without its first 16 characters; an id shorter than 16
 * characters makes Substring throw in the constructor.
 */
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
	public class SylvacBluetoothModel : InputModel
	{
		#region Fields
		private string _serialnumber;
		#endregion

		#region Properties
		public string Serialnumber
		{
			get
			{
				return _serialnumber;
			}
		}
		#endregion

		#region Constructors
		public SylvacBluetoothModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient)
		{
			_serialnumber = id.Substring(16); 
		}
		#endregion
	}
}
