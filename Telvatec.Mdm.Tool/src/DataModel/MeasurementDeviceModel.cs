/*
 * Extends the device model with measurement settings: the parser protocol and its active values,
 * the react plugin, whether measurements can be requested, and the output plugins linked through
 * the Relations parameter. The constructor reads each setting and falls back on failure, then
 * fills ConnectedOutputPlugins. UpdatedConfigEvent keeps these fields in step with incoming
 * changes and passes other parameters to the base class. RelationsUpdated fires after the relation
 * list is rebuilt or the react plugin changes.
 */
using System;
using System.Collections.Generic;

using Telvatec.Common.Logging;
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
	public class MeasurementDeviceModel : DeviceModel
	{
		private static Logger _logger = LogManager.GetLogger();

		#region Fields
		private bool _canRequestMeasurement;
		private string _parserProtocol;
		private string[] _activeProtocolValues;
		private string _reactPlugin = "";
		#endregion
		public event EventHandler<EventArgs> RelationsUpdated;

		#region Properties
		public Dictionary<string, OutputModel> ConnectedOutputPlugins
		{ get; set; }

		public bool CanRequestMeasurement
		{
			get
			{
				return _canRequestMeasurement;
			}
		}

		public string ReactPlugin
		{
			get
			{
				return _reactPlugin;
			}
			set
			{
				if (value != _reactPlugin)
				{
					_reactPlugin = value;
					SetOneParameter("ReactPlugin", _reactPlugin);
				}
			}
		}

		/// <summary>
		/// Queried on every get; nothing is cached.
		/// </summary>
		public string[] AvailableProtocols
		{
			get {
				return GetParameter("AvailableParserProtocols");
			}
		}

		public string[] GetAvailableValues(string protocol) {
			// The key is built from the protocol name, e.g. protocol "X" reads
			// "AvailableProtocolValues For X".
			return GetParameter("AvailableProtocolValues For " + protocol);
		}

		public string ParserProtocol
		{
			get
			{
				return _parserProtocol;
			}
			set
			{
				if (value != _parserProtocol)
				{
					_parserProtocol = value;
					SetOneParameter("ParserProtocol", _parserProtocol);
				}
			}
		}

		public string[] ActiveProtocolValues
		{
			get
			{
				return _activeProtocolValues;
			}
			set
			{
				_activeProtocolValues = value;
				// Written on every assignment, with no check for an unchanged value.
				SetParameter("ActiveProtocolValues", _activeProtocolValues);
			}
		}
		#endregion

		#region Constructors
		public MeasurementDeviceModel(DeviceWcfBase deviceBase, MdmWcfConfigInterfaceClient configClient) : base(deviceBase, configClient)
		{
			// Created before UpdateRelation runs. Output ids match ignoring case.
			ConnectedOutputPlugins = new Dictionary<string, OutputModel>(StringComparer.OrdinalIgnoreCase);
			try
			{
				var currentReactPlugin = GetParameter("ReactPlugin");
				_reactPlugin = currentReactPlugin[0];
			}
			catch (Exception e)
			{
				_logger.WarningException(e, "Problem reading ReactPlugin");
			}

			try
			{
				var currentCanRequest = GetParameter("CanRequestMeasurement");
				// Any stored value other than "true", in any case, means false. A read failure
				// instead defaults to true.
				_canRequestMeasurement = (currentCanRequest[0].Equals("true", StringComparison.OrdinalIgnoreCase));
			}
			catch (Exception e)
			{
				_logger.WarningException(e, "Problem reading CanRequestMeasurement");
				_canRequestMeasurement = true;
			}
			try
			{
				var currentParserProtocol = GetParameter("ParserProtocol");
				_parserProtocol = currentParserProtocol[0];
			}
			catch (Exception e)
			{
				_logger.WarningException(e, "Problem reading ParserProtocol");
				// Goes through the property, so the fallback "None" differs from the null field
				// and is written back to the configuration.
				ParserProtocol = "None";
			}
			try
			{
				_activeProtocolValues = GetParameter("ActiveProtocolValues");
			}
			catch (Exception e)
			{
				_logger.WarningException(e, "Problem reading ActiveProtocolValues");
				_activeProtocolValues = new string[0];
			}

			UpdateRelation();
		}
		#endregion

		#region Methodes

		/// <summary>
		/// Parameter names compare ignoring case. A ReactPlugin change raises RelationsUpdated only
		/// when the value differs, and an empty value array throws on value[0].
		/// </summary>
		public override void UpdatedConfigEvent(string parameter, string[] value)
		{
			if (parameter.Equals("relations", StringComparison.OrdinalIgnoreCase))
			{
				UpdateRelation();
			}
			else if (parameter.Equals("ReactPlugin", StringComparison.OrdinalIgnoreCase))
			{
				if (_reactPlugin != value[0])
				{
					_reactPlugin = value[0];
					if (RelationsUpdated != null)
						RelationsUpdated(this, new EventArgs());
				}
			}
			else if (parameter.Equals("Relations", StringComparison.OrdinalIgnoreCase))
			{
				UpdateRelation();
			}
			else if (parameter.Equals("CanRequestMeasurement", StringComparison.OrdinalIgnoreCase))
			{
				_canRequestMeasurement = (value[0].Equals("true", StringComparison.OrdinalIgnoreCase));
			}
			else
				base.UpdatedConfigEvent(parameter, value);
		}

		/// <summary>
		/// Rebuilds the dictionary under a lock on itself. If Relations cannot be read, the method
		/// returns with the dictionary empty and raises no event. The loop stops at the first null
		/// id and skips ids unknown to Database.Instance.OutputModelList. An id repeated, ignoring
		/// case, makes Add throw. The event is raised after the lock is released.
		/// </summary>
		public void UpdateRelation()
		{
			lock (ConnectedOutputPlugins) {
				ConnectedOutputPlugins.Clear();
				var list = new string[0];
				try
				{
					list = GetParameter("Relations");
				}
				catch (Exception e)
				{
					_logger.WarningException("Problem getting Relations", e);
					return;
				}

				foreach (var id in list)
				{
					if (id == null) break;
					if (Database.Instance.OutputModelList.ContainsKey(id))
					{
						ConnectedOutputPlugins.Add(id, Database.Instance.OutputModelList[id]);
					}
				}
			}
			if (RelationsUpdated != null)
				RelationsUpdated(this, new EventArgs());
		}
		#endregion
	}
}
