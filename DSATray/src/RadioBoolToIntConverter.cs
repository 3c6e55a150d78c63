/*
 * Binds an int source to radio buttons. Each button's ConverterParameter holds its int, Convert
 * tests equality with it, and ConvertBack writes that int back when a button becomes checked.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DSATray
{
    public class RadioBoolToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }

            int val = (int)value;
            return parameter != null && val == int.Parse(parameter.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking returns DoNothing, so only the newly checked button updates the source.
            if (value == null || !value.Equals(true))
            {
                return Binding.DoNothing;
            }

            // The parameter is parsed as in Convert, so the int source gets an int.
            return int.Parse(parameter.ToString());
        }
    }
}
