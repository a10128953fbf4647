/*
 * Runs the main window's client update and exposes the state its bindings display: client and
 * server status, progress bars, pause state and localized texts. An incremental update picks a
 * baseline snapshot, plans the files it needs, downloads them while recording progress, and only
 * then marks the install directory current. Most computed properties have no setter, so the
 * setters of the state they read (SavePath, IsBusy, IsUpdateCompleted, language changes) raise
 * their change events through RefreshClientState or RefreshAllBindings. Code that may run off the
 * UI thread reaches the window through Dispatcher.Invoke. Texts come from T, which picks a string
 * now, or Loc, which keeps every language variant in a LocString.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.UtilsClasses;
using WinForms = System.Windows.Forms;
namespace Updater
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Can run on a worker thread: every UI change goes through Dispatcher.Invoke. Order
        /// matters: plan, check for cancellation, require the game client to be closed, download,
        /// save partial progress, then commit the snapshot as current. Ending early through an
        /// exception leaves the directory uncommitted.
        /// </summary>
        private void UpdateIncrementally(PatchManifestSnapshot snapshot, FileModel[] files, string root, CancellationToken token)
        {
            Dispatcher.Invoke(() =>
            {
                Info = Loc("Подготовка обновления...", "Preparing update...");
                // Both counters go to zero before the change event, so SmokeFileProgressText shows
                // the dash placeholder until the download reports counts.
                _filesDone = _filesTotal = 0;
                OnPropertyChanged(nameof(SmokeFileProgressText));
            });

            // The baseline is resolved with a delegate that fetches a manifest snapshot by URL, so
            // the plan can compare against a snapshot other than the one passed in. The token is
            // passed through so that fetch can be cancelled.
            PatchManifestSnapshot trusted = IncrementalPatchPlan.ResolveBaseline(
                root, snapshot, _patchDownloadUrl, token,
                (url, ct) => DownloadUtils.GetUpdateInfoSnapshot(url, ct));
            // Partial progress is keyed on the baseline's revision, so recorded installs are tied
            // to the baseline they were planned against.
            PartialPatchProgress progress = new PartialPatchProgress(
                root, LocalPatchState.BaselineRevision(root, trusted));
            // Whether the start file for the current language exists under the root is passed to
            // the planner as one of its inputs.
            bool exists = File.Exists(SafePatchPath.Resolve(root,
                GetGameStartPathForCurrentLanguage()));
            FileModel[] needed = IncrementalPatchPlan.Build(
                root, files, trusted, progress, exists);
            // This cancellation check comes before the client-closed check and before any file is
            // written, so cancelling here leaves the directory untouched.
            token.ThrowIfCancellationRequested();

            RequireGameClientClosed(root);
            // Downloads are prepared before the try block. If preparation throws, Save in the
            // finally block is never reached.
            progress.PrepareDownloads(needed);
            try
            {
                if (needed.Any())
                {
                    // MarkInstalled is passed as the per-file callback, so each file that finishes
                    // is recorded in the progress object as it completes.
                    DownloadAndUnpacking(needed, token, root, progress.MarkInstalled);
                }
            }
            finally
            {
                // Save runs even when downloading throws or is cancelled, so the files already
                // marked installed stay on record.
                progress.Save();
            }

            // Checked again after downloading, so a cancel that arrives during the last file still
            // leaves the directory unmarked as current.
            token.ThrowIfCancellationRequested();
            // The requested snapshot, not the resolved baseline, is recorded as current. Partial
            // progress is cleared only after that commit, so a failure between the two steps still
            // leaves the progress record in place.
            LocalPatchState.MarkCurrent(root, _patchDownloadUrl, snapshot);
            progress.ClearAfterCommit();
            Dispatcher.Invoke(() =>
            {
                _updatedThisSession = true;
                _verifiedThisSession = false;
                DownloadInfo = null;
                // An empty plan counts as up to date. Any other count reports the stored success
                // message.
                Info = needed.Length == 0
                    ? Loc("Клиент актуален", "Client is up to date")
                    : _updateSuccess;
                // Right-to-left assignment sets ProgressFull to 100 before MaxProgressFull, so
                // ProgressFull's setter sees the previous maximum.
                MaxProgressFull = ProgressFull = 100;
                IsUpdateCompleted = true;
            });
        }
        /// <summary>
        /// Any exception raised while resolving or checking the start path counts as "not
        /// installed", so this getter never throws into a binding.
        /// </summary>
        public bool HasGameExecutable
        {
            get
            {
                try
                {
                    return File.Exists(SafePatchPath.Resolve(
                        SavePath, GetGameStartPathForCurrentLanguage()));
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The first matching condition wins, in this order: closing, initializing, busy,
        /// maintenance, error, missing executable, update needed, session result. For example, a
        /// busy operation that has also set the error flag still shows the operation title.
        /// </summary>
        public string ClientStateTitle
        {
            get
            {
                if (_closeRequested) return T("ЗАВЕРШЕНИЕ", "CLOSING");
                if (_isInitializing) return T("ПОДКЛЮЧЕНИЕ", "CONNECTING");
                if (IsBusy) return SmokeOperationTitle;
                if (_updateConfig?.IsUnderMaintenance == true)
                    return T("ОБСЛУЖИВАНИЕ", "MAINTENANCE");
                if (_hasError) return T("ОШИБКА ОБНОВЛЕНИЯ", "UPDATE FAILED");
                if (!HasGameExecutable) return T("КЛИЕНТ НЕ УСТАНОВЛЕН", "CLIENT NOT INSTALLED");
                if (!IsUpdateCompleted) return T("ТРЕБУЕТСЯ ОБНОВЛЕНИЕ", "UPDATE REQUIRED");
                // "Ready" appears only after this session has verified or updated the client. An
                // up-to-date client from an earlier session shows the plain "installed" title.
                if (_verifiedThisSession || _updatedThisSession) return T("ГОТОВ К ЗАПУСКУ", "READY TO PLAY");
                return T("КЛИЕНТ УСТАНОВЛЕН", "CLIENT INSTALLED");
            }
        }

        /// <summary>
        /// Follows the same priority as ClientStateTitle, except that busy and error both show the
        /// current InfoText. When verified and updated are both true, the verification text wins
        /// because it is checked first.
        /// </summary>
        public string ClientStateDetail
        {
            get
            {
                if (_closeRequested) return T("Ожидание завершения записи файлов", "Waiting for file operations to finish");
                if (_isInitializing) return T("Загрузка конфигурации", "Loading configuration");
                if (IsBusy || _hasError) return InfoText;
                if (_updateConfig?.IsUnderMaintenance == true)
                    return T("Повторите попытку позже", "Please try again later");
                if (!HasGameExecutable) return T("Нажмите «Установить», чтобы скачать клиент", "Select Install to download the client");
                if (!IsUpdateCompleted) return T("Обновите клиент или нажмите «Проверить файлы»", "Update the client or select Verify files");
                if (_verifiedThisSession) return T("Проверка файлов завершена", "File verification completed");
                if (_updatedThisSession) return T("Обновление клиента завершено", "Client update completed");
                return T("Можно запустить игру или проверить файлы", "You can play or verify the game files");
            }
        }

        /// <summary>
        /// A new brush is built on each read: the error color when _hasError is set, the success
        /// color only when the update is complete and this session verified or updated the client,
        /// otherwise the neutral color.
        /// </summary>
        public Brush ClientStateBrush
        {
            get
            {
                if (_hasError) return new SolidColorBrush(Color.FromRgb(255, 130, 115));
                if (IsUpdateCompleted && (_verifiedThisSession || _updatedThisSession)) return new SolidColorBrush(Color.FromRgb(127, 235, 180));
                return new SolidColorBrush(Color.FromRgb(192, 205, 220));
            }
        }

        /// <summary>
        /// A missing executable always shows "install", whatever the completion flag says.
        /// Otherwise the completion flag chooses between play and update.
        /// </summary>
        public string PlayActionText => HasGameExecutable
            ? (IsUpdateCompleted ? T("ИГРАТЬ", "PLAY") : T("ОБНОВИТЬ", "UPDATE"))
            : T("УСТАНОВИТЬ", "INSTALL");
        public string ServerStateText => GetServerStatusText(_serverState);
        public string ServerInfoText => "High Five x100";
        public Brush ServerStateBrush => GetServerStatusBrush(_serverState);
        /// <summary>
        /// These properties are computed and have no setters, so their change events have to be
        /// raised here whenever the state they read changes.
        /// </summary>
        private void RefreshClientState()
        {
            foreach (string property in new[]
            {
                nameof(ClientStateTitle), nameof(ClientStateDetail), nameof(ClientStateBrush),
                nameof(PlayActionText), nameof(SmokeFileProgressText), nameof(CanChangeGameDirectory),
                nameof(IsUpdateCompleted)
            })
            {
                OnPropertyChanged(property);
            }
        }

        /// <summary>
        /// A second call, or a call after closing was requested, does nothing, so at most one timer
        /// is created.
        /// </summary>
        private void StartStatusPolling()
        {
            if (_statusTimer != null || _closeRequested) return;
            _statusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            // DispatcherTimer ticks on the UI thread. Each tick first reapplies the cached status
            // at once, then starts an asynchronous reload.
            _statusTimer.Tick += (sender, args) =>
            {
                ApplyServerStatus(_cachedServerStatus);
                LoadServerStatusAsync();
            };
            _statusTimer.Start();
        }

        /// <summary>
        /// Paths that differ only in letter case count as the same directory and keep their flags.
        /// Two null values also compare equal.
        /// </summary>
        public string SavePath
        {
            get => _savePath;
            set
            {
                // Release/verified flags describe the currently resolved directory.
                bool resolvedDirectoryChanged = !string.Equals(
                    _savePath, value, StringComparison.OrdinalIgnoreCase);
                // Flags are cleared before the new path is stored, so no property notification can
                // report the old directory's state against the new path.
                if (resolvedDirectoryChanged)
                {
                    _isUpdateCompleted = false;
                    _verifiedThisSession = false;
                    _updatedThisSession = false;
                    _hasError = false;
                }
                _savePath = value;
                // The offer is invalidated and a new check requested only after _savePath holds
                // the new value, so the check reads the new directory.
                if (resolvedDirectoryChanged)
                {
                    InvalidateClientUpdateOffer();
                    RequestClientUpdateCheck();
                }
                RefreshClientState();
                OnPropertyChanged(nameof(SavePath));
                OnPropertyChanged(nameof(GameClientPath));
                RefreshPathFields();
            }
        }

        public string LauncherPath => GetCurrentLauncherPath();

        /// <summary>
        /// A null, empty or whitespace SavePath becomes an empty string, so bindings never receive
        /// null.
        /// </summary>
        public string GameClientPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(SavePath)) return SavePath;
                return string.Empty;
            }
        }

        /// <summary>
        /// Can run before the named controls exist, which is why each text box is checked for null.
        /// Any exception while reading the paths or writing the boxes is swallowed.
        /// </summary>
        private void RefreshPathFields()
        {
            try
            {
                string launcher = LauncherPath ?? string.Empty;
                string client = GameClientPath ?? string.Empty;
                if (LauncherPathTextBox != null)
                {
                    LauncherPathTextBox.Text = launcher;
                    LauncherPathTextBox.ToolTip = launcher;
                }

                if (InstallPathTextBox != null)
                {
                    InstallPathTextBox.Text = client;
                    InstallPathTextBox.ToolTip = client;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The equality guard skips redundant notifications. InvalidateRequerySuggested makes WPF
        /// ask the commands' CanExecute again, so buttons enable or disable as soon as work starts
        /// or ends.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanChangeGameDirectory));
                RefreshClientState();
                OnPropertyChanged(nameof(SmokePauseStateText));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Directory changes are blocked while work is running, while the window is initializing,
        /// and after closing has been requested.
        /// </summary>
        public bool CanChangeGameDirectory =>
            !IsBusy && !_isInitializing && !_closeRequested;

        public string SmokeActiveSection
        {
            get => _smokeActiveSection;
            private set
            {
                if (string.Equals(_smokeActiveSection, value, StringComparison.Ordinal)) return;
                _smokeActiveSection = value;
                OnPropertyChanged(nameof(SmokeActiveSection));
            }
        }

        public bool SmokeServerOnline
        {
            get => _smokeServerOnline;
            private set
            {
                if (_smokeServerOnline == value) return;
                _smokeServerOnline = value;
                OnPropertyChanged(nameof(SmokeServerOnline));
            }
        }

        public string SmokeOperationTitle => _smokeIsVerifying
            ? T("Проверка файлов", "File verification", "ตรวจสอบไฟล์")
            : T("Обновление клиента", "Client update", "อัปเดตไคลเอนต์");

        /// <summary>
        /// The ratio is clamped to 0–100 and rounded with invariant culture. For example, 37.6 of
        /// 100 gives "38%", 150 of 100 gives "100%", and a maximum of 0 or less gives "0%".
        /// </summary>
        public string SmokeProgressPercentText
        {
            get
            {
                double maxValue = MaxProgressFull;
                double percent = maxValue <= 0 ? 0 : Math.Max(0, Math.Min(100, ProgressFull / maxValue * 100.0));
                return percent.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
            }
        }

        /// <summary>
        /// Shows a dash while no total is known, otherwise done and total, for example "3 / 10".
        /// </summary>
        public string SmokeFileProgressText => _filesTotal == 0
            ? "—"
            : _filesDone + " / " + _filesTotal;
        public string SmokePauseStateText => IsPaused ? T("Пауза", "Paused", "หยุดชั่วคราว") : T("Активно", "Active", "กำลังทำงาน");

        /// <summary>
        /// The setter also drives _pauseGate: Reset when pausing makes WaitIfPaused block, and Set
        /// when resuming releases it. The guard keeps a repeated value from toggling the gate or
        /// the button text.
        /// </summary>
        public bool IsPaused
        {
            get => _isPaused;
            private set
            {
                if (_isPaused == value) return;
                _isPaused = value;
                if (_isPaused) _pauseGate.Reset();
                else _pauseGate.Set();
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(SmokePauseStateText));
                UpdatePauseButtonText();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Has no equality guard, so every assignment raises notifications and refreshes client
        /// state, even when the value is unchanged.
        /// </summary>
        public bool IsUpdateCompleted
        {
            get => _isUpdateCompleted;
            set
            {
                _isUpdateCompleted = value;
                OnPropertyChanged(nameof(IsUpdateCompleted));
                RefreshClientState();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand ExitCommand { get; set; }
        public ICommand TrayCommand { get; set; }
        public ICommand OpenFromTrayCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand QuickCommand { get; set; }
        public ICommand FullCommand { get; set; }
        public ICommand StartCommand { get; set; }
        public ICommand VerifyCommand { get; set; }

        /// <summary>
        /// InfoText is raised together with Info because it is derived from the same field.
        /// </summary>
        public LocString Info
        {
            get => _info;
            set
            {
                _info = value;
                OnPropertyChanged(nameof(Info));
                OnPropertyChanged(nameof(InfoText));
            }
        }

        public string InfoText => _info?.GetLocStr ?? "";

        public string DownloadSpeed
        {
            get => _downloadSpeed;
            set
            {
                _downloadSpeed = value;
                OnPropertyChanged(nameof(DownloadSpeed));
            }
        }

        public LocString DownloadInfo
        {
            get => _downloadInfo;
            set
            {
                _downloadInfo = value;
                OnPropertyChanged(nameof(DownloadInfo));
                OnPropertyChanged(nameof(DownloadInfoText));
            }
        }

        public string DownloadInfoText => _downloadInfo?.GetLocStr ?? "";

        public string UpdaterVersion => DISPLAY_VERSION;

        /// <summary>
        /// The version number is a literal in this string, separate from UpdaterVersion, which
        /// reads DISPLAY_VERSION.
        /// </summary>
        public string VersionText => T("Версия", "Version", "เวอร์ชัน") + ": 1.0.2";
        public double ProgressFull
        {
            get => _progressFull;
            set
            {
                _progressFull = value;
                // The text pulses while progress is below the maximum or no maximum is set yet.
                // For example, 50 of 100 animates and 100 of 100 stops. The storyboard is touched
                // only when this flag actually changes.
                bool shouldAnimate = _progressFull < _maxProgressFull || _maxProgressFull == 0;
                if (_shouldAnimateProgress != shouldAnimate)
                {
                    _shouldAnimateProgress = shouldAnimate;
                    OnPropertyChanged(nameof(ShouldAnimateProgress));
                    UpdateProgressAnimation();
                }
                OnPropertyChanged(nameof(ProgressFull));
                OnPropertyChanged(nameof(ProgressFullWidth));
                OnPropertyChanged(nameof(SmokeProgressPercentText));
                UpdateProgressUI();
            }
        }

        public bool ShouldAnimateProgress => _shouldAnimateProgress;

        /// <summary>
        /// When system client-area animation is off, the scale is reset and no storyboard is
        /// created, so UpdateProgressAnimation later returns at its null check.
        /// </summary>
        private void ProgressText_Loaded(object sender, RoutedEventArgs e)
        {
            if (!SystemParameters.ClientAreaAnimation) // Проверка системной анимации
            {
                ProgressTextScale.ScaleX = 1;
                ProgressTextScale.ScaleY = 1;
                return;
            }

            // The X and Y animations are identical: each goes from 1.0 to 1.15 over 0.8 s and
            // reverses, giving a 1.6 s pulse that repeats forever.
            _progressAnimationStoryboard = new System.Windows.Media.Animation.Storyboard
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };

            var scalePulseX = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 1.15,
                Duration = TimeSpan.FromSeconds(0.8),
                AutoReverse = true,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            };
            // Targets are set by name, and the name is resolved against ProgressText when the
            // storyboard begins.
            System.Windows.Media.Animation.Storyboard.SetTargetName(scalePulseX, "ProgressTextScale");
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(scalePulseX,
                new PropertyPath(ScaleTransform.ScaleXProperty));
            _progressAnimationStoryboard.Children.Add(scalePulseX);

            var scalePulseY = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 1.15,
                Duration = TimeSpan.FromSeconds(0.8),
                AutoReverse = true,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            };
            System.Windows.Media.Animation.Storyboard.SetTargetName(scalePulseY, "ProgressTextScale");
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(scalePulseY,
                new PropertyPath(ScaleTransform.ScaleYProperty));
            _progressAnimationStoryboard.Children.Add(scalePulseY);

            // Анимация запускается или останавливается в зависимости от _shouldAnimateProgress
            UpdateProgressAnimation();
        }

        /// <summary>
        /// Can be called before ProgressText_Loaded has built the storyboard. The null check turns
        /// those early calls into no-ops.
        /// </summary>
        private void UpdateProgressAnimation()
        {
            if (_progressAnimationStoryboard == null || ProgressText == null) return;

            // Проверка системной анимации
            if (!SystemParameters.ClientAreaAnimation)
            {
                ProgressTextScale.ScaleX = 1;
                ProgressTextScale.ScaleY = 1;
                return;
            }

            if (_shouldAnimateProgress)
            {
                try
                {
                    // Begin is called with isControllable set to true. WPF needs that flag for the
                    // later Stop call on the same element to have any effect.
                    _progressAnimationStoryboard.Begin(ProgressText, true);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // After Stop, the scale is reset to 1 so the text does not stay enlarged in
                    // mid-pulse.
                    _progressAnimationStoryboard.Stop(ProgressText);
                    if (ProgressTextScale != null)
                    {
                        ProgressTextScale.ScaleX = 1;
                        ProgressTextScale.ScaleY = 1;
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Scales the bar container's width by the clamped ratio. For example, with a 400-unit
        /// container and 25 of 100, the width is 100. A maximum of 0 or less gives 0.
        /// </summary>
        public double ProgressFullWidth
        {
            get
            {
                if (_maxProgressFull <= 0) return 0;
                double percent = Math.Max(0, Math.Min(1, _progressFull / _maxProgressFull));
                return _progressBarContainerWidth * percent;
            }
        }
        public double ProgressFile
        {
            get => _progressFile;
            set
            {
                _progressFile = value;
                OnPropertyChanged(nameof(ProgressFile));
                OnPropertyChanged(nameof(ProgressFileWidth));
                OnPropertyChanged(nameof(SmokeFileProgressText));
            }
        }
        /// <summary>
        /// Uses the same clamp-and-scale rule as ProgressFullWidth, applied to the per-file values
        /// and the same container width.
        /// </summary>
        public double ProgressFileWidth
        {
            get
            {
                if (_maxProgressFile <= 0) return 0;
                double percent = Math.Max(0, Math.Min(1, _progressFile / _maxProgressFile));
                return _progressBarContainerWidth * percent;
            }
        }
        public double MaxProgressFile
        {
            get => _maxProgressFile;
            set
            {
                _maxProgressFile = value;
                OnPropertyChanged(nameof(MaxProgressFile));
                OnPropertyChanged(nameof(ProgressFileWidth));
                OnPropertyChanged(nameof(SmokeFileProgressText));
            }
        }
        public double MaxProgressFull
        {
            get => _maxProgressFull;
            set
            {
                _maxProgressFull = value;
                OnPropertyChanged(nameof(MaxProgressFull));
                OnPropertyChanged(nameof(ProgressFullWidth));
                OnPropertyChanged(nameof(SmokeProgressPercentText));
            }
        }

        public bool IsSearching
        {
            get => _isSearching;
            set
            {
                if (_isSearching != value)
                {
                    _isSearching = value;
                    OnPropertyChanged(nameof(IsSearching));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void radioButton_RUS_Checked(object sender, RoutedEventArgs e) => ChangeLanguage(Languages.Rus);
        private void radioButton_ENG_Checked(object sender, RoutedEventArgs e) => ChangeLanguage(Languages.Eng);
        private void radioButton_THA_Checked(object sender, RoutedEventArgs e) => ChangeLanguage(Languages.Thai);

        /// <summary>
        /// The preference is saved before the language is switched. If saving throws, the language
        /// stays as it was and only an error dialog appears.
        /// </summary>
        private void ChangeLanguage(Languages language)
        {
            try
            {
                LanguagePreferences.SaveConfirmed(language);
                LangInfo.Lang = language;
                RefreshAllBindings();
            }
            catch (Exception ex)
            {
                ShowLauncherError(T("Ошибка при смене языка: " + ex.Message, "Language switch error: " + ex.Message, "เกิดข้อผิดพลาดขณะเปลี่ยนภาษา: " + ex.Message));
            }
        }

        /// <summary>
        /// Computed text properties are re-raised so bindings read them again through T. Controls
        /// that are not bound get their texts assigned directly here.
        /// </summary>
        private void RefreshAllBindings()
        {
            RefreshClientState();
            OnPropertyChanged(nameof(Info));
            OnPropertyChanged(nameof(InfoText));
            OnPropertyChanged(nameof(ClientStateDetail));
            OnPropertyChanged(nameof(DownloadInfo));
            OnPropertyChanged(nameof(DownloadInfoText));
            OnPropertyChanged(nameof(SmokeOperationTitle));
            OnPropertyChanged(nameof(SmokePauseStateText));
            OnPropertyChanged(nameof(SmokeProgressPercentText));
            OnPropertyChanged(nameof(SmokeFileProgressText));
            SidebarNewsText.Text = T("УВЕДОМЛЕНИЯ", "NOTIFICATIONS", "การแจ้งเตือน");
            SidebarSettingsText.Text = T("НАСТРОЙКИ", "SETTINGS", "การตั้งค่า");
            MasterAccountTitleText.Text = T("МАСТЕР-АККАУНТ", "MASTER ACCOUNT", "บัญชีหลัก");
            MasterAccountActionText.Text = T("ВОЙТИ", "SIGN IN", "เข้าสู่ระบบ");
            LiveServerModeText.Text = "x100";
            SpecialGlobalServerModeText.Text = string.Empty;
            ServerName2.Text = string.Empty;
            AccountsActionButton.Content = T("ИГРОВЫЕ АККАУНТЫ", "GAME ACCOUNTS", "บัญชีเกม");
            BonusCodeActionButton.Content = T("БОНУС-КОД", "BONUS CODE", "รหัสโบนัส");
            ForumButton.Content = T("ПАТЧНОУТЫ", "PATCH NOTES", "บันทึกแพตช์");
            ServerInfoTitleText.Text = T("ИНФОРМАЦИЯ О СЕРВЕРЕ", "SERVER INFORMATION", "ข้อมูลเซิร์ฟเวอร์");
            ServerChronicleLabelText.Text = T("ХРОНИКИ", "CHRONICLE", "เวอร์ชัน");
            ServerLanguagesLabelText.Text = T("ЯЗЫКИ", "LANGUAGES", "ภาษา");
            ServerTypeLabelText.Text = T("ТИП", "TYPE", "ประเภท");
            ServerRatingLabelText.Text = T("РЕЙТИНГ", "RATING", "เรตติ้ง");
            RegistrationButton.Content = T("РЕГИСТРАЦИЯ", "REGISTER", "สมัครสมาชิก");
            ForumInfoButton.Content = T("ВСЕ НОВОСТИ", "ALL NEWS", "ข่าวทั้งหมด");
            SiteButton.Content = T("САЙТ", "SITE", "เว็บไซต์");
            SupportActionButton.Content = T("ПОМОЩЬ", "SUPPORT", "ช่วยเหลือ");
            DiscordButton.Content = "DISCORD";
            AuthTitleText.Text = T("ВОЙТИ", "SIGN IN", "เข้าสู่ระบบ");
            AuthSubtitleText.Text = T("МАСТЕР-АККАУНТ", "MASTER ACCOUNT", "บัญชีหลัก");
            AuthEmailLabelText.Text = T("ЭЛЕКТРОННАЯ ПОЧТА", "EMAIL", "อีเมล");
            AuthPasswordLabelText.Text = T("ПАРОЛЬ", "PASSWORD", "รหัสผ่าน");
            AuthRememberText.Text = T("Запомнить меня", "Remember me", "จดจำฉัน");
            AuthRecoveryButton.Content = T("Забыли пароль?", "Forgot password?", "ลืมรหัสผ่าน?");
            AuthSignInButton.Content = T("ВОЙТИ", "SIGN IN", "เข้าสู่ระบบ");
            AuthNoAccountText.Text = T("Нет мастер-аккаунта?", "No master account?", "ยังไม่มีบัญชีหลัก?");
            AuthRegisterButton.Content = T("СОЗДАТЬ АККАУНТ", "CREATE ACCOUNT", "สร้างบัญชี");
            AuthSiteButton.Content = T("САЙТ", "SITE", "เว็บไซต์");
            AuthSupportButton.Content = T("ПОМОЩЬ", "SUPPORT", "ช่วยเหลือ");
            AuthBackButton.ToolTip = T("Назад", "Back", "กลับ");
            ApplySelectedServerUi();
            OnPropertyChanged(nameof(VersionText));
            UpdateUITexts();
            // Cached news is reused only if it was loaded for the new language's code. Otherwise
            // null is passed.
            ApplyHomeNews(_isNewsLoaded && _newsLoadedLang == NewsLangCode ? _cachedNewsFeed : null);
            ApplyServerStatus(_cachedServerStatus);
        }

        private bool IsRus => LangInfo.Lang == Languages.Rus;
        private bool IsThai => LangInfo.Lang == Languages.Thai;
        /// <summary>
        /// Every language other than Russian and Thai maps to the "en" code.
        /// </summary>
        private string NewsLangCode
        {
            get
            {
                switch (LangInfo.Lang)
                {
                    case Languages.Rus:
                        return "ru";
                    case Languages.Thai:
                        return "th";
                    default:
                        return "en";
                }
            }
        }

        /// <summary>
        /// Возвращает строку на текущем языке интерфейса.
        /// Для таиландского языка при отсутствии отдельного перевода
        /// отображается английский вариант.
        /// </summary>
        private string T(string rus, string eng, string thai = null)
        {
            // Any language value other than Rus or Thai also gets the English string.
            return LangInfo.Lang == Languages.Rus
                ? rus
                : (LangInfo.Lang == Languages.Thai ? thai ?? eng : eng);
        }

        /// <summary>
        /// Unlike T, which picks one string at call time, this keeps all variants in a LocString.
        /// Its GetLocStr is read whenever InfoText or DownloadInfoText is evaluated.
        /// </summary>
        private LocString Loc(string rus, string eng, string thai = null) => new LocString(rus, eng, thai);

        private MessageBoxResult ShowLauncherDialog(
            string message,
            string title = null,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.Information)
        {
            // Calls from other threads are re-run on the UI thread through a blocking Invoke, and
            // the result is returned to the caller.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() =>
                    ShowLauncherDialog(message, title, buttons, image));
            }
            return NotificationWindow.Show(this, message, title ?? "Symeria Launcher", buttons, image);
        }

        private void ShowLauncherInfo(string message, string title = null)
        {
            ShowLauncherDialog(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowLauncherError(string message, string title = null)
        {
            ShowLauncherDialog(
                message,
                title ?? T("Ошибка", "Error", "ข้อผิดพลาด"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Only an explicit Yes counts as consent. Any other result returns false.
        /// </summary>
        private bool AskLauncherYesNo(string message, string title = null)
        {
            return ShowLauncherDialog(
                message,
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        // Live config is the authority; constants are emergency offline fallback.
        private string GetUpdateDisplayVersion(UpdateConfig config)
        {
            // A display version with text is preferred, after trimming. Otherwise the numeric
            // UpdaterVersion is formatted. A null config makes the whole expression null, so the
            // DISPLAY_VERSION constant is used.
            if (!string.IsNullOrWhiteSpace(config?.UpdaterDisplayVersion))
                return config.UpdaterDisplayVersion.Trim();
            return config?.UpdaterVersion.ToString() ?? DISPLAY_VERSION;
        }

        /// <summary>
        /// Returns true when the launcher is shutting down for a self-update, including a required
        /// update that failed. It returns false when the caller should carry on normally.
        /// </summary>
        private async Task<bool> TryStartLauncherSelfUpdateAsync()
        {
            if (!LauncherSelfUpdateService.IsUpdateAvailable(_updateConfig, VERSION))
                return false;

            string title = T("Обновление лаунчера", "Launcher Update", "อัปเดตลอนเชอร์");
            string currentVersion = DISPLAY_VERSION;
            string newVersion = GetUpdateDisplayVersion(_updateConfig);

            string message = T(
                "Доступна новая версия лаунчера (v" + newVersion + ").\n\n" +
                "Текущая версия: v" + currentVersion + "\n" +
                "Новая версия: v" + newVersion + "\n\n" +
                "Обновить сейчас?",
                "New launcher version is available (v" + newVersion + ").\n\n" +
                "Current version: v" + currentVersion + "\n" +
                "New version: v" + newVersion + "\n\n" +
                "Update now?",
                "มีลอนเชอร์เวอร์ชันใหม่ (v" + newVersion + ")\n\n" +
                "เวอร์ชันปัจจุบัน: v" + currentVersion + "\n" +
                "เวอร์ชันใหม่: v" + newVersion + "\n\n" +
                "อัปเดตตอนนี้หรือไม่?");

            // A required update only informs the user and cannot be declined. An optional one
            // stops here if the user does not answer Yes.
            if (_updateConfig.SelfUpdateRequired)
                ShowLauncherInfo(message, title);
            else if (!AskLauncherYesNo(message, title))
                return false;

            if (string.IsNullOrWhiteSpace(_updateConfig.SelfUpdatePath))
            {
                ShowLauncherError(T(
                    "В конфиге не задан SelfUpdatePath для обновления лаунчера.",
                    "SelfUpdatePath is not configured for launcher update.",
                    "ยังไม่ได้ตั้งค่า SelfUpdatePath สำหรับอัปเดตลอนเชอร์"), title);
                // When the update is required but has no package path, the launcher still shuts
                // down rather than keep running the old version.
                if (_updateConfig.SelfUpdateRequired)
                {
                    ShutdownForSelfUpdate();
                    return true;
                }
                return false;
            }

            // Tracks whether the external updater was launched, so the finally block keeps the
            // busy state once shutdown has begun.
            bool selfUpdaterStarted = false;
            try
            {
                IsBusy = true;
                MaxProgressFile = 100;
                ProgressFile = 0;
                MaxProgressFull = 100;
                ProgressFull = 0;
                Info = Loc("Загрузка обновления лаунчера...", "Downloading launcher update...", "กำลังดาวน์โหลดอัปเดตลอนเชอร์...");
                DownloadInfo = Loc("Подготовка...", "Preparing...", "กำลังเตรียม...");

                // The package is downloaded relative to the folder that holds the entry assembly.
                string installDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                string packagePath = await LauncherSelfUpdateService.DownloadPackageAsync(
                    _updateConfig,
                    installDirectory,
                    (percent, received, total) =>
                    {
                        // The progress callback may arrive on another thread, so Apply runs
                        // directly on the UI thread or through Invoke.
                        if (Dispatcher.CheckAccess()) Apply();
                        else Dispatcher.Invoke(new Action(Apply));

                        void Apply()
                        {
                            // Only the overall bar is used for this download. A negative percent
                            // omits the percentage, and a total of 0 or less shows only the bytes
                            // received.
                            ProgressFile = 0;
                            ProgressFull = percent;

                            string pct = percent >= 0 ? percent + "%  " : "";
                            string bytes = total > 0
                                ? FormatBytes(received) + " / " + FormatBytes(total)
                                : FormatBytes(received);
                            DownloadInfo = pct + bytes;
                        }
                    });

                Info = Loc("Установка обновления лаунчера...", "Installing launcher update...", "กำลังติดตั้งอัปเดตลอนเชอร์...");
                DownloadInfo = null;

                // The updater is given the package, the install folder and the executable name.
                // The window shuts down straight after it starts.
                LauncherSelfUpdateService.StartSelfUpdater(
                    packagePath,
                    installDirectory,
                    "Symeria.exe");
                selfUpdaterStarted = true;

                ShutdownForSelfUpdate();

                return true;
            }
            catch (Exception ex)
            {
                ShowLauncherError(T(
                    "Не удалось обновить лаунчер:\n" + ex.Message,
                    "Failed to update launcher:\n" + ex.Message,
                    "ไม่สามารถอัปเดตลอนเชอร์ได้:\n" + ex.Message), title);
                // A failed required update still ends the launcher. A failed optional update
                // returns false so the caller continues.
                if (_updateConfig.SelfUpdateRequired)
                {
                    ShutdownForSelfUpdate();
                    return true;
                }
                return false;
            }
            finally
            {
                // The busy state is cleared only when no updater was launched, including the
                // declined and missing-path exits.
                if (!selfUpdaterStarted)
                {
                    IsBusy = false;
                    DownloadInfo = null;
                }
            }
        }
        /// <summary>
        /// Uses 1024-based units and the current culture's decimal separator. For example, 1572864
        /// gives "1.5 MB", 512 gives "0.5 KB", and a negative value gives "?".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0) return "?";
            if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0.0") + " KB";
        }
        /// <summary>
        /// Does nothing unless work is running and the current operation supports pausing.
        /// </summary>
        private void TogglePause()
        {
            if (!IsBusy || !_isPauseSupported) return;
            IsPaused = !IsPaused;
            Info = IsPaused
                ? Loc("Пауза", "Paused", "พัก")
                : Loc("Продолжение обновления", "Resuming update", "กำลังดำเนินการต่อ");
        }

        /// <summary>
        /// Waits in 250 ms slices and rechecks IsPaused each time. Passing the token lets a cancel
        /// end the wait by throwing an OperationCanceledException.
        /// </summary>
        private void WaitIfPaused(CancellationToken token)
        {
            while (IsPaused) _pauseGate.Wait(250, token);
        }

        /// <summary>
        /// The Cancel button doubles as the pause and resume toggle, so its caption and tooltip
        /// follow IsPaused.
        /// </summary>
        private void UpdatePauseButtonText()
        {
            if (Cancel == null) return;
            Cancel.Content = IsPaused ? T("ПРОДОЛЖИТЬ", "RESUME", "ต่อ") : T("ПАУЗА", "PAUSE", "พัก");
            Cancel.ToolTip = IsPaused
                ? T("Продолжить загрузку", "Resume download", "ดาวน์โหลดต่อ")
                : T("Приостановить загрузку", "Pause download", "หยุดดาวน์โหลดชั่วคราว");
        }
    }
}
