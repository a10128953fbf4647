using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Updater.Properties;
using Updater.UtilsClasses;

namespace Updater
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Runs once, after the first render, so every dialog of the startup sequence opens over a
        /// visible window. Each step may end the launcher; the later steps then do not run.
        /// </summary>
        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            if (_startupHandled) return;
            _startupHandled = true;
            if (!EnsureLanguageSelection()) return;
            if (!EnsureGameInstallDirectory() || _closeRequested) return;
            await LoadUpdateConfigAfterFirstRenderAsync();
            if (await TryStartLauncherSelfUpdateAsync()) return;
            _isInitializing = false;
            InitializeTrayIcon();
            RefreshClientState();
            CommandManager.InvalidateRequerySuggested();
            StartStatusPolling();
            LoadServerStatusAsync();
            LoadNewsAsync();
            StartClientUpdatePolling();
        }

        private static string GetCurrentLauncherPath()
        {
            return Path.GetFullPath(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// The command line wins, because a launcher that redirected itself into the game folder
        /// passes that folder on; then the user setting; then the file kept outside the game
        /// folder, which survives a lost user.config.
        /// </summary>
        private static string GetConfiguredGameDirectory()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], GameDirectoryArgument, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(args[i + 1]))
                {
                    return args[i + 1].Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(Settings.Default.SavePath))
            {
                return Settings.Default.SavePath;
            }

            try
            {
                var statePath = GetPersistedGameDirectoryPath();
                return File.Exists(statePath) ? File.ReadAllText(statePath).Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void WritePersistedGameDirectory(string path)
        {
            var statePath = GetPersistedGameDirectoryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            File.WriteAllText(statePath, path);
        }

        private static string GetPersistedGameDirectoryPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LauncherStateDirectoryName,
                LauncherStateFileName);
        }

        /// <summary>
        /// The launcher lives beside the client it manages. Returns false when the copy could not
        /// be made, for example while another launcher runs from that folder.
        /// </summary>
        private bool CopyLauncherToGameRoot(string root)
        {
            try
            {
                var launcher = GetCurrentLauncherPath();
                var target = Path.Combine(root, Path.GetFileName(launcher));
                if (PathsEqual(launcher, target)) return true;
                Directory.CreateDirectory(root);
                File.Copy(launcher, target, true);
                if (File.Exists(launcher + ".config"))
                {
                    File.Copy(launcher + ".config", target + ".config", true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Launcher copy: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the copy in the game folder has been started and this launcher is
        /// shutting down. When the copy cannot be made or started, this launcher carries on.
        /// </summary>
        private bool RedirectToGameRootLauncherIfNeeded(string root)
        {
            var launcher = GetCurrentLauncherPath();
            if (PathsEqual(Path.GetDirectoryName(launcher), root) || !CopyLauncherToGameRoot(root))
            {
                return true;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(root, Path.GetFileName(launcher)),
                    Arguments = GameDirectoryArgument + " \"" + root.TrimEnd('\\', '/') + "\"",
                    WorkingDirectory = root,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Launcher redirect: " + ex.Message);
                return true;
            }

            _isStartupRedirecting = true;
            ShutdownLauncher();
            return false;
        }

        /// <summary>
        /// The self-updater belongs only in the launcher's install folder; a copy left in the game
        /// folder would look like a client file. Failures leave the file for the next start.
        /// </summary>
        private static void DeleteSelfUpdaterFromGameRoot(string root)
        {
            try
            {
                var installDirectory = LauncherSelfUpdateService.GetPersistedInstallDirectory();
                if (!string.IsNullOrWhiteSpace(installDirectory) && PathsEqual(installDirectory, root)) return;
                var selfUpdater = Path.Combine(root, LauncherSelfUpdateService.SelfUpdaterFileName);
                foreach (var path in new[] { selfUpdater, selfUpdater + ".config" })
                {
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Self-updater cleanup: " + ex.Message);
            }
        }

        private void ShowHomeTab()
        {
            ShowSection("home", HomeContent, HomeButton);
        }

        private void ShowNewsTab()
        {
            ShowSection("news", NewsContent, NewsButton);
            LoadNewsAsync();
        }

        /// <summary>
        /// The same switch as ShowSettingsTab: one content panel and one tab button active, the
        /// others collapsed and plain.
        /// </summary>
        private void ShowSection(string section, UIElement content, Button tab)
        {
            SmokeActiveSection = section;
            foreach (var view in new[] { HomeContent, AuthContent, NewsContent, SettingsContent })
            {
                view.Visibility = view == content ? Visibility.Visible : Visibility.Collapsed;
            }
            AnimateSmokeSection(section);
            foreach (var button in new[] { HomeButton, NewsButton, SettingsButton })
            {
                button.Style = (Style)FindResource(button == tab ? "TabButtonActive" : "TabButton");
            }
        }

        private FrameworkElement GetSmokeSectionView(string section)
        {
            switch (section)
            {
                case "home":
                    return SmokeHomeContent;
                case "news":
                    return SmokeNewsContent;
                case "notifications":
                    return SmokeNotificationsContent;
                case "settings":
                    return SmokeSettingsContent;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The entry is the button that holds the server's mode text; its "active" tag drives the
        /// highlight, as for the slide dots.
        /// </summary>
        private void ApplySelectedServerUi()
        {
            MarkServerEntry(LiveServerModeText, !_isSpecialGlobalSelected);
            MarkServerEntry(SpecialGlobalServerModeText, _isSpecialGlobalSelected);
        }

        private static void MarkServerEntry(FrameworkElement text, bool active)
        {
            var entry = text?.Parent as FrameworkElement;
            while (entry != null && !(entry is ButtonBase))
            {
                entry = entry.Parent as FrameworkElement;
            }
            if (entry != null)
            {
                entry.Tag = active ? "active" : null;
            }
        }
    }
}
