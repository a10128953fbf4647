using System;

namespace Updater.Localization
{
    /// <summary>
    /// The one current interface language. Setting a different value raises LanguageChanged, which
    /// every open window and UiText listen to.
    /// </summary>
    public static class LangInfo
    {
        private static Languages _lang = Languages.Rus;

        public static event Action LanguageChanged;

        public static Languages Lang
        {
            get { return _lang; }
            set
            {
                if (_lang == value) return;
                _lang = value;
                LanguageChanged?.Invoke();
            }
        }
    }
}
