/*
 * A Resource subtype carrying a Name and string Value, constructible empty or from both.
 */
namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed class GridSize : Resource
    {
        public GridSize()
        {
        }

        public GridSize(string name, string value) : base(name, value)
        {
        }
    }
}
