namespace Updater.Localization
{
    /// <summary>
    /// Holds every translation and picks one when read, so a status text already shown follows a
    /// later language switch. Thai without its own text falls back to English.
    /// </summary>
    public sealed class LocString
    {
        private readonly string _rus;
        private readonly string _eng;
        private readonly string _thai;

        public LocString(string rus, string eng, string thai = null)
        {
            _rus = rus;
            _eng = eng;
            _thai = thai;
        }

        public string GetLocStr
        {
            get
            {
                switch (LangInfo.Lang)
                {
                    case Languages.Rus:
                        return _rus;
                    case Languages.Thai:
                        return _thai ?? _eng;
                    default:
                        return _eng;
                }
            }
        }

        /// <summary>
        /// Text that needs no translation, such as a byte count, reads the same in every language.
        /// </summary>
        public static implicit operator LocString(string text)
        {
            return text == null ? null : new LocString(text, text, text);
        }

        public override string ToString()
        {
            return GetLocStr;
        }
    }
}
