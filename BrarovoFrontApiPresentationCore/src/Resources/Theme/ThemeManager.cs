using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    /// <summary>
    /// Serves the values of the Themes document that ships with the library. The first theme of the
    /// document is the current one; a key it lacks is looked up in the theme it is based on.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly Lazy<Themes> LoadedThemes = new Lazy<Themes>(LoadThemes);

        public static bool IsInDesignModeStatic =>
            (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;

        /// <summary>
        /// Returns the WPF value of the entry, or null when no theme holds the key. A found value is
        /// left to the caller's cache (canCache is false), an unknown key to WPF's.
        /// </summary>
        public static object GetResourceValue(string key, out bool canCache)
        {
            var themes = LoadedThemes.Value.Items;
            var theme = themes.FirstOrDefault();
            while (theme != null)
            {
                var resource = theme.Resources?.FirstOrDefault(r => r.Name == key);
                if (resource != null)
                {
                    canCache = false;
                    return ToValue(resource);
                }

                theme = themes.FirstOrDefault(t => t.Name == theme.BasedOn);
            }

            canCache = true;
            return null;
        }

        private static object ToValue(Resource resource)
        {
            switch (resource)
            {
                case Brush _:
                    return new System.Windows.Media.BrushConverter().ConvertFromInvariantString(resource.Value);
                case FontFamily _:
                    return new System.Windows.Media.FontFamily(resource.Value);
                case FontSize _:
                case Size _:
                    return double.Parse(resource.Value, CultureInfo.InvariantCulture);
                default:
                    return resource.Value;
            }
        }

        private static Themes LoadThemes()
        {
            using (var stream = typeof(ThemeManager).Assembly.GetManifestResourceStream(typeof(ThemeManager).Namespace + ".Themes.xml"))
            {
                return (Themes)new XmlSerializer(typeof(Themes)).Deserialize(stream);
            }
        }
    }
}
