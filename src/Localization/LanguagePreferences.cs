using System;
using System.Globalization;
using System.IO;

namespace Updater.Localization
{
    /// <summary>
    /// The chosen language is kept in a file of the per-user folder that also records the game
    /// folder, because user settings are kept per exe location and the launcher's copy in the game
    /// folder must find the choice too. Until the player confirms one, the language of the Windows
    /// interface is suggested.
    /// </summary>
    public static class LanguagePreferences
    {
        public static string StatePath { get; set; }

        public static Languages Load(out bool confirmed)
        {
            Languages saved = Languages.Eng;
            confirmed = File.Exists(StatePath) &&
                Enum.TryParse(File.ReadAllText(StatePath).Trim(), out saved) &&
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
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, language.ToString());
        }
    }
}
