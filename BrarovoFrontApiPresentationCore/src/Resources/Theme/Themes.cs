/*
 * Root XML list of themes, each read from a Theme child element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed class Themes
    {
        [XmlElement(nameof(Theme), typeof(Theme))]
        public List<Theme> Items { get; set; }
    }
}
