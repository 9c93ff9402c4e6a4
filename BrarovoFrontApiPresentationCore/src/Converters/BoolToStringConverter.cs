/*
 * Turns a bound bool into one of two configurable strings for one-way bindings. Null, unset or
 * non-bool input gives DependencyProperty.UnsetValue, so the binding falls back to its fallback
 * value. ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brarovo.Front.Api.Presentation.Core.Converters
{
    [ValueConversion(typeof(bool), typeof(string))]
    public sealed class BoolToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || Equals(value, DependencyProperty.UnsetValue) || !(value is bool))
            {
                return DependencyProperty.UnsetValue;
            }

            return (bool)value ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The interpolated defaults come from bool.ToString, so they are "False" and "True" unless
        /// set in XAML.
        /// </summary>
        public string FalseValue { get; set; } = $"{false}";

        public string TrueValue { get; set; } = $"{true}";
    }
}
