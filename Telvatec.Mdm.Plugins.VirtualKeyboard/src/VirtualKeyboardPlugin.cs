/*
 * Turns each incoming measurement event into text for a keyboard-output consumer. A template is
 * filled with the formatted value, the sender's serial and name, and the current time and date,
 * then split at pause markers and sent piece by piece as "writeOut" events with sleeps in between.
 * Settings live in the string-array dictionary parameterList, which the constructor loads from an
 * XML file and fills with defaults for missing keys, and which SaveDictonary writes back.
 * SetConfigParameter changes four settings at runtime and keeps fields and dictionary in step.
 * FormatValue normalizes decimal and group marks and strips leading zeros and plus signs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Linq;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Output plugin whose settings are read once in the constructor; the overrides below are its
    /// hooks into OutputBase.
    /// </summary>
    public class VirtualKeyboardPlugin : OutputBase
    {
        #region Config File
        /// <summary>
        /// Chooses which marks FormatValue treats as decimal and group separator: the culture's
        /// currency marks, a fixed comma or dot decimal mark, or Disabled, where no swapping or
        /// collapsing happens. Parsed case-insensitively, so "dot" and "Dot" both work.
        /// </summary>
        public enum DecimalMarkMode
        {
            LanguageSettings = 0,
            Comma,
            Dot,
            Disabled
        }

        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Output template; its tokens are replaced in NewMeasureData, and &lt;P…&gt; markers in it
        /// split the result into timed writes.
        /// </summary>
        private string _formatString;

        private DecimalMarkMode _decimalOption;

        private bool _showPlus;

        /// <summary>
        /// Tokens for the measured value and the sender serial; both can be overridden from the
        /// config file.
        /// </summary>
        private string _valueFormat = "<M>";
        private string _serialFormat = "<S>";

        /// <summary>
        /// Time, date and name tokens have no config key and always keep these values.
        /// </summary>
        private string _timeFormat = "<T>";
        private string _dateFormat = "<D>";

        private string _nameFormat = "<N>";

        private bool _trimValue = true;

        private int _keyboardDelay = 10;

        /// <summary>
        /// Fixed file under the machine-wide application data folder; both load and save use it.
        /// </summary>
        private string _configFile = @System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\plugins\KeyboardPluginConfig.xml";

        /// <summary>
        /// Marks used by FormatValue; taken from the current culture first, then set by
        /// SetDecimalSeperator for the chosen mode.
        /// </summary>
        private string _currentDecimalSeperator;
        private string _currentGroupSeperator;

        #endregion


        /// <summary>
        /// Validates id, then loads the XML settings and reads each key; a missing or unreadable
        /// key falls back to the field default, which is added to parameterList so a later save
        /// writes it out.
        /// </summary>
        public VirtualKeyboardPlugin(string id)
            : base(id)
        {
            _logger.Trace("VirtualKeyboard Construktor(ID:{0})", id);

            if (id == null)
            {
                _logger.Error("VirtualKeyboardPlugin Construktor Null Exception(ID:{1})", id);

                throw new ArgumentNullException("id");

            }
            if (id.Equals(string.Empty))
            {
                _logger.Error("VirtualKeyboardPlugin Construktor Argument Exception(ID:{1})", id);

                throw new ArgumentException("id");

            }


            // The id argument is only checked; the plugin always takes this fixed Id.
            Id = "VirtualKeyboard_0001";

            // Currency separators of the thread culture at construction time; they remain in place
            // when the mode is Disabled.
            _currentDecimalSeperator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
            _currentGroupSeperator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyGroupSeparator;

       
            bool active = false;

            // Must run before the reads below, since all of them index parameterList.
            LoadDictionary();

            try
            {
                _valueFormat = parameterList["valueFormat"][0];
            }
            catch
            {
                parameterList.Add("valueFormat", new string[] { _valueFormat });
            }
            try
            {
                _serialFormat = parameterList["serialFormat"][0];
            }
            catch
            {
                parameterList.Add("serialFormat", new string[] { _serialFormat });
            }
            try
            {
                _formatString = parameterList["formatString"][0];

            }
            catch
            {
                // The default template is the value token followed by this character, built from
                // _valueFormat as loaded just above.
                _formatString = _valueFormat + "↲";
                parameterList.Add("formatString", new string[] { _formatString });
            }

            try
            {
                // Only the exact string "True" enables trimming; any other stored text gives
                // false.
                _trimValue = parameterList["trimValue"][0] == "True";

            }
            catch
            {
                parameterList.Add("trimValue", new string[] { _trimValue.ToString() });
            }

            try
            {
                // Case-insensitive name parse; on failure the field stays LanguageSettings, the
                // enum's zero value.
                _decimalOption = (DecimalMarkMode)Enum.Parse(typeof(DecimalMarkMode), parameterList["decimalOption"][0], true);
            }
            catch
            {
                parameterList.Add("decimalOption", new string[] { _decimalOption.ToString() });
            }

            // Runs after _decimalOption is known so the marks match the mode.
            SetDecimalSeperator();

            try
            {
                _showPlus = parameterList["showPlus"][0] == "True";

            }
            catch
            {
                parameterList.Add("showPlus", new string[] { _showPlus.ToString() });
            }

            try
            {
                _keyboardDelay = int.Parse(parameterList["keyboardDelay"][0]);

            }
            catch
            {
                parameterList.Add("keyboardDelay", new string[] { _keyboardDelay.ToString() });
            }

            // A missing isActive key means active; unlike the keys above, it is not added to
            // parameterList.
            try
            { active = parameterList["isActive"][0] == "True"; }
            catch
            { active = true; }

          try
            {
                // None is mapped to Send, and a missing key or failed parse also gives Send, so
                // this path never leaves None.
                AutoResponse = (AutoResponseMode)Enum.Parse(typeof(AutoResponseMode), parameterList["AutoResponse"][0]);
                if (AutoResponse == AutoResponseMode.None)
                { AutoResponse = AutoResponseMode.Send; }

            }
            catch
            {
                AutoResponse = AutoResponseMode.Send;
            }



            Name = "Virtual Keyboard";

            // Set last, so it overrides the IsActive value that LoadDictionary sets on failure.
            IsActive = active;



        }



        /// <summary>
        /// Fills the template and writes it out in pieces. Example in Dot mode with template
        /// "&lt;M&gt;&lt;P:500&gt;&lt;S&gt;": value "12.5" is written, the thread sleeps 500 ms,
        /// then the serial is written.
        /// </summary>
        protected override void NewMeasureData(EventMeasureData e)
        {
            if (e == null)
            {
                _logger.Error("VirtualKeyboardPlugin NewMeasureData Null Exception");

                throw new ArgumentNullException(@"VirtualKeyboardPlugin NewMeasureData Null Exception.");
            }

            _logger.Trace("NewMeasureData VirtualKeyboardPlugin (Event:{0})", e);

            // Time and date come from the local clock; the replacements run in this order, so text
            // inserted for one token is still searched for the later tokens.
            string replaceValue = _formatString.Replace(_timeFormat, DateTime.Now.ToString(@"HH:mm:ss"));
            replaceValue = replaceValue.Replace(_dateFormat, DateTime.Now.ToString(@"dd-MM-yyyy"));
            replaceValue = replaceValue.Replace(_valueFormat, FormatValue(e.MeasureData));
            replaceValue = replaceValue.Replace(_serialFormat, e.Sender.SerialNumber);
            replaceValue = replaceValue.Replace(_nameFormat, e.Sender.Name);

            // Matches <P>, <P:n> and <Pn>; group 1 holds the digits when present.
            string pattern = @"<P:?(\d+)?>";
            int start = 0;

            foreach (Match m in Regex.Matches(replaceValue, pattern))
            {
                int pause = 200;
                if (m.Groups.Count > 1)
                {
                    // For "<P:500>" the pause becomes 500 ms.
                    int.TryParse(m.Groups[1].Value, out pause);
                }

                // Text between the end of the previous marker and this marker; the marker itself
                // is never written.
                string subString = replaceValue.Substring(start, m.Index - start);
                // Each piece goes out as a "writeOut" config event; the Sleep below blocks this
                // thread for the pause.
                FireUpdatedConfigDataEvent("writeOut", new string[] { subString });

                //Wait
                System.Threading.Thread.Sleep(pause);

                start = m.Index + m.Length;
            }

            // Remainder after the last marker, or the whole string when there is none; sent even
            // when empty.
            string lastOne = replaceValue.Substring(start, replaceValue.Length - start);
            FireUpdatedConfigDataEvent("writeOut", new string[] { lastOne });

           }



        /// <summary>
        /// Handles formatString, decimalOption, trimValue and showPlus, matched case-insensitively,
        /// updating the field and the parameterList entry together and returning true. Other names
        /// return false; a bad value for the last three throws InvalidValueException and leaves the
        /// old setting.
        /// </summary>
        protected override bool SetConfigParameter(string parameter, string[] value)
        {

            _logger.Trace("SetConfigParameter VirtualKeyboardPlugin (Parameter:{0}, Value: {1})", parameter, value);

            if (parameter.Equals("formatString", StringComparison.OrdinalIgnoreCase))
            {
                // Taken as is; the tokens in it are not checked.
                _formatString = value[0];
                parameterList["formatString"] = value;
                return true;
            }

            if (parameter.Equals("decimalOption", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _decimalOption = (DecimalMarkMode)Enum.Parse(typeof(DecimalMarkMode), value[0], true);
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "SetConfigParameter VirtualKeyboardPlugin InvalidValueException.(Parameter: {0}, Value: {1})", parameter, value);
                    throw new InvalidValueException(Id, parameter, value);
                }

                // Reset to the culture values first. SetDecimalSeperator does not change the
                // separators for Disabled, so these values stay in effect in that mode.
                _currentDecimalSeperator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                _currentGroupSeperator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyGroupSeparator;

                // Stored only after a successful parse, so a rejected value never reaches the
                // saved file.
                parameterList["decimalOption"] = value;

                SetDecimalSeperator();

                return true;
            }

            if (parameter.Equals("trimValue", StringComparison.OrdinalIgnoreCase))
            {
                bool boolResult;

                // bool.TryParse accepts "true" or "false" in any letter case; the string is stored
                // exactly as given.
                if (bool.TryParse(value[0], out boolResult))
                {
                    _trimValue = boolResult;

                    parameterList["trimValue"] = value;

                    return true;
                }
                else
                {
                    _logger.Error("VirtualKeyboardPlugin SetConfigParameter InvalidValueException(Id: {0}, Parameter: {1}, Value: {2})", Id, "trimValue", value);

                    throw new InvalidValueException(Id, "trimValue", value);
                }



            }

            if (parameter.Equals("showPlus", StringComparison.OrdinalIgnoreCase))
            {
                bool boolResult;

                if (bool.TryParse(value[0], out boolResult))
                {
                    _showPlus = boolResult;

                    parameterList["showPlus"] = value;

                    return true;
                }
                else
                {
                    _logger.Error("VirtualKeyboardPlugin SetConfigParameter InvalidValueException(Id: {0}, Parameter: {1}, Value: {2})", Id, "showPlus", value);

                    throw new InvalidValueException(Id, "showPlus", value);
                }



            }


            return false;

        }

        /// <summary>
        /// Comma and Dot fix both marks as a pair, each the opposite of the other; LanguageSettings
        /// rereads the thread culture at call time.
        /// </summary>
        private void SetDecimalSeperator()
        {
            switch (_decimalOption)
            {
                case DecimalMarkMode.LanguageSettings:

                    _currentDecimalSeperator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                    _currentGroupSeperator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyGroupSeparator;
                    break;

                case DecimalMarkMode.Comma:

                    _currentDecimalSeperator = @",";
                    _currentGroupSeperator = @".";

                    break;

                case DecimalMarkMode.Dot:
                    _currentDecimalSeperator = @".";
                    _currentGroupSeperator = @",";

                    break;


            }
        }

        /// <summary>
        /// Persists parameterList, which SetConfigParameter keeps current, to the XML file.
        /// </summary>
        protected override void SavePluginSettings()
        {
            _logger.Trace("SavePluginSettings VirtualKeyboardPlugin");

            SaveDictonary();

        }

        /// <summary>
        /// Only traces the call; the connection state is not stored.
        /// </summary>
        protected override void ClientConnected(bool connected)
        {
            _logger.Trace("ClientConnected VirtualKeyboardPlugin");

        }



        #region Plugin Methoden
        /// <summary>
        /// Only traces the call; no state is released.
        /// </summary>
        public override void ShutDownOutput()
        {
            _logger.Trace("ShutDownOutput VirtualKeyboardPlugin");

        }


        /// <summary>
        /// Only traces the call; nothing is set up here, since all settings are read in the
        /// constructor.
        /// </summary>
        public override void InitializeOutput()
        {
            _logger.Trace("InitializeOutput VirtualKeyboardPlugin");

        }


        #endregion


        #region VirtualKeyboard Methoden

        /// <summary>
        /// Normalizes one measured value: trim whitespace, drop a lone "+" unless showPlus, return
        /// one-character values unchanged, swap the marks if the value uses the other convention,
        /// optionally strip leading zeros, then remove plus signs unless showPlus.
        /// </summary>
        public string FormatValue(string value)
        {
            _logger.Trace("FormatValue VirtualKeyboardPlugin ( Value: {0})", value);

            // Trim throws on a null value.
            value = value.Trim();

            //If it comes back empty, then return empty

            if (value.Equals(string.Empty))
            {
                return string.Empty;

            }

            if (value == "+" && !_showPlus)
            {
                return string.Empty;

            }


            // Single characters such as "5" or "-" skip all further processing.
            if (value.Length <= 1)
            {
                return value;

            }

            if (_decimalOption != DecimalMarkMode.Disabled)
            {
                // If the last group mark comes after the last decimal mark, the value uses the
                // opposite convention. In Comma mode, "1,234.5" has "." at 5 after "," at 1 and
                // becomes "1.234,5"; "12.5" has no comma (-1) and becomes "12,5". A value without
                // a group mark gives -1 on the left and is never swapped.
                if (value.LastIndexOf(_currentGroupSeperator) > value.LastIndexOf(_currentDecimalSeperator))
                {
                    // "###" holds the decimal marks while group marks turn into decimal marks, so
                    // the two swap without mixing.
                    value = value.Replace(_currentDecimalSeperator, "###");
                    value = value.Replace(_currentGroupSeperator, _currentDecimalSeperator);
                    value = value.Replace("###", _currentGroupSeperator);

                }
            }

            // Strips leading zeros and spaces after an optional sign, keeping the sign in front.
            if (_trimValue)
            {

               //lets trim it back enough so that we don't have some leftover fun...
              
               if (value[0].Equals('+') || value[0].Equals('-'))
               {
                   // Example in Dot mode: "-000.25" gives ".25" here; an all-zero "+000" gives
                   // empty and becomes "0".
                   string opValue = value.Substring(1).TrimStart(' ','0');
                   if (opValue.Equals(String.Empty)) opValue="0";

                    // Collapses a group separator that is directly followed by zeros, together
                    // with those zeros. With Dot mode, ",005.1" becomes "5.1". In Disabled mode
                    // the marks are the device's own and were not swapped, so a leading mark is
                    // its decimal mark: nothing is collapsed, and the mark gets its zero back.
                    while (_decimalOption != DecimalMarkMode.Disabled && opValue[0].Equals(_currentGroupSeperator.ToCharArray()[0]) && opValue[1].Equals("0".ToCharArray()[0]))
                    {
                        opValue = opValue.Substring(1).TrimStart('0');
                        
                    }

                    // A leading decimal mark gets a zero, so ".25" becomes "0.25" and "-000.25"
                    // ends as "-0.25".
                    if(opValue[0].Equals(_currentDecimalSeperator.ToCharArray()[0]) || _decimalOption == DecimalMarkMode.Disabled && opValue[0].Equals(_currentGroupSeperator.ToCharArray()[0]))
                    {
                        opValue = "0" + opValue;
                    }

                    else if (opValue[0].Equals(_currentGroupSeperator.ToCharArray()[0]))
                    {
                        // A leading group mark that is left over is dropped.
                        opValue = opValue.Substring(1);
                    }



                    
                   // Re-attaches the original sign character.
                   value = value[0] + opValue;
                   

               }



               else
               {
                   // Unsigned case with the same steps; "000" returns "0" at once and skips the
                   // plus removal below.
                   value = value.TrimStart(' ', '0');
                   if (value.Equals(String.Empty)) return "0";

                   while(_decimalOption != DecimalMarkMode.Disabled && value[0].Equals(_currentGroupSeperator.ToCharArray()[0]) && value[1].Equals("0".ToCharArray()[0]))
                   {
                     value = value.Substring(1).TrimStart('0');

                   }

                   // In Dot mode "0.5" trims to ".5" and leaves here as "0.5", while "007" becomes
                   // "7".
                   if (value[0].Equals(_currentDecimalSeperator.ToCharArray()[0]) || _decimalOption == DecimalMarkMode.Disabled && value[0].Equals(_currentGroupSeperator.ToCharArray()[0]))
                   {
                       value = "0" + value;
                   }

                   else if (value[0].Equals(_currentGroupSeperator.ToCharArray()[0]))
                   {
                       value = value.Substring(1);
                   }


               }


            }

            if (!_showPlus)
            {
                // Removes every "+", not only a leading one, so "+12.5" becomes "12.5".
                value = value.Replace("+", "");

            }
            return value;
        }

        #endregion

        #region Dictionary

        /// <summary>
        /// Writes each key as an element under a DataItem root with one value child per array
        /// entry, such as trimValue holding a value element with True; the file is overwritten.
        /// </summary>
        private void SaveDictonary()
        {
            _logger.Trace("SaveDictionary VirtualKeyboardPlugin");

            XElement store = new XElement("DataItem",
                           from kvp in parameterList
                           select new XElement(kvp.Key,
                               from value in kvp.Value
                               select new XElement("value", value)));

            store.Save(_configFile);

        }

        /// <summary>
        /// Reads the format SaveDictonary writes back into parameterList with case-insensitive
        /// keys, so the constructor's lookups match any casing in the file; keys that differ only
        /// in case count as duplicates and make the load fail. On any failure it logs, sets
        /// IsActive, returns false and leaves parameterList unchanged.
        /// </summary>
        private bool LoadDictionary()
        {
            _logger.Trace("LoadDictionary VirtualKeyboardPlugin");

            bool ret = true;
            try
            {
                parameterList = XElement.Load(_configFile)
                   .Elements()
                   .ToDictionary(
                       e => e.Name.LocalName,
                       e => e.Elements().Select(v => (string)v).ToArray(),
                       StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Xml.XmlException xmlEx)
            {
                IsActive = true;
                ret = false;
                _logger.ErrorException(xmlEx, "VirtualKeyboard failed to read ConfigFile: {0}", _configFile);

            }
            catch (FileNotFoundException fnfEx)
            {
                IsActive = true;
                ret = false;
                _logger.ErrorException(fnfEx, "VirtualKeyboard file not found: {0}", _configFile);
            }
            catch (Exception ex)
            {
                IsActive = true;
                ret = false;
                _logger.ErrorException(ex, "VirtualKeyboard unexpected error while loading: {0}", _configFile);
            }

            return ret;



        }

        #endregion

    }


}
