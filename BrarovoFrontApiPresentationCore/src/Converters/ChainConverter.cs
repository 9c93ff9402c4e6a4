/*
 * Runs a value through an ordered list of converters passed as the binding parameter, each a
 * ValueConverterInfo that pairs a converter with its own parameter. Convert applies them front to
 * back and ConvertBack applies them back to front. For a list [A, B], Convert gives B(A(v)) and
 * ConvertBack gives A.ConvertBack(B.ConvertBack(v)).
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Brarovo.Front.Api.Presentation.Core.Converters
{
    public sealed class ChainConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null parameter makes both directions return null. An empty list returns the value
            // unchanged because Aggregate starts from it.
            var converterInfos = (IEnumerable) parameter;
            if (converterInfos == null)
            {
                return null;
            }

            return converterInfos
                .Cast<ValueConverterInfo>()
                .Aggregate(value, (current, converterInfo) => converterInfo.Converter
                    .Convert(current, typeof(object), converterInfo.Parameter, culture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var converterInfos = (IEnumerable)parameter;
            if (converterInfos == null)
            {
                return null;
            }

            return converterInfos
                .Cast<ValueConverterInfo>()
                .Reverse()
                .Aggregate(value, (current, converterInfo) => converterInfo.Converter
                    .ConvertBack(current, typeof(object), converterInfo.Parameter, culture));
        }
    }
}
