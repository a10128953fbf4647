/*
 * Drives the home screen and client update polling. The background has two slides that cross-fade
 * on a timer with a slow zoom, plus a canvas of rising embers, and link buttons open web pages.
 * StartClientUpdatePolling builds a ClientUpdateMonitor whose fetch delegate downloads and checks
 * the patch manifest off the UI thread. A timer tick and window activation both request checks,
 * which set a due flag, and one check loop runs only while the window is idle. When the loop ends,
 * TryShowClientUpdateOffer asks the user to update, but only if the window is active and nothing
 * else is on screen.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.UtilsClasses;

namespace Updater
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private const string RulesUrl = "https://launcher.example/rules";
        private const string DonateUrl = "https://launcher.example/donate";
        private const string CabinetUrl = "https://launcher.example/login";
        private const string TelegramUrl = "https://t.me/example_channel";

        /// <summary>
        /// Created only when client-area animation is enabled and null otherwise, so code that uses
        /// it goes through null-conditional calls.
        /// </summary>
        private DispatcherTimer _slideTimer;
        /// <summary>
        /// Index of the visible slide, either 0 or 1. It starts at 0, which matches the first slide
        /// that StartL2Shell zooms.
        /// </summary>
        private int _slideIndex;
        private bool _l2ShellStarted;

        private bool _startupHandled;
        private Task _clientUpdateCheckTask;
        private Task _operationTask;
        private bool _hasConfirmedLanguage;
        private bool _closeRequested;
        private bool _allowClose;
        private bool _verifiedThisSession;
        private bool _updatedThisSession;
        private int _filesDone;
        private int _filesTotal;
        private DispatcherTimer _statusTimer;
        private IInputElement _folderPreviousFocus;
        private volatile bool _hasError;
        private bool _verificationServerFailure;
        private long _bytesReceivedAtLastTick;
        private long _allBytes;
        private const int VERSION = 3;
        private const string DISPLAY_VERSION = "1.0.2";
        private volatile bool _isPaused;
        private bool _isPauseSupported;
        private bool _isBusy;
        private bool _isUpdateCompleted;
        private bool _isGameStarting;
        private System.Windows.Forms.NotifyIcon _trayIcon;
        private System.Windows.Forms.ContextMenuStrip _trayMenu;
        private UpdateConfig _updateConfig;
        private NewsFeed _cachedNewsFeed;
        private bool _isNewsLoaded;
        private bool _isNewsLoading;
        private const string LauncherServerName = "Symeria";
        private const string LauncherServerStatusCode = "AS";
        private const string GameDirectoryArgument = "--game-dir";
        private const string LauncherStateDirectoryName = "Symeria";
        private const string LauncherStateFileName = "game_dir.txt";
        private const string LanguageStateFileName = "language.txt";
        private const string DefaultGameDirectoryName = "Symeria";
        private const string UpdateConfigCacheFileName = "update_config.xml";
        private const string DefaultPatchUrl = "https://patch.launcher.example/game/patch/";
        private ServerStatusFeed _cachedServerStatus;
        private bool _isServerStatusLoading;
        private bool _isStartupRedirecting;
        private bool _isSpecialGlobalSelected;
        private bool _smokeServerOnline;
        private bool _smokeIsVerifying;
        private int _smokeSectionTransitionGeneration;
        private const string SpecialGlobalServerName = "Symeria";
        private const string SpecialGlobalServerCode = "AS";
        private LocString _info;
        private LocString _downloadInfo;
        private double _progressFull;
        private double _progressFile;
        private string _downloadSpeed;
        private bool _shouldAnimateProgress;
        private Storyboard _progressAnimationStoryboard;
        private bool _isSearching;
        private string _newsLoadedLang;
        private int _newsLoadGeneration;

        private void StartL2Shell()
        {
            // Runs once per window, because a second call would add another timer and another 26
            // embers.
            if (_l2ShellStarted) return;
            _l2ShellStarted = true;

            StartSlideZoom(L2Slide1Zoom);

            // When the system turns off client-area animation, slide rotation and embers are
            // skipped, so the first slide stays static.
            if (SystemParameters.ClientAreaAnimation)
            {
                _slideTimer = new DispatcherTimer { Interval = SlideInterval };
                // Toggles between the two slides: from 0 it shows 1, and from 1 it shows 0.
                _slideTimer.Tick += (s, e) => ShowSlide(_slideIndex == 0 ? 1 : 0);
                _slideTimer.Start();

                SpawnEmbers();
            }
        }

        private void ShowSlide(int index)
        {
            // Picking the slide already shown does nothing, so no fade or zoom restarts.
            if (index == _slideIndex) return;
            _slideIndex = index;

            var fadeIn = index == 0 ? L2Slide1 : L2Slide2;
            var fadeOut = index == 0 ? L2Slide2 : L2Slide1;

            // With animation off the duration is zero, so the opacity swap happens at once.
            var duration = TimeSpan.FromSeconds(SystemParameters.ClientAreaAnimation ? 1.6 : 0);
            // Starting from the current Opacity rather than a fixed value keeps a fade that was
            // interrupted mid-way from jumping.
            fadeIn.BeginAnimation(OpacityProperty, new DoubleAnimation(fadeIn.Opacity, 1, duration));
            fadeOut.BeginAnimation(OpacityProperty, new DoubleAnimation(fadeOut.Opacity, 0, duration));
            StartSlideZoom(index == 0 ? L2Slide1Zoom : L2Slide2Zoom);

            // Tag "active" marks the dot of the current slide, and the other dot's Tag is cleared.
            L2SlideDot1.Tag = index == 0 ? "active" : null;
            L2SlideDot2.Tag = index == 1 ? "active" : null;
        }

        private static void StartSlideZoom(ScaleTransform zoom)
        {
            // Without a transform, or with animation off, the slide keeps its normal scale.
            if (zoom == null || !SystemParameters.ClientAreaAnimation) return;

            // Scales from 1 to 1.06 over 18 seconds. Each call starts again from 1, so a slide
            // shown again begins its zoom anew.
            var zoomIn = new DoubleAnimation(1, 1.06, TimeSpan.FromSeconds(18))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            zoom.BeginAnimation(ScaleTransform.ScaleXProperty, zoomIn);
            zoom.BeginAnimation(ScaleTransform.ScaleYProperty, zoomIn);
        }

        private void L2SlideDot_Click(object sender, RoutedEventArgs e)
        {
            ShowSlide(sender == L2SlideDot2 ? 1 : 0);
            // Stopping and restarting the timer resets its interval, so a slide picked by hand
            // stays a full SlideInterval before the next automatic switch.
            _slideTimer?.Stop();
            _slideTimer?.Start();
        }

        private void SpawnEmbers()
        {
            // The 26 embers are created once, and AnimateEmber recycles each one instead of
            // replacing it.
            for (int i = 0; i < 26; i++)
            {
                // Width is 2 to 6 units and Height copies it, giving a circle. It is not
                // hit-testable, so clicks pass through to the controls below.
                var ember = new Ellipse
                {
                    Width = 2 + _emberRandom.NextDouble() * 4,
                    IsHitTestVisible = false,
                    Fill = new RadialGradientBrush(
                        Color.FromArgb(230, 255, 214, 130),
                        Color.FromArgb(0, 255, 180, 80))
                };
                ember.Height = ember.Width;
                ember.Effect = new BlurEffect { Radius = 1.2 };
                L2Embers.Children.Add(ember);
                AnimateEmber(ember, true);
            }
        }

        private void AnimateEmber(Ellipse ember, bool firstRun)
        {
            // Placement uses a fixed 1280 by 720 area, whatever size the canvas actually has.
            const double areaW = 1280, areaH = 720;

            var startX = _emberRandom.NextDouble() * areaW;
            // On the first run embers start anywhere in the area so the screen is not empty at
            // launch; later runs start 20 units below the bottom edge.
            var startY = firstRun ? _emberRandom.NextDouble() * areaH : areaH + 20;
            // Sideways drift is within ±80 units, rise is 260 to 680 units, and duration is 9 to
            // 19 seconds. For example, a start Y of 740 with a rise of 500 ends at 240.
            var driftX = (_emberRandom.NextDouble() - 0.5) * 160;
            var rise = 260 + _emberRandom.NextDouble() * 420;

            var duration = TimeSpan.FromSeconds(9 + _emberRandom.NextDouble() * 10);

            Canvas.SetLeft(ember, startX);
            Canvas.SetTop(ember, startY);

            var drift = new DoubleAnimation(startX, startX + driftX, duration)
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            var ascend = new DoubleAnimation(startY, startY - rise, duration);

            var fade = new DoubleAnimationUsingKeyFrames { Duration = duration };
            // Peak opacity is 0.35 to 0.9. Opacity climbs from 0 to the peak at 25%, eases to 0.8
            // of the peak at 70%, then reaches 0 at the end; a peak of 0.5 gives 0.4 at 70%.
            var peak = 0.35 + _emberRandom.NextDouble() * 0.55;
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(peak, KeyTime.FromPercent(0.25)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(peak * 0.8, KeyTime.FromPercent(0.7)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));

            // Restarting when the rise completes loops each ember forever with fresh random
            // values, now entering from below.
            ascend.Completed += (s, e) => AnimateEmber(ember, false);

            ember.BeginAnimation(Canvas.LeftProperty, drift);
            ember.BeginAnimation(Canvas.TopProperty, ascend);
            ember.BeginAnimation(OpacityProperty, fade);
        }

        private static void OpenUrl(string url)
        {
            // A null or blank URL is ignored.
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // Shell execution hands the URL to the system's default handler. Any failure is
                // swallowed, so a button click never throws.
                Process.Start(
                    new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // nothing to do
            }
        }

        private void L2Rules_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(RulesUrl);
        }

        private void L2Donate_Click(object sender, RoutedEventArgs e)
        {
            // A non-blank link from the update config wins. The built-in address is used when that
            // link is blank or no config is loaded.
            OpenUrl(string.IsNullOrWhiteSpace(_updateConfig?.DonationLink) ? DonateUrl : _updateConfig.DonationLink);
        }

        private void L2Cabinet_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(string.IsNullOrWhiteSpace(_updateConfig?.CabinetLink) ? CabinetUrl : _updateConfig.CabinetLink);
        }

        private void L2NewsCard_Click(object sender, MouseButtonEventArgs e)
        {
            ShowNewsTab();
        }

        private DispatcherTimer _clientUpdateTimer;
        private ClientUpdateMonitor _clientUpdateMonitor;

        private void StartClientUpdatePolling()
        {
            // Only one monitor is created per window, and none once closing has been requested.
            if (_clientUpdateMonitor != null || _closeRequested)
                return;

            // The second delegate tells the monitor whether the local install already matches a
            // snapshot's Sha256.
            _clientUpdateMonitor = new ClientUpdateMonitor(
                token =>
                {
                    // The patch path and SavePath are read before Task.Run, so the background work
                    // uses values captured at the start of the check.
                    var patchUrl = GetPatchPath();
                    var root = SavePath;

                    return Task.Run(() =>
                    {
                        var snapshot = GetUpdateInfoSnapshotWithFallback(
                            patchUrl,
                            token,
                            out _,
                            true);
                        var files = UpdateUtils.GetAllFileInfos(
                            snapshot.Model.Folder,
                            UpdateTypes.Full,
                            snapshot.Model.Folder.Name);

                        // If the manifest targets fail validation against the install root, the
                        // throw fails the task before the snapshot is remembered or returned.
                        UpdateUtils.ValidateManifestTargets(root, files);
                        // Cancellation is checked again before the snapshot is written to the
                        // local cache.
                        token.ThrowIfCancellationRequested();

                        try
                        {
                            // A failure to cache the snapshot is only traced, and the snapshot is
                            // still returned.
                            LocalPatchState.RememberKnownSnapshot(root, snapshot);
                        }
                        catch (Exception cacheException)
                        {
                            Trace.WriteLine(
                                "Client manifest history cache: " +
                                cacheException.Message);
                        }

                        return snapshot;
                    }, token);
                },
                snapshot => LocalPatchState.IsCurrent(SavePath, snapshot.Sha256));

            _clientUpdateTimer = new DispatcherTimer
            {
                Interval = ClientUpdateMonitor.Interval
            };
            _clientUpdateTimer.Tick += (sender, args) =>
                RequestClientUpdateCheck();
            _clientUpdateTimer.Start();

            // Activation resumes deferred checks, and the call below runs the first check
            // immediately.
            Activated += ClientUpdateWindow_Activated;
            RequestClientUpdateCheck();
        }

        /// <summary>
        /// Set by each request and cleared before each check, so a request that arrives mid-check
        /// causes one more pass.
        /// </summary>
        private bool _clientUpdateCheckDue;
        /// <summary>
        /// Prevents a second check loop from starting while one is awaiting.
        /// </summary>
        private bool _clientUpdateLoopRunning;
        /// <summary>
        /// Keeps a second offer dialog from opening while one is already shown.
        /// </summary>
        private bool _clientUpdateDialogOpen;

        private void RequestClientUpdateCheck()
        {
            if (_clientUpdateMonitor == null || _closeRequested)
                return;

            // Only sets the flag. A loop that is already running sees it and makes another pass.
            _clientUpdateCheckDue = true;
            ResumeClientUpdateChecks();
        }

        private void ResumeClientUpdateChecks()
        {
            // While busy, initializing or already looping, this returns with the due flag left
            // set, so a later tick or activation picks the request up.
            if (_clientUpdateMonitor == null ||
                _clientUpdateLoopRunning ||
                IsBusy ||
                _isInitializing ||
                _closeRequested)
            {
                return;
            }

            // With no check due, this still tries to show an offer that was held back earlier, for
            // example while the window was inactive.
            if (_clientUpdateCheckDue)
                _clientUpdateCheckTask = RunClientUpdateChecksAsync();
            else
                TryShowClientUpdateOffer();
        }

        private async Task RunClientUpdateChecksAsync()
        {
            _clientUpdateLoopRunning = true;
            try
            {
                // If the window becomes busy, the loop stops, and any due flag set meanwhile stays
                // set for a later resume.
                while (_clientUpdateCheckDue && !IsBusy && !_closeRequested)
                {
                    // Clearing the flag before the await means a timer tick during the check
                    // triggers exactly one more pass.
                    _clientUpdateCheckDue = false;
                    try
                    {
                        // Exceptions are traced and the loop carries on while more checks are due.
                        await _clientUpdateMonitor.CheckAsync();
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine(
                            "Client update availability: " + exception.Message);
                    }
                }
            }
            finally
            {
                _clientUpdateLoopRunning = false;
            }

            if (!_closeRequested)
            {
                // The offer is queued at Background priority, so pending UI work runs before the
                // dialog appears.
                Dispatcher.BeginInvoke(
                    new Action(TryShowClientUpdateOffer),
                    DispatcherPriority.Background);
            }
        }

        private void TryShowClientUpdateOffer()
        {
            // Any of these conditions defers the offer. The return happens before TakeUpdateOffer
            // is called.
            if (_clientUpdateMonitor == null ||
                _clientUpdateDialogOpen ||
                _closeRequested ||
                _isInitializing ||
                IsBusy ||
                _isGameStarting ||
                !IsVisible ||
                !IsActive ||
                WindowState == WindowState.Minimized ||
                (_updateConfig?.IsUnderMaintenance ?? false) ||
                (SmokeFolderOverlay != null &&
                    SmokeFolderOverlay.Visibility == Visibility.Visible) ||
                OwnedWindows.OfType<Window>()
                    .Any(window => window.IsVisible))
            {
                return;
            }

            // A false result means there is nothing to offer now.
            if (!_clientUpdateMonitor.TakeUpdateOffer())
                return;

            // The flag is set for the modal dialog, and the finally block clears it even if Show
            // throws.
            _clientUpdateDialogOpen = true;
            bool shouldUpdate;
            try
            {
                shouldUpdate = NotificationWindow.Show(
                    this,
                    UiText.Instance["ClientUpdateAvailable"],
                    UiText.Instance["ClientUpdateTitle"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information,
                    UiText.Instance["UpdateNow"],
                    UiText.Instance["Later"])
                    == MessageBoxResult.Yes;
            }
            finally
            {
                _clientUpdateDialogOpen = false;
            }

            // _closeRequested is checked again because the window may have been closed while the
            // dialog was open.
            if (shouldUpdate && !_closeRequested)
                StartUpdateTask(UpdateTypes.Incremental, true);
        }

        private void ClientUpdateWindow_Activated(object sender, EventArgs args)
        {
            // Queued at Background priority so the activation itself finishes before checks
            // resume.
            Dispatcher.BeginInvoke(
                new Action(ResumeClientUpdateChecks),
                DispatcherPriority.Background);
        }

        private void InvalidateClientUpdateOffer()
        {
            _clientUpdateMonitor?.Invalidate();
        }

        private void StopClientUpdatePolling()
        {
            // The monitor field stays set after Dispose, so a later StartClientUpdatePolling call
            // returns early.
            _clientUpdateTimer?.Stop();
            _clientUpdateCheckDue = false;
            _clientUpdateMonitor?.Dispose();
            Activated -= ClientUpdateWindow_Activated;
        }
    }
}
