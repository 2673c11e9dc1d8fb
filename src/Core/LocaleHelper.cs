/*
 * Reads the selected locale's identifier code from Unity Localization, returning an empty string
 * when no locale is selected yet, the code is null, or the lookup throws.
 */
using UnityEngine.Localization.Settings;

namespace SBGCosmetics.Core;

public static class LocaleHelper
{
    /// <summary>
    /// Game's current locale code (e.g. "de", "es", "en"). "" if not yet known.
    /// </summary>
    public static string CurrentLocaleCode()
    {
        try
        {
            var loc = LocalizationSettings.SelectedLocale;
            if (loc == null) return "";
            return loc.Identifier.Code ?? "";
        }
        catch
        {
            return "";
        }
    }
}
