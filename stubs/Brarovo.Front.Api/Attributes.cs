// Stands in for the host program's plug-in API (Brarovo.Front.Api): attributes.
using System;

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>The licence module a plug-in needs; the host checks it when the plug-in registers a device factory.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Attributes.JetBrains
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses nothing from it.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute { }
}
