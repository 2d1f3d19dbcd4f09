/*
 * Input model holding a COM port and a baud rate, read in the constructor and written back by the
 * setters only when changed. UpdatedEventEX applies outside changes to both and raises
 * ComPortUpdated or BaudRateUpdated. ComPorts turns each string of the AllComPorts parameter into
 * a ComPort. Unlike the other input models, the current port is not added when it is absent from
 * that list.
 */
using System;
using System.Text.RegularExpressions;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.ConfigService;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.DataModel
{
	class ValtetraInputModel : InputModel
	{
		private static Logger _logger = LogManager.GetLogger();

		private string _serialnumber;
		/// <summary>
		/// Has no initial value, so a failed read leaves it null.
		/// </summary>
		private string _comPort;
		private string _baudRate;
		private string[] _baudRates;

		public event EventHandler<EventArgs> ComPortUpdated;
		public event EventHandler<EventArgs> BaudRateUpdated;
		public ValtetraInputModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient)
		{
			_serialnumber = id;
			try
			{
				_comPort = GetParameter("ComPort")[0];
			}
			catch (Exception e)
			{
				_logger.ErrorException(e);
			}
			try
			{
				_baudRate = GetParameter("BaudRate")[0];
			}
			catch (Exception e)
			{
				_logger.ErrorException(e);
			}
			// Outside any try, so a failure here propagates from the constructor.
			_baudRates = GetParameter("BaudRates");
		}

		public string Serialnumber
		{
			get
			{
				return _serialnumber;
			}
		}
		public string ComPort
		{
			get
			{
				return _comPort;
			}
			set
			{
				if (value != _comPort)
				{
					_comPort = value;
					SetOneParameter("ComPort", _comPort);
				}
			}
		}
		public string BaudRate
		{
			get
			{
				return _baudRate;
			}
			set
			{
				if (value != _baudRate)
				{
					_baudRate = value;
					SetOneParameter("BaudRate", _baudRate);
				}
			}
		}
		public string[] BaudRates
		{
			get
			{
				return _baudRates;
			}
		}

		public ComPort[] ComPorts
		{
			get
			{
				return requestComPorts();
			}
		}

		/// <summary>
		/// Name matching ignores case, and other names are ignored. The fields are set directly, so
		/// nothing is sent back.
		/// </summary>
		public override void UpdatedEventEX(string parameter, string[] value)
		{
			if (parameter.Equals("ComPort", StringComparison.OrdinalIgnoreCase))
			{
				_comPort = value[0];
				if (ComPortUpdated != null)
					ComPortUpdated(this, new EventArgs());
			}
			else if (parameter.Equals("BaudRate", StringComparison.OrdinalIgnoreCase))
			{
				_baudRate = value[0];
				if (BaudRateUpdated != null)
					BaudRateUpdated(this, new EventArgs());
			}
		}
		/// <summary>
		/// Each call reads AllComPorts again and returns a new array in the same order.
		/// </summary>
		private ComPort[] requestComPorts()
		{
			var friendlyNames = GetParameter("AllComPorts");
			var comPorts = convertToComPorts(friendlyNames);
			return comPorts;
		}

		private ComPort[] convertToComPorts(string[] friendlyNames)
		{
			var comPorts = new ComPort[friendlyNames.Length];
			for (var i = 0; i < friendlyNames.Length; i++)
			{
				comPorts[i] = new ComPort(extractPortName(friendlyNames[i]), friendlyNames[i]);
			}
			return comPorts;
		}

		private string extractPortName(string friendlyPortName)
		{
			var portName = "";
			// "COM2: Device" yields "COM2"; a string without a leading non-space run and colon
			// yields "".
			var regex = @"^(\S+):";
			var matches = Regex.Match(friendlyPortName, regex);
			if (matches.Success)
			{
				portName = matches.Groups[1].Value;
			}
			return portName;
		}
	}
}
