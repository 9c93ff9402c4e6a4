/*
 * Outside design mode, ThemeManager answers this dictionary's lookups through a static cache
 * shared by every instance. In design mode the stored entries are used as usual.
 */
using System.Collections.Generic;
using System.Windows;

namespace Brarovo.Front.Api.Presentation.Core.Resources.Theme
{
    public sealed partial class ThemeResourceDictionary : ResourceDictionary
    {
        protected override void OnGettingValue(object key, ref object value, out bool canCache)
        {
            if (ThemeManager.IsInDesignModeStatic)
            {
                base.OnGettingValue(key, ref value, out canCache);

                return;
            }

            // WPF is always told not to cache, so every lookup comes back here. Values that
            // GetResourceValue marks as not cacheable stay in the static cache until ResetCache
            // clears it.
            canCache = false;

            if (Cache.TryGetValue(key, out value))
            {
                return;
            }

            value = ThemeManager.GetResourceValue((string)key, out canCache);

            if (!canCache)
            {
                Cache.Add(key, value);
            }
        }

        private static readonly Dictionary<object, object> Cache = new Dictionary<object, object>();

        public static void ResetCache()
        {
            Cache.Clear();
        }
    }
}
