/*
 * Lets XAML write {Ui Key} for localized text. The extension expands into a one-way binding whose
 * path is the indexer of the single shared UiText instance. When LangInfo reports a language
 * change, UiText raises one indexer change notification, and every such binding re-reads its text
 * without reloading the view. Values holds the text for each key as a small array of translations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;
using Updater.Localization;

namespace Updater
{

	/// <summary>
	/// Declares the produced value as string so XAML tooling can type-check uses of the extension.
	/// </summary>
	[MarkupExtensionReturnType(typeof(string))]
	public sealed class UiExtension : MarkupExtension
	{
		public string Key { get; set; }

		/// <summary>
		/// The parameterless constructor serves the named form {Ui Key=Home}; the other serves the
		/// positional form {Ui Home}.
		/// </summary>
		public UiExtension() { }

		public UiExtension(string key)
		{
			Key = key;
		}

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			// Key becomes an indexer path: for example, Key "Settings" gives "[Settings]" on
			// UiText.Instance. OneWay is enough because the text is never written back.
			var binding = new Binding("[" + Key + "]")
			{
				Source = UiText.Instance,
				Mode = BindingMode.OneWay,
			};

			// Delegating to Binding.ProvideValue makes the result behave exactly like a {Binding}
			// written in XAML, including inside templates.
			return binding.ProvideValue(serviceProvider);
		}
	}

	public sealed partial class UiText : INotifyPropertyChanged
	{
		/// <summary>
		/// Created once when the type initializes; all {Ui} bindings share this instance, so one
		/// notification reaches them all.
		/// </summary>
		public static UiText Instance { get; } = new UiText();

		public event PropertyChangedEventHandler PropertyChanged;

		private UiText()
		{
			// The handler stays attached for the life of the static instance, so language changes
			// are observed for the whole process.
			LangInfo.LanguageChanged += () =>
			{
				// "Item[]" is the property name WPF listens for on indexers; raising it refreshes
				// every bracketed binding to this object in one step.
				PropertyChanged?.Invoke(
					this,
					new PropertyChangedEventArgs("Item[]")
				);
			};
		}

		/// <summary>
		/// Each array holds the Russian text at index 0 and the English text at index 1. Keys
		/// compare case-sensitively with the default comparer. Because the initializer uses index
		/// assignments, a repeated key silently overwrites the earlier entry instead of throwing.
		/// </summary>
		private static readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]>
		{
			// Navigation
			["Home"] = new[] { "Главная", "Home" },
			["News"] = new[] { "Новости", "News" },
			["Notifications"] = new[] { "Уведомления", "Notifications" },
			["Settings"] = new[] { "Настройки", "Settings" },
			["VerifyFiles"] = new[] { "Проверить файлы", "Verify files" },
			["ClientFolder"] = new[] { "Папка клиента", "Client folder" },
			["LatestNews"] = new[] { "ПОСЛЕДНИЕ НОВОСТИ", "LATEST NEWS" },
			["More"] = new[] { "ПОДРОБНЕЕ  →", "READ MORE  →" },
			["Soon"] = new[] { "СКОРО", "SOON" },
			["Opening"] = new[] { "Подготовка к открытию", "Getting ready for launch" },
			["OpeningDetail"] = new[] { "Расписание запуска и первые этапы сервера.", "Launch schedule and the server's first stages." },
			["Client"] = new[] { "КЛИЕНТ", "CLIENT" },
			["ClientCheck"] = new[] { "Проверка игрового клиента", "Verify the game client" },
			["ClientCheckDetail"] = new[] { "Как подготовить файлы клиента перед стартом.", "Prepare your game files before launch." },
			["GameClientCaps"] = new[] { "ИГРОВОЙ КЛИЕНТ", "GAME CLIENT" },
			["ClientState"] = new[] { "СОСТОЯНИЕ КЛИЕНТА", "CLIENT STATUS" },
			["CurrentOperation"] = new[] { "ТЕКУЩАЯ ОПЕРАЦИЯ", "CURRENT OPERATION" },
			["Speed"] = new[] { "СКОРОСТЬ", "SPEED" },
			["Files"] = new[] { "ФАЙЛЫ", "FILES" },
			["State"] = new[] { "СОСТОЯНИЕ", "STATUS" },
			["FilesKept"] = new[] { "Загруженные файлы сохраняются", "Installed files are kept" },
			["Stages"] = new[] { "ЭТАПЫ", "STAGES" },
			["Preparing"] = new[] { "Подготовка клиента", "Preparing the client" },
			["FinalCheck"] = new[] { "Завершение", "Finishing" },
			["PauseHelp"] = new[] { "Операцию можно поставить на паузу и продолжить позже.", "You can pause this operation and resume it later." },
			["Back"] = new[] { "Назад", "Back" },
			["LoadingNews"] = new[] { "Загружаем новости...", "Loading news..." },
			["Read"] = new[] { "ЧИТАТЬ  →", "READ  →" },
			["EventCenter"] = new[] { "ЦЕНТР СОБЫТИЙ", "EVENT CENTER" },
			["NoNotifications"] = new[] { "Уведомлений пока нет", "No notifications yet" },
			["NotificationsDetail"] = new[] {
				"Здесь будут появляться реальные события лаунчера и сервера"
				+ " после подключения источника уведомлений. Сейчас тестовые"
				+ " сообщения отключены.",
				"Launcher and server events will appear here when the"
				+ " notification feed is connected."
			},
			["NotificationsDisconnected"] = new[] { "ИСТОЧНИК УВЕДОМЛЕНИЙ НЕ ПОДКЛЮЧЕН", "NOTIFICATION FEED NOT CONNECTED" },
			// Settings
			["ClientParameters"] = new[] { "ПАРАМЕТРЫ КЛИЕНТА", "CLIENT SETTINGS" },
			["General"] = new[] { "Основные", "General" },
			["GameClient"] = new[] { "Игровой клиент", "Game client" },
			["Language"] = new[] { "Язык интерфейса", "Interface language" },
			["About"] = new[] { "О лаунчере", "About" },
			["GeneralSettings"] = new[] { "Основные настройки", "General settings" },
			["GeneralDetail"] = new[] { "Краткая информация о текущей конфигурации клиента.", "Your current client configuration." },
			["GameFolder"] = new[] { "Папка игрового клиента", "Game client folder" },
			["Languages"] = new[] { "Русский или English", "Russian or English" },
			["FolderDetail"] = new[] { "Папка, в которой находятся файлы Lineage 2 и каталог system.", "The folder containing Lineage 2 files and the system directory." },
			["CurrentPath"] = new[] { "ТЕКУЩИЙ ПУТЬ", "CURRENT PATH" },
			["SelectFolder"] = new[] { "Выбрать папку клиента", "Select client folder" },
			["FolderChangeDetail"] = new[] { "После смены папки нажмите «Проверить» или «Установить», чтобы проверить или скачать клиент.", "After changing the folder, select Verify or Install to check or download the client." },
			["SelectLanguage"] = new[] { "Выберите язык лаунчера. Изменение применяется сразу.", "Choose the launcher language. Changes apply immediately." },
			["AboutDetail"] = new[] { "Лаунчер Symeria - Another World. High Five x100.", "Symeria - Another World launcher. High Five x100." },
			["LauncherVersion"] = new[] { "Версия лаунчера", "Launcher version" },
			["Chronicles"] = new[] { "Хроники", "Chronicles" },
			["AutoSave"] = new[] { "НАСТРОЙКИ СОХРАНЯЮТСЯ АВТОМАТИЧЕСКИ", "SETTINGS ARE SAVED AUTOMATICALLY" },
			["Minimize"] = new[] { "Свернуть", "Minimize" },
			["Close"] = new[] { "Закрыть", "Close" },
			["SelectDirectory"] = new[] { "Выберите каталог, в котором находится папка system.", "Choose the folder containing the system directory." },
			["PathValidated"] = new[] { "Путь будет проверен перед сохранением", "The path will be validated before saving" },
			["Cancel"] = new[] { "Отмена", "Cancel" },
			["ClientUpdateTitle"] = new[] { "Обновление клиента", "Game client update" },
			["ClientUpdateAvailable"] = new[] { "Доступно новое обновление клиента игры. Обновить?", "A new game client update is available. Update now?" },
			["UpdateNow"] = new[] { "Обновить", "Update" },
			["Later"] = new[] { "Позже", "Later" },
			["OtherFolder"] = new[] { "Выбрать другую папку", "Choose another folder" },
			["L2Home"] = new[] { "ГЛАВНАЯ", "HOME" },
			["L2News"] = new[] { "НОВОСТИ", "NEWS" },
			["L2Rules"] = new[] { "ПРАВИЛА", "RULES" },
			["L2Donate"] = new[] { "ДОНАТ", "DONATE" },
			["L2Site"] = new[] { "Сайт", "Website" },
			["L2Cabinet"] = new[] { "Личный кабинет", "Account" },
			["L2Client"] = new[] { "Клиент", "Client" },
			["L2State"] = new[] { "Состояние", "Status" },
			["L2Server"] = new[] { "Сервер", "Server" },
			["L2Launcher"] = new[] { "Лаунчер", "Launcher" },
			["L2GameFolder"] = new[] { "Папка игры", "Game folder" },
			["L2OpenFolder"] = new[] { "Открыть папку", "Open folder" },
			["L2Speed"] = new[] { "Скорость", "Speed" },
			["L2Files"] = new[] { "Файлы", "Files" },
			["L2Check"] = new[] { "Проверить", "Check Files" },
		};

	}
}
