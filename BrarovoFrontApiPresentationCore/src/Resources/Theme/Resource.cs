/*
 * Base theme entry that XmlSerializer writes with Name as an attribute and Value as element text.
 * Deserialization needs the empty constructor.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public class Resource
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }

        public Resource()
        {
        }

        public Resource(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }
    }
}
