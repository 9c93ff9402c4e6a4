//------------------------------------------------------------------------------
// Strongly typed access to PluginResources.resx, in the form of a ResXFileCodeGenerator
// class. Kept by hand: add a property here for each string added to the .resx.
//------------------------------------------------------------------------------

using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Resources
{
    /// <summary>
    /// User-visible messages of the plug-in. The neutral resources are Russian.
    /// </summary>
    internal class PluginResources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal PluginResources()
        {
        }

        /// <summary>
        /// The embedded resources are named after this class's full name (set in the csproj).
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan is null)
                {
                    resourceMan = new ResourceManager(
                        "Brarovo.Front.Api.WebKassaKzPlugin.Resources.PluginResources",
                        typeof(PluginResources).Assembly);
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the thread's CurrentUICulture for lookups through this class; null uses it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>
        /// Notice shown when the device settings change while a cafe session is open.
        /// </summary>
        internal static string CloseShiftToChangeConnectionSettings =>
            ResourceManager.GetString("CloseShiftToChangeConnectionSettings", resourceCulture);

        /// <summary>
        /// Non-JSON reply with HTTP 401/403. {0} = HTTP status code, {1} = detail text.
        /// </summary>
        internal static string WebKassaRequestRejected =>
            ResourceManager.GetString("WebKassaRequestRejected", resourceCulture);

        /// <summary>
        /// Any other non-JSON reply. {0} = HTTP status code, {1} = detail text.
        /// </summary>
        internal static string WebKassaUnexpectedResponse =>
            ResourceManager.GetString("WebKassaUnexpectedResponse", resourceCulture);
    }
}
