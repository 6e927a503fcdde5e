using System;
using System.Globalization;
using Xamarin.Forms;

namespace TelroDor.Extensions
{
    /// <summary>
    /// A mode's bool? as its text (parameter Setting): internal, external or not known yet.
    /// </summary>
    public class BoolToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var mode = value as bool?;
            if (mode == null)
                return "Unknown";
            return mode.Value ? "Internal" : "External";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// bool? to bool; a null value gives the parameter parsed as a bool.
    /// </summary>
    public class ParseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var flag = value as bool?;
            return flag ?? bool.Parse(parameter.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The typeface index as the picker names it.
    /// </summary>
    public class IntToStringConverter : IValueConverter
    {
        static readonly string[] names = { "Small", "Middle", "Large" };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int index = (int)value;
            return index >= 0 && index < names.Length ? names[index] : "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// An indicator's state as its image (parameter Power, Alarm, Light or Bluetooth).
    /// </summary>
    public class BoolToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool on = value is bool flag && flag;
            return ImageSource.FromFile(parameter.ToString().ToLowerInvariant() + (on ? "on.png" : "off.png"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
