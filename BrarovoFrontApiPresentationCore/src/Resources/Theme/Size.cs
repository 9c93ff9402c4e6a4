/*
 * Named size entry of a theme, written as a Size element.
 */
namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed class Size : Resource
    {
        public Size()
        {
        }

        public Size(string name, string value) : base(name, value)
        {
        }
    }
}
