/*
 * XML shape of one named theme. Its resources form a flat list where each child element's name
 * (FontSize, Brush, FontFamily or Size) picks the Resource subclass to create. BasedOn is kept as
 * a plain string attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed class Theme
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement(nameof(FontSize), typeof(FontSize))]
        [XmlElement(nameof(Brush), typeof(Brush))]
        [XmlElement(nameof(FontFamily), typeof(FontFamily))]
        [XmlElement(nameof(Size), typeof(Size))]
        public List<Resource> Resources { get; set; }

        [XmlAttribute]
        public string BasedOn { get; set; }

        public Theme()
        {
        }

        public Theme(string name, List<Resource> resources)
        {
            this.Name = name;
            this.Resources = resources;
        }
    }
}
