using System;
using System.Globalization;
using Updater.Properties;

namespace Updater.Localization
{
    /// <summary>
    /// The chosen language is kept in the user settings beside SavePath. Until the player confirms
    /// one, the language of the Windows interface is suggested.
    /// </summary>
    public static class LanguagePreferences
    {
        public static Languages Load(out bool confirmed)
        {
            Languages saved = Languages.Eng;
            confirmed = Settings.Default.LanguageConfirmed &&
                Enum.TryParse(Settings.Default.Language, out saved) &&
                Enum.IsDefined(typeof(Languages), saved);
            if (confirmed)
            {
                return saved;
            }

            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "ru":
                    return Languages.Rus;
                case "th":
                    return Languages.Thai;
                default:
                    return Languages.Eng;
            }
        }

        public static void SaveConfirmed(Languages language)
        {
            Settings.Default.Language = language.ToString();
            Settings.Default.LanguageConfirmed = true;
            Settings.Default.Save();
        }
    }
}
