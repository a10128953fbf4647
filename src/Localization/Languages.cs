/*
 * The three interface languages; Rus, being first, is the enum's default value.
 */
namespace Updater.Localization
{
    public enum Languages
    {
        Rus,
        Eng,
        Thai
    }
}
