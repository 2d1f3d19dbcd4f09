using System;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// A parameter name with its value array, handed to DeviceBase.SetParameter.
    /// </summary>
    public class ParameterValueUpdate
    {
        public ParameterValueUpdate(string parameter, params string[] value)
        {
            Parameter = parameter;
            Value = value;
        }

        public string Parameter { get; private set; }

        public string[] Value { get; private set; }

        public override string ToString()
        {
            return Parameter + "=" + (Value == null ? "" : string.Join(";", Value));
        }
    }

    /// <summary>
    /// An answer (LED state) for a device, or with RequestData set a request for a measurement.
    /// The numbers of responseMode match the service's LedStatusEnum.
    /// </summary>
    public class EventResponseData : EventArgs
    {
        public enum responseMode
        {
            none = 0,
            green = 1,
            red = 2,
            redGreen = 3,
            status = 4
        }

        public EventResponseData(string id, string serialNumber, responseMode answer, bool requestData)
        {
            Id = id;
            SerialNumber = serialNumber;
            Answer = answer;
            RequestData = requestData;
        }

        public string Id { get; private set; }

        public string SerialNumber { get; private set; }

        public responseMode Answer { get; private set; }

        public bool RequestData { get; private set; }
    }

    /// <summary>
    /// A measured value and the device that delivered it.
    /// </summary>
    public class EventMeasureData : EventArgs
    {
        public EventMeasureData(string measureData, MeasurementDevice sender)
        {
            MeasureData = measureData;
            Sender = sender;
        }

        public string MeasureData { get; private set; }

        public MeasurementDevice Sender { get; private set; }
    }

    /// <summary>
    /// A changed parameter of the service ("Main"), an input or an output; SerialNumber is set
    /// when a device of the input changed.
    /// </summary>
    public class EventUpdatedConfig : EventArgs
    {
        public EventUpdatedConfig(string id, string parameter, string[] value)
            : this(id, null, parameter, value)
        {
        }

        public EventUpdatedConfig(string id, string serialNumber, string parameter, string[] value)
        {
            Id = id;
            SerialNumber = serialNumber;
            Parameter = parameter;
            Value = value ?? new string[0];
        }

        public string Id { get; private set; }

        public string SerialNumber { get; private set; }

        public string Parameter { get; private set; }

        public string[] Value { get; private set; }
    }

    public class EventSearchModeChanged : EventArgs
    {
        public EventSearchModeChanged(bool searchModeEnabled)
        {
            SearchModeEnabled = searchModeEnabled;
        }

        public bool SearchModeEnabled { get; private set; }
    }

    /// <summary>
    /// Raised by a request device (a button on a gauge) to ask for a measurement.
    /// </summary>
    public class EventRequestData : EventArgs
    {
    }

    /// <summary>
    /// Whether an output answers the values it receives to the devices that react to it.
    /// </summary>
    public enum AutoResponseMode
    {
        None,
        Send,
        OnlyResponse
    }
}
