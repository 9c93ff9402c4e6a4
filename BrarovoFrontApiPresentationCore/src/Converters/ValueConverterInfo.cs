/*
 * Pairs a converter with the parameter it receives, as one step in the list ChainConverter walks.
 */
using System.Windows.Data;

namespace Brarovo.Front.Api.Presentation.Core.Converters
{
    public sealed class ValueConverterInfo
    {
        /// <summary>
        /// Преоразователь
        /// </summary>
        public IValueConverter Converter { get; set; }

        /// <summary>
        /// Параметр-преобразователя
        /// </summary>
        public object Parameter { get; set; }
    }
}
