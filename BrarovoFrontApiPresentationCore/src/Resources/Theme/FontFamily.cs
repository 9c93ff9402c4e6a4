/*
 * Named font family entry of a theme, written as a FontFamily element.
 */
namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed class FontFamily : Resource
    {
        public FontFamily()
        {
        }

        public FontFamily(string name, string value) : base(name, value)
        {
        }
    }
}
