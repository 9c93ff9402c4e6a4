/*
 * Maps a bool to Visible or Collapsed and a Visibility back to a bool.
 * ValueConverterHelper.TrueIsVisible reads the converter parameter to choose the direct or the
 * inverted mapping. Input that is null, unset or not a bool converts to
 * DependencyProperty.UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brarovo.Front.Api.Presentation.Core.Converters
{
    [ValueConversion(typeof (bool), typeof (Visibility))]
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || Equals(value, DependencyProperty.UnsetValue) || !(value is bool))
            {
                return DependencyProperty.UnsetValue;
            }
            // With parameter false, true becomes Collapsed and false becomes Visible; a null or
            // true parameter keeps the direct mapping.
            return ValueConverterHelper.TrueIsVisible(parameter)
                ? (bool) value ? Visibility.Visible : Visibility.Collapsed
                : (bool) value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || Equals(value, DependencyProperty.UnsetValue))
            {
                return DependencyProperty.UnsetValue;
            }
            // A non-Visibility value gives false. Hidden also gives false in both modes, because
            // only the matching Visible or Collapsed value counts as true.
            return ValueConverterHelper.TrueIsVisible(parameter)
                ? value is Visibility && (Visibility) value == Visibility.Visible
                : value is Visibility && (Visibility) value == Visibility.Collapsed;
        }
    }
}
