using Updater.Localization;

namespace Updater
{
	public sealed partial class UiText
	{
		/// <summary>
		/// Russian reads index 0 and every other language, Thai included, index 1.
		/// </summary>
		public string this[string key] => Values[key][LangInfo.Lang == Languages.Rus ? 0 : 1];
	}
}
