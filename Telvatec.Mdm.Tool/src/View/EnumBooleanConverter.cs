using System;
using System.Globalization;
using System.Windows.Data;

namespace Telvatec.Mdm.Tool.View
{
    /// <summary>
    /// Lets a radio button stand for one enum value: checked when the bound value's name equals
    /// the converter parameter, and checking it sets that value.
    /// </summary>
    public class EnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
    }
}
