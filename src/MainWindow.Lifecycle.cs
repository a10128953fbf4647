/*
 * Drives the main window from construction to shutdown. The constructor applies a cached or
 * built-in update configuration so the window can render before any network call, and
 * LoadUpdateConfigAfterFirstRenderAsync later replaces it with one downloaded from the candidate
 * URLs, then writes it back to a per-user cache. Every close goes through ShutdownLauncher. It
 * cancels the shared CancellationTokenSource, awaits the running operation and the update-check
 * task, saves settings, and only then sets _allowClose so OnClosing lets the window go. The game
 * folder is chosen, checked with a write probe and persisted through SaveGameDirectory, which
 * swaps a rejected folder for a default-named child. StartUpdateTask resets per-session flags and
 * runs the update on a worker, then finishes on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Collections;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.Properties;
using Updater.UtilsClasses;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Updater
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private readonly Random _emberRandom = new Random();
        /// <summary>
        /// Starts true. While it stays true, StartUpdateTask returns at once and a language change
        /// does not reload the news.
        /// </summary>
        private bool _isInitializing = true;
        private string _serverState = "unknown";
        /// <summary>
        /// Each LocString holds one message in Russian, English and Thai, in that order. Info is
        /// assigned the LocString itself, so raising Info again after a language change re-renders
        /// it in the new language.
        /// </summary>
        private LocString _startText = new LocString("Готов к работе", "Ready to work", "พร้อมใช้งาน");
        private LocString _initText = new LocString("Инициализация", "Initialization", "กำลังเริ่มต้น");
        private LocString _cancelText = new LocString("Отменено пользователем", "Cancelled by user", "ยกเลิกโดยผู้ใช้");
        private LocString _getUpdateInfo = new LocString("Получение информации об обновлении", "Getting update information", "กำลังรับข้อมูลอัปเดต");
        private LocString _createFolders = new LocString("Создание папок", "Creating folders", "กำลังสร้างโฟลเดอร์");
        private LocString _updateSuccess = new LocString("Обновление завершено успешно", "Update completed successfully", "อัปเดตเสร็จสมบูรณ์");
        private LocString _updateError = new LocString("Произошли ошибки при обновлении", "Errors occurred during update", "เกิดข้อผิดพลาดระหว่างอัปเดต");
        private LocString _checkFiles = new LocString("Проверка файлов для обновления", "Checking files for update", "กำลังตรวจสอบไฟล์สำหรับอัปเดต");
        private LocString _checkFilesPreparing = new LocString("Подготовка к проверке файлов", "Preparing file verification", "กำลังเตรียมตรวจสอบไฟล์");
        private LocString _cleanExtraFiles = new LocString("Удаление лишних файлов", "Removing unlisted files", "กำลังลบไฟล์ที่ไม่อยู่ในแพตช์");
        private LocString _selfUpdateStr = new LocString("Доступна новая версия лаунчера", "New version of updater is available", "มีเวอร์ชันใหม่ของลอนเชอร์");
        private LocString _maintenanceStr = new LocString("Лаунчер находится на обслуживании. Скачайте патч с сайта.", "Updater is under maintenance. Please download the patch from the website.", "ลอนเชอร์อยู่ระหว่างการบำรุงรักษา โปรดดาวน์โหลดแพตช์จากเว็บไซต์");
        /// <summary>
        /// Holds the base URL the configuration was last loaded from. GetUpdateConfig and
        /// LoadUpdateConfigAfterFirstRenderAsync overwrite it with the candidate that answered, and
        /// the load-error messages append the config file name to it.
        /// </summary>
        private string _updateUrl = "https://patch.site.example/game/updater/";
        private string _patchDownloadUrl = "";
        /// <summary>
        /// Defaults to the folder the launcher runs from, until a saved game folder is applied.
        /// </summary>
        private string _savePath = AppDomain.CurrentDomain.BaseDirectory;
        private string _rootFolderName = "";
        /// <summary>
        /// StartUpdateTask replaces this with a fresh source for each operation, and
        /// ShutdownLauncher cancels it. The worker only ever sees the token of the source that was
        /// current when it started.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Created in the signalled state, so anything waiting on it proceeds until it is reset.
        /// </summary>
        private readonly ManualResetEventSlim _pauseGate = new ManualResetEventSlim(true);
        private string _smokeActiveSection = "home";
        private double _maxProgressFile = 100;
        private double _maxProgressFull = 100;
        private double _progressBarContainerWidth = 1160;

        public MainWindow()
        {
            try
            {
                // Expect100Continue and TLS 1.2 are set before any web request is made, so every
                // later download uses them.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Hooked before InitializeComponent, so an assembly that fails to load while the
                // XAML is built already reaches the handler.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                SetLanguage();
                InitializeComponent();
                // Only the local cache or the built-in defaults are used here, so the constructor
                // never waits on the network. The downloaded configuration arrives later through
                // LoadUpdateConfigAfterFirstRenderAsync.
                _updateConfig = LoadCachedUpdateConfig() ?? CreateFallbackUpdateConfig();
                // The saved folder is applied before PersistInitialLauncherDirectoryIfNeeded,
                // which compares the launcher folder against the configured game folder.
                LoadSavedGameDirectory();
                PersistInitialLauncherDirectoryIfNeeded();
                CreateCommands();
                // DataContext is set before the path properties are raised, so the bindings read
                // the values loaded above.
                DataContext = this;
                OnPropertyChanged(nameof(LauncherPath));
                OnPropertyChanged(nameof(GameClientPath));
                RefreshPathFields();
                Info = _startText;
                // A blank title in the configuration falls back to the fixed launcher name.
                // LoadUpdateConfigAfterFirstRenderAsync applies the same rule.
                Title = string.IsNullOrWhiteSpace(_updateConfig.UpdaterTitle)
                    ? "Symeria Launcher"
                    : _updateConfig.UpdaterTitle;
                // Removed again in OnClosed. Without that, the event would keep this window
                // reachable after it closes.
                LangInfo.LanguageChanged += OnLanguageChangedGlobal;
                HomeButton.Style = (Style)FindResource("TabButtonActive");
                RefreshAllBindings();
                // Passing null and the cached status fills the home view before any live news or
                // status has been fetched.
                ApplyHomeNews(null);
                ApplyServerStatus(_cachedServerStatus);
            }
            catch (Exception ex)
            {
                // The error text includes the stack trace. The rethrow makes construction still
                // fail, so no half-built window is used.
                ShowLauncherError(
                    T("Критическая ошибка при инициализации:\n", "Critical initialization error:\n", "เกิดข้อผิดพลาดร้ายแรงระหว่างเริ่มต้น:\n") + ex.Message + "\n\nStack trace:\n" + ex.StackTrace,
                    T("Критическая ошибка", "Fatal Error", "ข้อผิดพลาดร้ายแรง"));
                throw;
            }
        }

        private void InitializeTrayIcon()
        {
            // The NotifyIcon starts hidden. Only MinimizeToTray shows it, and RestoreFromTray
            // hides it again.
            _trayMenu = new System.Windows.Forms.ContextMenuStrip();
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "Symeria Launcher",
                ContextMenuStrip = _trayMenu,
                Visible = false
            };
            try
            {
                // The icon is taken from the entry assembly's file. If that fails, the NotifyIcon
                // simply has no icon and startup continues.
                _trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                    System.Reflection.Assembly.GetEntryAssembly().Location);
            }
            catch { }
            // Double-clicking the tray icon is the same as choosing Show from its menu.
            _trayIcon.DoubleClick += (s, e) => RestoreFromTray();
            UpdateTrayMenu();
        }

        private void UpdateTrayMenu()
        {
            // Returns early when the tray has not been created yet. Clearing first lets the method
            // run again without duplicating entries.
            if (_trayMenu == null) return;
            _trayMenu.Items.Clear();
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(
                T("Показать", "Show", "แสดง"),
                null, (s, e) => RestoreFromTray()));
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(
                T("Выход", "Exit", "ออก"),
                null, (s, e) =>
                {
                    // Hiding the icon first keeps it from lingering in the notification area while
                    // shutdown awaits the running tasks.
                    _trayIcon.Visible = false;
                    ShutdownLauncher();
                }));
        }

        private async void ShutdownLauncher()
        {
            // Guards against re-entry. The tray Exit item, OnClosing and failed startup steps can
            // all call this, but the sequence runs only once.
            if (_allowClose || _closeRequested) return;
            // The player is asked only while an operation task is still running. Declining returns
            // without changing any state, so the operation continues.
            if (_operationTask != null && !_operationTask.IsCompleted &&
                !AskLauncherYesNo(
                    T("Прервать обновление и закрыть лаунчер? Уже проверенные файлы будут сохранены.",
                      "Cancel the update and close the launcher? Verified files will be kept.", null),
                    T("Закрытие лаунчера", "Close launcher", null)))
            {
                return;
            }

            // Set before anything is awaited. From here on StartUpdateTask refuses new work,
            // language changes skip the news reload, and further calls return at the guard.
            _closeRequested = true;
            _statusTimer?.Stop();
            StopClientUpdatePolling();
            _isPauseSupported = false;
            // The UI first shows a finishing message, and commands are re-queried so buttons
            // reflect the closing state. Pause is cleared before the token is cancelled.
            Info = Loc("Завершение операции...", "Finishing the operation...", null);
            RefreshClientState();
            CommandManager.InvalidateRequerySuggested();
            IsPaused = false;
            _cts?.Cancel();

            // Each task is awaited in its own try, and failures are only traced. A faulted or
            // cancelled update therefore still lets the update monitor be awaited and the
            // application shut down.
            try { if (_operationTask != null) await _operationTask; }
            catch (Exception ex) { Trace.WriteLine("Shutdown: " + ex.Message); }
            try { if (_clientUpdateCheckTask != null) await _clientUpdateCheckTask; }
            catch (Exception ex) { Trace.WriteLine("Update monitor shutdown: " + ex.Message); }

            // Set only after both tasks have finished. When Application.Shutdown closes the
            // window, OnClosing then lets the close proceed instead of calling back into this
            // method.
            _allowClose = true;
            // A failure to save settings is traced and does not block shutdown.
            try { Settings.Default.Save(); }
            catch (Exception ex) { Trace.WriteLine("Settings: " + ex.Message); }
            System.Windows.Application.Current.Shutdown();
        }

        private void ShutdownForSelfUpdate()
        {
            // Self-update uses the normal shutdown sequence, including the confirmation when an
            // operation is running.
            ShutdownLauncher();
        }

        private void MinimizeToTray()
        {
            WindowState = WindowState.Minimized;
            // Before startup has created the tray icon, the window stays on the taskbar, since
            // nothing could bring a hidden window back.
            if (_trayIcon == null) return;
            // Hide removes the window from the taskbar, so from here the tray icon is the only way
            // back.
            Hide();
            _trayIcon.Visible = true;
        }

        private void RestoreFromTray()
        {
            // Wrapped in Dispatcher.Invoke so it can be called from any thread. The window is
            // shown before its state is restored, Activate brings it to the front, and the tray
            // icon is hidden once the window is visible.
            Dispatcher.Invoke(() =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                if (_trayIcon != null) _trayIcon.Visible = false;
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the tray objects and stops the status timer and polling, in case the window
            // closes by a path that skipped ShutdownLauncher.
            _trayIcon?.Dispose();
            _trayMenu?.Dispose();
            _statusTimer?.Stop();
            StopClientUpdatePolling();
            LangInfo.LanguageChanged -= OnLanguageChangedGlobal;
            base.OnClosed(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Every close attempt before _allowClose is set is cancelled and redirected into
            // ShutdownLauncher. That method later closes everything through Application.Shutdown,
            // once running work has stopped.
            if (!_allowClose)
            {
                e.Cancel = true;
                ShutdownLauncher();
            }
            base.OnClosing(e);
        }

        private void OnLanguageChangedGlobal()
        {
            // Marshalled to the UI thread because the event may be raised elsewhere. Text
            // properties are re-raised so bound LocString values render in the new language. The
            // news is reloaded only after initialization and when not closing.
            Dispatcher.Invoke(() =>
            {
                OnPropertyChanged(nameof(Info));
                OnPropertyChanged(nameof(InfoText));
                OnPropertyChanged(nameof(DownloadInfo));
                OnPropertyChanged(nameof(DownloadInfoText));
                OnPropertyChanged(nameof(VersionText));
                RefreshClientState();
                UpdateUITexts();
                ApplyHomeNews(null);
                if (!_isInitializing && !_closeRequested)
                {
                    LoadNewsAsync(true);
                }
                ApplyServerStatus(_cachedServerStatus);
            });
        }

        private void StartUpdateTask(UpdateTypes type, bool useHashCache = true)
        {
            // Requests are ignored while busy, during initialization, or after shutdown has begun.
            // Nothing is reset in those cases.
            if (IsBusy || _isInitializing || _closeRequested) return;
            InvalidateClientUpdateOffer();
            // Any update type other than Incremental is treated as a verification run for the
            // operation title.
            _smokeIsVerifying = type != UpdateTypes.Incremental;
            _verifiedThisSession = false;
            _updatedThisSession = false;
            OnPropertyChanged(nameof(SmokeOperationTitle));
            _isPauseSupported = true;
            IsPaused = false;
            IsBusy = true;
            IsUpdateCompleted = false;
            // The previous source is cancelled and disposed before it is replaced, so any stale
            // work sees cancellation rather than the new token.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The patch URL is read on the UI thread before the worker starts, so the worker gets
            // a fixed value.
            var patchUrl = GetPatchPath();
            // Passing the token to StartNew means a cancel before the task starts skips
            // UpdateStart. ContinueWith has no options, so UpdateEnd runs on the UI thread after
            // success, fault or cancel. _operationTask holds this continuation, and
            // ShutdownLauncher awaits it.
            _operationTask = Task.Factory
                .StartNew(() => UpdateStart(type, patchUrl, token, useHashCache), token)
                .ContinueWith(UpdateEnd, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static UpdateConfig CreateFallbackUpdateConfig()
        {
            // Built-in values used when no cache exists and when the download fails. The Thai
            // start path is the same as the English one. Maintenance is off, self-update is not
            // required, and the version fields come from the running launcher's constants.
            return new UpdateConfig
            {
                UpdaterTitle = "Symeria Launcher",
                SelfUpdatePath = "https://patch.site.example/game/updater/",
                SelfUpdateFile = "SymeriaLauncher_v3.zip",
                SelfUpdateRequired = false,
                UpdaterVersion = VERSION,
                UpdaterDisplayVersion = DISPLAY_VERSION,
                GameStartPathRu = "System-ru/L2.exe",
                GameStartPathEng = "System-eu/L2.exe",
                GameStartPathThai = "System-eu/L2.exe",
                PatchPath = DefaultPatchUrl,
                SiteLink = "https://site.example/",
                TelegramLink = TelegramUrl,
                RegLink = "https://site.example/register",
                AboutServerLink = "https://site.example/",
                ForumLink = "https://site.example/",
                HelpLink = "https://site.example/cabinet/support",
                BonusLink = "https://site.example/cabinet",
                SupportLink = "https://site.example/cabinet/support",
                CabinetLink = CabinetUrl,
                DonationLink = DonateUrl,
                NewsUrl = "https://site.example/",
                NewsJsonUrl = "https://patch.site.example/game/updater/news.json",
                ServerStatusJsonUrl = "https://patch.site.example/game/status/server_status.json",
                IsUnderMaintenance = false
            };
        }

        /// <summary>
        /// The cache lives under the user's LocalApplicationData in a Symeria folder, so it is
        /// kept apart from the game folder.
        /// </summary>
        private static string GetUpdateConfigCachePath()
        {
            // The folder and file names come from constants. The path is rebuilt on each call and
            // is the same for the load and the save.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LauncherStateDirectoryName,
                UpdateConfigCacheFileName);
        }

        private static UpdateConfig LoadCachedUpdateConfig()
        {
            // Returns null when the file is missing, unreadable, or does not deserialize to an
            // UpdateConfig, so the constructor falls back to CreateFallbackUpdateConfig.
            try
            {
                var path = GetUpdateConfigCachePath();
                if (!File.Exists(path))
                {
                    return null;
                }

                var serializer = new XmlSerializer(typeof(UpdateConfig));
                using (var stream = File.OpenRead(path))
                {
                    var config = serializer.Deserialize(stream) as UpdateConfig;
                    // A blank PatchPath is replaced with the default, the same rule that
                    // downloaded configurations get.
                    if (config != null && string.IsNullOrWhiteSpace(config.PatchPath))
                    {
                        config.PatchPath = DefaultPatchUrl;
                    }
                    return config;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void SaveCachedUpdateConfig(UpdateConfig config)
        {
            // A null configuration is ignored, so a failed load never erases the previous cache.
            if (config == null)
            {
                return;
            }

            try
            {
                var path = GetUpdateConfigCachePath();
                var directory = Path.GetDirectoryName(path);
                // The cache folder is created first. File.Create then overwrites any existing
                // cache file.
                Directory.CreateDirectory(directory);
                var serializer = new XmlSerializer(typeof(UpdateConfig));
                using (var stream = File.Create(path))
                {
                    serializer.Serialize(stream, config);
                }
            }
            catch (Exception)
            {
                // Cache only accelerates startup. It must not affect the download flow.
            }
        }

        private Tuple<UpdateConfig, string> DownloadStartupUpdateConfig()
        {
            Exception lastException = null;
            // Candidates are tried in order, and the first one that yields a configuration wins. A
            // failure of any kind, including a problem handling the returned object, moves on to
            // the next URL.
            foreach (var url in GetUpdateConfigCandidateUrls())
            {
                try
                {
                    var config = DownloadUtils.GetUpdateConfig(url, 5000, 0);
                    if (string.IsNullOrWhiteSpace(config.PatchPath))
                    {
                        config.PatchPath = DefaultPatchUrl;
                    }
                    // The winning URL is returned with the configuration so the caller can
                    // remember where it came from.
                    return Tuple.Create(config, url);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }
            // Thrown only after every candidate has failed, wrapping the last error. With no
            // candidates the inner exception is null.
            throw new InvalidOperationException("Unable to load startup configuration.", lastException);
        }

        private async Task<bool> LoadUpdateConfigAfterFirstRenderAsync()
        {
            try
            {
                // The download runs on the thread pool. The await resumes on the UI thread, so
                // Title and the bindings are updated from the right thread.
                var loaded = await Task.Run(() => DownloadStartupUpdateConfig());
                _updateConfig = loaded.Item1 ?? CreateFallbackUpdateConfig();
                _updateUrl = loaded.Item2 ?? "https://patch.site.example/game/updater/";
                // The fresh configuration is written to the cache so the next start shows it
                // before the network is reached.
                SaveCachedUpdateConfig(_updateConfig);
                Title = string.IsNullOrWhiteSpace(_updateConfig.UpdaterTitle)
                    ? "Symeria Launcher"
                    : _updateConfig.UpdaterTitle;
                RefreshAllBindings();
                return true;
            }
            catch (Exception)
            {
                // On failure the current cached or fallback configuration is kept. It is replaced
                // only if nothing was loaded at all, and false tells the caller the download did
                // not happen.
                if (_updateConfig == null)
                {
                    _updateConfig = CreateFallbackUpdateConfig();
                }
                return false;
            }
        }

        private UpdateConfig GetUpdateConfig()
        {
            Exception lastException = null;

            // A synchronous variant using DownloadUtils' default arguments. Unlike the startup
            // loader, it does not fill a blank PatchPath.
            foreach (var url in GetUpdateConfigCandidateUrls())
            {
                try
                {
                    var config = DownloadUtils.GetUpdateConfig(url);
                    // The URL that answered is remembered, so later error text and requests refer
                    // to it.
                    _updateUrl = url;
                    return config;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }

            // lastException is null only when the candidate list is empty.
            var exception = lastException ?? new InvalidOperationException("Unable to load UpdateConfig.xml.");

            string errorMessage;
            string caption;
            // Thai is checked before Russian, and English is used when neither flag is set. The
            // three branches build the same message layout.
            if (IsThai)
            {
                errorMessage = "ไม่สามารถโหลดการตั้งค่าได้!\n\n" +
                              "URL: " + _updateUrl + "UpdateConfig.xml\n\n" +
                              "ข้อผิดพลาด: " + exception.Message + "\n\n";
                if (exception.InnerException != null)
                {
                    errorMessage += "รายละเอียด: " + exception.InnerException.Message + "\n\n";
                }
                errorMessage += "สาเหตุที่เป็นไปได้:\n" +
                              "1. ไม่มีการเชื่อมต่ออินเทอร์เน็ต\n" +
                              "2. ไม่พบไฟล์ UpdateConfig.xml บนเซิร์ฟเวอร์\n" +
                              "3. เซิร์ฟเวอร์ไม่พร้อมใช้งานหรือทำงานหนัก\n" +
                              "4. ไฟร์วอลล์บล็อกการเชื่อมต่อ\n\n" +
                              "ลองทำดังนี้:\n" +
                              "- ตรวจสอบการเชื่อมต่ออินเทอร์เน็ต\n" +
                              "- เปิดในเบราว์เซอร์: " + _updateUrl + "UpdateConfig.xml\n" +
                              "- ปิดแอนติไวรัส/ไฟร์วอลล์ชั่วคราว";
                caption = "ข้อผิดพลาดในการโหลดการตั้งค่า";
            }
            else if (IsRus)
            {
                errorMessage = "Не удалось загрузить конфигурацию!\n\n" +
                              "URL: " + _updateUrl + "UpdateConfig.xml\n\n" +
                              "Ошибка: " + exception.Message + "\n\n";
                if (exception.InnerException != null)
                {
                    errorMessage += "Детали: " + exception.InnerException.Message + "\n\n";
                }
                errorMessage += "Возможные причины:\n" +
                              "1. Отсутствует интернет-соединение\n" +
                              "2. Файл UpdateConfig.xml отсутствует на сервере\n" +
                              "3. Сервер недоступен или перегружен\n" +
                              "4. Файрволл блокирует соединение\n\n" +
                              "Попробуйте:\n" +
                              "- Проверить подключение к интернету\n" +
                              "- Открыть в браузере: " + _updateUrl + "UpdateConfig.xml\n" +
                              "- Отключить антивирус/файрволл временно";
                caption = "Ошибка загрузки конфигурации";
            }
            else
            {
                errorMessage = "Failed to load configuration!\n\n" +
                              "URL: " + _updateUrl + "UpdateConfig.xml\n\n" +
                              "Error: " + exception.Message + "\n\n";
                if (exception.InnerException != null)
                {
                    errorMessage += "Details: " + exception.InnerException.Message + "\n\n";
                }
                errorMessage += "Possible causes:\n" +
                              "1. No internet connection\n" +
                              "2. UpdateConfig.xml not found on server\n" +
                              "3. Server is unavailable or overloaded\n" +
                              "4. Firewall is blocking the connection\n\n" +
                              "Try:\n" +
                              "- Check your internet connection\n" +
                              "- Open in browser: " + _updateUrl + "UpdateConfig.xml\n" +
                              "- Temporarily disable antivirus/firewall";
                caption = "Configuration loading error";
            }

            ShowLauncherError(errorMessage, caption);
            // Environment.Exit ends the process after the error is shown, so the return below is
            // not reached.
            Environment.Exit(0);
            return new UpdateConfig();
        }

        private static IEnumerable<string> GetUpdateConfigCandidateUrls()
        {
            // All URL lists pass through DistinctUrls, which normalizes each entry before it is
            // used.
            return DistinctUrls("https://patch.site.example/game/updater/");
        }

        private static IEnumerable<string> DistinctUrls(params string[] urls)
        {
            // Blank entries are skipped, and each URL is trimmed and given a trailing slash before
            // a case-insensitive duplicate check. The first spelling seen is kept, in input order.
            // For example, " A/b " and "a/B/" yield only "A/b/". Because this is an iterator, the
            // work happens while the caller enumerates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in urls)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }

                var normalized = EnsureTrailingSlash(url.Trim());
                if (seen.Add(normalized))
                {
                    yield return normalized;
                }
            }
        }

        private static string EnsureTrailingSlash(string url)
        {
            // Blank input is returned unchanged. Otherwise "x" becomes "x/", and "x/" stays as it
            // is.
            if (string.IsNullOrWhiteSpace(url))
            {
                return url;
            }
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        private static bool StartsWithUrl(string url, string prefix)
        {
            // Both sides get a trailing slash before a case-insensitive comparison, so whole path
            // segments must match. For example, url "a/gamex" and prefix "a/game" compare
            // "a/gamex/" with "a/game/" and give false. A blank url or prefix also gives false.
            return !string.IsNullOrWhiteSpace(url) &&
                   !string.IsNullOrWhiteSpace(prefix) &&
                   EnsureTrailingSlash(url).StartsWith(EnsureTrailingSlash(prefix), StringComparison.OrdinalIgnoreCase);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizing runs here rather than in the constructor because the window handle exists by
            // now, which lets the monitor under the window be detected.
            FitWindowToWorkingArea();
            
            StartL2Shell();

            // The opening storyboard is skipped when Windows disables client-area animation. A
            // missing resource also just means no animation.
            if (!SystemParameters.ClientAreaAnimation)
            {
                return;
            }

            var openAnimation = FindResource("OpenAnimation") as Storyboard;
            openAnimation?.Begin(this);
        }

        private void FitWindowToWorkingArea()
        {
            // Starts from the primary work area. Once a handle and composition target exist, it
            // switches to the work area of the monitor holding the window, converted from device
            // pixels into WPF units by TransformFromDevice.
            var workArea = SystemParameters.WorkArea;
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            HwndSource source = HwndSource.FromHwnd(hwnd);

            if (hwnd != IntPtr.Zero && source?.CompositionTarget != null)
            {
                var area = WinForms.Screen.FromHandle(hwnd).WorkingArea;
                var m = source.CompositionTarget.TransformFromDevice;
                workArea = new Rect(
                    m.Transform(new Point(area.Left, area.Top)),
                    m.Transform(new Point(area.Right, area.Bottom)));
            }

            // A 16-unit margin is kept around the window. Math.Max stops a tiny work area from
            // producing zero or negative sizes.
            var availableWidth = Math.Max(1, workArea.Width - 16);
            var availableHeight = Math.Max(1, workArea.Height - 16);

            // Keep the launcher's native 16:9 shape on every monitor. The window
            // simply shrinks to a smaller 16:9 size when the Windows work area
            // cannot fit the preferred 1280x720 size.
            MinWidth = Math.Min(960, availableWidth);
            MinHeight = Math.Min(540, availableHeight);

            // The scale is capped at 1, so the window never grows beyond 1280x720. On a 1920x1080
            // work area the available space is 1904x1064, the scale is 1, and the window is
            // 1280x720, placed 320 units in from the left.
            var uniformScale = Math.Min(1d, Math.Min(availableWidth / 1280d, availableHeight / 720d));
            // Floor, then the minimum, then the available size are applied in that order. When the
            // available width is below 960, MinWidth shrinks to match, so the window still fits.
            Width = Math.Min(availableWidth, Math.Max(MinWidth, Math.Floor(1280d * uniformScale)));
            Height = Math.Min(availableHeight, Math.Max(MinHeight, Math.Floor(720d * uniformScale)));
            // The window is centred in the work area, measured from its own origin so secondary
            // monitors work too.
            Left = workArea.Left + (workArea.Width - Width) / 2d;
            Top = workArea.Top + (workArea.Height - Height) / 2d;
        }

        private void LoadSavedGameDirectory()
        {
            var savedDirectory = GetConfiguredGameDirectory();
            if (!string.IsNullOrWhiteSpace(savedDirectory))
            {
                // createDirectory is false, so a stored folder is re-normalized and re-persisted
                // but not created. Any errors are reported by SaveGameDirectory.
                SaveGameDirectory(savedDirectory, false);
            }
        }

        /// <summary>
        /// Records the launcher folder as the install folder only when three things hold: that
        /// folder holds Symeria.SelfUpdater.exe, it differs from the configured game folder, and
        /// no persisted folder with that file already exists. Any failure is ignored because this
        /// step is best effort.
        /// </summary>
        private void PersistInitialLauncherDirectoryIfNeeded()
        {
            try
            {
                var launcherDirectory = Path.GetDirectoryName(GetCurrentLauncherPath());
                var configuredDirectory = GetConfiguredGameDirectory();
                if ((!string.IsNullOrWhiteSpace(configuredDirectory) && PathsEqual(launcherDirectory, configuredDirectory)) ||
                    !File.Exists(Path.Combine(launcherDirectory, LauncherSelfUpdateService.SelfUpdaterFileName)))
                {
                    return;
                }

                // A persisted folder that still exists and still holds the self-updater wins, so
                // an earlier install location is not overwritten.
                var persisted = LauncherSelfUpdateService.GetPersistedInstallDirectory();
                if (!string.IsNullOrWhiteSpace(persisted) && Directory.Exists(persisted) &&
                    File.Exists(Path.Combine(persisted, LauncherSelfUpdateService.SelfUpdaterFileName)))
                {
                    return;
                }

                // The folder is saved before the self-updater is installed, so it stays recorded
                // even if installing throws into the catch below.
                LauncherSelfUpdateService.SavePersistedInstallDirectory(launcherDirectory);
                LauncherSelfUpdateService.EnsureInstalledSelfUpdater(launcherDirectory);
            }
            catch
            {
            }
        }

        private bool EnsureLanguageSelection()
        {
            try
            {
                // The dialog is shown only until a language has been confirmed once. Cancelling or
                // closing it shuts the launcher down and returns false.
                if (!_hasConfirmedLanguage)
                {
                    var window = new LanguageSelectionWindow(LangInfo.Lang) { Owner = this };
                    if (!(window.ShowDialog() ?? false))
                    {
                        ShutdownLauncher();
                        return false;
                    }
                    LangInfo.Lang = window.SelectedLanguage;
                    RefreshAllBindings();
                }

                // The confirmed language is saved on every call, including when it was already
                // confirmed.
                LanguagePreferences.SaveConfirmed(LangInfo.Lang);
                _hasConfirmedLanguage = true;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure stops setup. The error is shown and shutdown is started.
                ShowLauncherError(T("Не удалось завершить выбор языка. Настройка остановлена.\n", "Could not complete language selection. Setup has stopped.\n", null) + ex.Message, null);
                ShutdownLauncher();
                return false;
            }
        }

        private bool EnsureGameInstallDirectory()
        {
            // A start that is already redirecting skips all folder checks.
            if (_isStartupRedirecting)
            {
                return true;
            }

            // The player is asked for a folder when none is configured or SavePath is blank.
            // Cancelling the picker, or a folder SaveGameDirectory refuses, starts shutdown.
            if (string.IsNullOrWhiteSpace(GetConfiguredGameDirectory()) || string.IsNullOrWhiteSpace(SavePath))
            {
                var selected = PromptGameDirectory(SavePath);
                if (string.IsNullOrWhiteSpace(selected))
                {
                    ShutdownLauncher();
                    return true;
                }

                if (!SaveGameDirectory(selected, true))
                {
                    ShutdownLauncher();
                    return true;
                }
            }

            // Loops until the folder passes the write probe or the player declines to choose
            // again. A cancelled picker keeps the old folder, and the loop asks once more.
            while (true)
            {
                string directoryError;
                if (IsGameDirectoryUsable(SavePath, out directoryError))
                {
                    break;
                }

                if (!AskChooseAnotherFolder(SavePath, directoryError))
                {
                    ShutdownLauncher();
                    return true;
                }

                var replacement = PromptGameDirectory(SavePath);
                if (!string.IsNullOrWhiteSpace(replacement))
                {
                    SaveGameDirectory(replacement, true);
                }
            }
            DeleteSelfUpdaterFromGameRoot(SavePath);
            // A stray self-updater is removed from the game root first. The result is whatever
            // RedirectToGameRootLauncherIfNeeded decides for this folder.
            return RedirectToGameRootLauncherIfNeeded(SavePath);
        }

        private static bool IsGameDirectoryUsable(string directory, out string error)
        {
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    error = "empty path";
                    return false;
                }

                // The drive root must exist before anything is created. For an unplugged drive,
                // the error is the missing root itself, such as "E:\".
                var normalized = Path.GetFullPath(directory);
                var root = Path.GetPathRoot(normalized);
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    error = root ?? normalized;
                    return false;
                }

                // The folder is created, then an empty probe file is written and deleted to prove
                // write access. Any exception becomes the error text and the method returns false.
                Directory.CreateDirectory(normalized);
                var probe = Path.Combine(normalized, ".symeria_write_test");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private bool AskChooseAnotherFolder(string directory, string reason)
        {
            var message = T(
                "Папка игры не найдена или недоступна:\n" + directory + "\n\n" + reason + "\n\nВыберите другую папку для клиента.",
                "The game folder was not found or is not accessible:\n" + directory + "\n\n" + reason + "\n\nChoose another folder for the client.",
                "ไม่พบโฟลเดอร์เกมหรือไม่สามารถเข้าถึงได้:\n" + directory + "\n\n" + reason + "\n\nโปรดเลือกโฟลเดอร์อื่นสำหรับไคลเอนต์");
            // The message is built on the calling thread, but the dialog is always shown on the UI
            // thread by re-invoking this method there.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => AskChooseAnotherFolder(directory, reason));
            }

            // Returns true only when the player picks the "choose another folder" button.
            return NotificationWindow.Show(
                this,
                message,
                T("Папка игры не найдена", "Game folder not found", "ไม่พบโฟลเดอร์เกม"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Hand,
                T("Выбрать другую папку", "Choose another folder", "เลือกโฟลเดอร์อื่น"),
                T("Закрыть", "Close", "ปิด")) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The suggested folder is created first so the dialog can preselect it. If that fails,
        /// Documents\Symeria is tried instead. Returns null when the player cancels.
        /// </summary>
        private string PromptGameDirectory(string selectedPath)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = T(
                    "Выберите папку для файлов клиента Symeria. В эту же папку будет помещён Symeria.exe.",
                    "Choose the Symeria game files folder. Symeria.exe will also be placed in this folder.",
                    "เลือกโฟลเดอร์ติดตั้งไฟล์เกม Symeria ตัว Symeria.exe จะถูกวางไว้ในโฟลเดอร์นี้ด้วย");

                var suggested = GetSuggestedGameDirectory(selectedPath);
                try
                {
                    // Creating the suggested folder lets the dialog preselect it. The folder stays
                    // behind even if the player cancels.
                    Directory.CreateDirectory(suggested);
                }
                catch
                {
                    // If the suggested folder cannot be created, the Documents fallback is tried,
                    // and a failure there is ignored too.
                    suggested = GetSuggestedGameDirectory(null);
                    try { Directory.CreateDirectory(suggested); } catch { }
                }

                dialog.SelectedPath = suggested;
                dialog.ShowNewFolderButton = true;
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        private bool SaveGameDirectory(string directory, bool createDirectory)
        {
            // The folder cannot change while a check or download runs, because the worker is
            // already using the current path.
            if (IsBusy)
            {
                ShowLauncherInfo(T(
                    "Дождитесь завершения текущей проверки или загрузки перед сменой папки игры.",
                    "Wait for the current check or download to finish before changing the game folder.",
                    "โปรดรอให้การตรวจสอบหรือดาวน์โหลดปัจจุบันเสร็จสิ้นก่อนเปลี่ยนโฟลเดอร์เกม"),
                    T("Папка игры занята", "Game folder is in use", "กำลังใช้โฟลเดอร์เกม"));
                return false;
            }

            try
            {
                // A blank folder is refused silently, without a message.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return false;
                }

                // Environment variables are expanded and the path is made absolute, so the stored
                // value never depends on the working directory.
                var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory.Trim()));
                // A rejected folder is replaced by its Symeria child. The folder is refused only
                // when that child is also rejected.
                if (IsUnsafeGameDirectory(fullPath))
                {
                    var safeChild = GetSafeChildGameDirectory(fullPath);
                    if (string.IsNullOrWhiteSpace(safeChild))
                    {
                        ShowLauncherError(T(
                            "Клиент нельзя устанавливать в Windows или Program Files. Выберите другую папку, например C:\\Games\\Symeria.",
                            "The client cannot be installed inside Windows or Program Files. Choose another folder, for example C:\\Games\\Symeria.",
                            "ไม่สามารถติดตั้งไคลเอนต์ใน Windows หรือ Program Files ได้ โปรดเลือกโฟลเดอร์อื่น เช่น C:\\Games\\Symeria"),
                            T("Недопустимая папка", "Invalid folder", "โฟลเดอร์ไม่ถูกต้อง"));
                        return false;
                    }
                    fullPath = safeChild;
                }

                // Only interactive choices create the folder. A value loaded from settings is
                // stored as it is.
                if (createDirectory)
                {
                    Directory.CreateDirectory(fullPath);
                }

                // The folder is written to settings and saved at once, applied to SavePath, and
                // then persisted separately through WritePersistedGameDirectory.
                Settings.Default.SavePath = fullPath;
                Settings.Default.Save();
                SavePath = fullPath;
                WritePersistedGameDirectory(fullPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure along the way is shown to the player and reported as false.
                ShowLauncherError(T("Не удалось сохранить папку установки:\n", "Failed to save install folder:\n", "ไม่สามารถบันทึกโฟลเดอร์ติดตั้ง:\n") + ex.Message,
                              T("Ошибка", "Error", "ข้อผิดพลาด"));
                return false;
            }
        }

        /// <summary>
        /// Falls back to Documents\Symeria when the given path is blank, invalid, or rejected
        /// together with its Symeria child.
        /// </summary>
        private static string GetSuggestedGameDirectory(string selectedPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    // The folder picked earlier is normalized like a saved one. It is suggested as
                    // it is when acceptable, or else its default-named child is suggested.
                    var normalized = Path.GetFullPath(Environment.ExpandEnvironmentVariables(selectedPath.Trim()));
                    if (!IsUnsafeGameDirectory(normalized))
                    {
                        return normalized;
                    }

                    var safeChild = GetSafeChildGameDirectory(normalized);
                    if (!string.IsNullOrWhiteSpace(safeChild))
                    {
                        return safeChild;
                    }
                }
            }
            catch
            {
                // Fall through to the user's Documents folder.
            }

            // The Personal special folder is the user's Documents folder, combined with the
            // default game folder name.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DefaultGameDirectoryName);
        }

        /// <summary>
        /// Returns null when the path cannot be resolved or when the Symeria child is itself
        /// rejected.
        /// </summary>
        private static string GetSafeChildGameDirectory(string parentDirectory)
        {
            try
            {
                // For a parent of D:\Games, the candidate is D:\Games plus the default folder
                // name. It is accepted only when IsUnsafeGameDirectory does not reject it.
                var candidate = Path.Combine(Path.GetFullPath(parentDirectory), DefaultGameDirectoryName);
                return IsUnsafeGameDirectory(candidate) ? null : candidate;
            }
            catch
            {
                return null;
            }
        }
    }
}
