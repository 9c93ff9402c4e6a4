// Stands in for the host program's plug-in API (Brarovo.Front.Api): restaurant, terminals, users.
namespace Brarovo.Front.Api.Data.Organization
{
    public interface IRestaurant { }
    public interface ITerminal { }
    public interface ITerminalsGroup { }

    public class Restaurant : IRestaurant { public string Name { get; set; } }
    public class Terminal : ITerminal { public string Name { get; set; } }
    public class TerminalsGroup : ITerminalsGroup { public string Name { get; set; } }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }

    public class User : IUser
    {
        public string Name { get; set; }
    }
}
