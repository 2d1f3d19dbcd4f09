/*
 * Holds the settings of one manual input: its format, COM port, baud rate and channel count, plus
 * the lists of formats and baud rates to choose from. The constructor reads each value once
 * through GetParameter, and the property setters write a changed value back with SetOneParameter.
 * UpdatedEventEX stores values that arrive from outside and raises the matching event without
 * writing back. The COM port list is rebuilt on every read of ComPorts, and the current port stays
 * in it even when it is no longer reported.
 */
using System;
using System.Text.RegularExpressions;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.ConfigService;
using Telvatec.Mdm.Tool.DataModels;

namespace Telvatec.Mdm.Tool.DataModel
{
	#region ManualInput
	public class ManualInputModel : InputModel
	{
		private static Logger _logger = LogManager.GetLogger();

		private string _serialnumber;

		#region Fields
		private string _manualFormat;
		private string[] _manualFormats;

		/// <summary>
		/// Starts as "" so requestComPorts can call Equals on it, and so a failed read counts as no
		/// selected port.
		/// </summary>
		private string _comPort = "";
		private string _baudRate;

		private string[] _baudRates;

		private int _numberOfChannels;
		#endregion
		public event EventHandler<EventArgs> ManualFormatUpdated;
		public event EventHandler<EventArgs> ComPortUpdated;
		public event EventHandler<EventArgs> BaudRateUpdated;
		public event EventHandler<EventArgs> ChannelNumberUpdated;

		#region Properties
		public string Serialnumber
		{
			get
			{
				return _serialnumber;
			}
		}

		public string ManualFormat
		{
			get
			{
				return _manualFormat;
			}
			set
			{
				// Only a real change goes to SetOneParameter, so assigning the same string again
				// writes nothing.
				if (value != _manualFormat)
				{
					_manualFormat = value;
					SetOneParameter("ManualFormat", _manualFormat);
				}
			}
		}

		public string[] ManualFormats
		{
			get { return _manualFormats; }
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
		/// <summary>
		/// Every read queries AllComPorts again and returns a new array.
		/// </summary>
		public ComPort[] ComPorts
		{
			get
			{
				return requestComPorts();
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

		public int NumberOfChannels
		{
			get
			{
				return _numberOfChannels;
			}
			set
			{
				if (value != _numberOfChannels)
				{
					_numberOfChannels = value;
					SetOneParameter("NumberOfChannels", _numberOfChannels.ToString());
				}
			}
		}
		#endregion

		#region Constructors
		public ManualInputModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient)
		{
			_serialnumber = id;

			// A failed read is logged and leaves the field at its initial value: null for the
			// format and the baud rate, "" for the COM port.
			try
			{
				_manualFormat = GetParameter("ManualFormat")[0];
			}
			catch (Exception e)
			{
                _logger.ErrorException(e);
			}

			// The two option lists are read outside any try, so a failure here ends the
			// constructor with an exception.
			_manualFormats = GetParameter("ManualFormats");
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
			_baudRates = GetParameter("BaudRates");
			try
			{
				var numberOfChannelsStrings = GetParameter("NumberOfChannels");
				_numberOfChannels = int.Parse(numberOfChannelsStrings[0]);
			}
			catch (Exception e)
			{
				_logger.ErrorException(e);
				_numberOfChannels = 0;
			}
		}
		#endregion

		#region Methodes
		/// <summary>
		/// Names compare ignoring case, and unknown names are ignored. The field is set directly
		/// rather than through its property, so the value is not sent back, and the event fires
		/// once the field holds the new value. An empty value array throws on value[0], and a
		/// non-numeric channel count throws from Int32.Parse.
		/// </summary>
		public override void UpdatedEventEX(string parameter, string[] value)
		{
			if (parameter.Equals("ManualFormat", StringComparison.OrdinalIgnoreCase))
			{
				_manualFormat = value[0];
				if (ManualFormatUpdated != null)
					ManualFormatUpdated(this, new EventArgs());
			}
			else if (parameter.Equals("ComPort", StringComparison.OrdinalIgnoreCase))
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
			else if (parameter.Equals("numberOfChannels", StringComparison.OrdinalIgnoreCase))
			{
				_numberOfChannels = Int32.Parse(value[0]);
				if (ChannelNumberUpdated != null)
					ChannelNumberUpdated(this, new EventArgs());
			}
		}

		#region ComPortMethods
		/// <summary>
		/// Example: with _comPort "COM7" and AllComPorts giving COM1 and COM3, the result has three
		/// entries and the last is ComPort("COM7", "COM7: ---"). With _comPort "" nothing is added.
		/// </summary>
		private ComPort[] requestComPorts()
		{
			var friendlyNames = GetParameter("AllComPorts");
			var comPorts = convertToComPorts(friendlyNames);

			bool currentComPortExists = false;
			for (int i = 0; (i < comPorts.Length) && (!currentComPortExists); ++i)
			{
				if (_comPort.Equals(comPorts[i].PortName))
				{
					_comPort = comPorts[i].PortName;
					currentComPortExists = true;
				}
			}

			if (!currentComPortExists && _comPort != "")
			{
				Array.Resize(ref comPorts, comPorts.Length + 1);
				const string missingComPortDummyText = "---";
				var missingComPort = new ComPort(_comPort, (_comPort + ": " + missingComPortDummyText));
				comPorts[comPorts.Length - 1] = missingComPort; // direct assign to keep reference
				_comPort = missingComPort.PortName;
			}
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

		/// <summary>
		/// Takes the non-whitespace run before a colon at the start of the string. "COM3: USB
		/// Serial" gives "COM3". Because \S+ is greedy, "A:B: x" gives "A:B". A leading space or a
		/// missing colon gives "".
		/// </summary>
		private string extractPortName(string friendlyPortName)
		{
			var portName = "";
			var regex = @"^(\S+):";
			var matches = Regex.Match(friendlyPortName, regex);
			if (matches.Success)
			{
				portName = matches.Groups[1].Value;
			}
			return portName;
		}
		#endregion
		#endregion
	}
	#endregion
}
