using System;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// A parameter name that an input, device or output does not know.
    /// </summary>
    public class InvalidConfigParameterException : Exception
    {
        public InvalidConfigParameterException(string serialnumber, string parameter)
            : base(string.Format("Invalid parameter: \"{0}\" for \"{1}\"", parameter, serialnumber))
        {
            Serialnumber = serialnumber;
            Parameter = parameter;
        }

        public string Serialnumber { get; private set; }

        public string Parameter { get; private set; }
    }

    /// <summary>
    /// A value that an input, device or output cannot use for the parameter.
    /// </summary>
    public class InvalidValueException : Exception
    {
        public InvalidValueException(string serialnumber, string parameter, string[] value)
            : base(string.Format("Invalid value: \"{0}\" of \"{1}\" for \"{2}\"", value == null ? "" : string.Join(";", value), parameter, serialnumber))
        {
            Serialnumber = serialnumber;
            Parameter = parameter;
            Value = value;
        }

        public string Serialnumber { get; private set; }

        public string Parameter { get; private set; }

        public string[] Value { get; private set; }
    }

    /// <summary>
    /// A serial number that the input holds neither as stored nor as new device.
    /// </summary>
    public class InvalidSerialNumberException : Exception
    {
        public InvalidSerialNumberException(string serialnumber)
            : base(string.Format("Invalid serial number: \"{0}\"", serialnumber))
        {
            Serialnumber = serialnumber;
        }

        public string Serialnumber { get; private set; }
    }

    /// <summary>
    /// A change the licence does not allow; Limit tells which kind of limit was hit.
    /// </summary>
    public class InvalidLicenseException : Exception
    {
        public enum LimitEnum
        {
            None,
            Inputs,
            Devices,
            Outputs
        }

        public InvalidLicenseException(LimitEnum limit)
            : base("Licence limit reached: " + limit)
        {
            Limit = limit;
        }

        public LimitEnum Limit { get; private set; }
    }
}
