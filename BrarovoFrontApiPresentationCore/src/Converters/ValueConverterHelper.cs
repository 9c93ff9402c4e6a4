/*
 * A null parameter or a boolean true selects the mapping where true means visible.
 */
namespace Brarovo.Front.Api.Presentation.Core.Converters
{
    internal static class ValueConverterHelper
    {
        internal static bool TrueIsVisible(object parameter)
        {
            return parameter == null || (parameter is bool && (bool) parameter);
        }
    }
}
