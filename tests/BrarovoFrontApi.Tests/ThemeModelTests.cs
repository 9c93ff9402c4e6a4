/*
 * Checks that the theme model round-trips through XmlSerializer. A Themes root holds Theme
 * elements with a Name and an optional BasedOn, and each theme lists resources whose element name
 * picks the resource class while the element text becomes its Value.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Front.Api.Presentation.Core.Resources.Theme;
using Xunit;

namespace BrarovoFrontApi.Tests
{
    public class ThemeModelTests
    {
        [Fact]
        public void ThemesDocumentIsReadAndWrittenBackWithItsResourceKinds()
        {
            const string xml = "<Themes><Theme Name=\"Light\"><Brush Name=\"Back\">#FFFFFFFF</Brush><FontSize Name=\"Big\">18</FontSize></Theme>" +
                               "<Theme Name=\"Dark\" BasedOn=\"Light\"><FontFamily Name=\"Font\">Arial</FontFamily><Size Name=\"Row\">40</Size></Theme></Themes>";
            var serializer = new XmlSerializer(typeof(Themes));

            var themes = (Themes)serializer.Deserialize(new StringReader(xml));

            Assert.Equal(new[] { "Light", "Dark" }, themes.Items.Select(t => t.Name));
            Assert.Equal("Light", themes.Items[1].BasedOn);
            Assert.IsType<Brush>(themes.Items[0].Resources[0]);
            Assert.Equal("18", themes.Items[0].Resources.OfType<FontSize>().Single().Value);
            // Resources keep document order, so Size is second in Dark after FontFamily.
            Assert.IsType<Size>(themes.Items[1].Resources[1]);

            // Serialising and re-reading must keep each resource's kind and value, and must write
            // a resource back as an element with a Name attribute and text content.
            var writer = new StringWriter();
            serializer.Serialize(writer, themes);
            var reread = (Themes)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal("Arial", reread.Items[1].Resources.OfType<FontFamily>().Single().Value);
            Assert.Contains("<Brush Name=\"Back\">#FFFFFFFF</Brush>", writer.ToString());
        }
    }
}
