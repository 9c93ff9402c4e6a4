/*
 * Named font size entry of a theme, written as a FontSize element.
 */
namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed class FontSize : Resource
    {
        public FontSize()
        {
        }

        public FontSize(string name, string value) : base(name, value)
        {
        }
    }
}
