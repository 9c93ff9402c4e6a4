/*
 * Named brush entry of a theme, written as a Brush element.
 */
namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed class Brush : Resource
    {
        public Brush()
        {
        }

        public Brush(string name, string value) : base(name, value)
        {
        }
    }
}
