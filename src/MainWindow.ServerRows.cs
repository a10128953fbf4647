/*
 * Fills up to three server status rows in the launcher window from ServerStatusItem data. Each raw
 * status string is reduced to one of six codes: online, busy, maintenance, offline, comingsoon or
 * unknown. That code then picks the row's label text, its colour brush and its player-count
 * display. Rows 0 and 1 also copy their result into the window-wide status dot, the hero panel and
 * the bound state properties. The rest handles the link buttons, the game-folder chooser, the
 * progress bar's width and its percentage text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;
using Updater.DataContractModels;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace Updater
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Index 0 and 1 map to the first two rows, and any other index, including negatives, falls
        /// to the third row's controls.
        /// </summary>
        private void SetServerRow(int index, ServerStatusItem item, bool stale)
        {
            Grid row;
            RowDefinition rowDef;
            TextBlock code;
            TextBlock name;
            TextBlock status;
            TextBlock players;
            switch (index)
            {
                case 0:
                    row = ServerRow1;
                    rowDef = ServerRowDef1;
                    code = ServerCode1;
                    name = ServerName1;
                    status = ServerStatus1;
                    players = ServerPlayers1;
                    break;
                case 1:
                    row = ServerRow2;
                    rowDef = ServerRowDef2;
                    code = ServerCode2;
                    name = ServerName2;
                    status = ServerStatus2;
                    players = ServerPlayers2;
                    break;
                default:
                    row = ServerRow3;
                    rowDef = ServerRowDef3;
                    code = ServerCode3;
                    name = ServerName3;
                    status = ServerStatus3;
                    players = ServerPlayers3;
                    break;
            }

            // A null item hides the row and gives it zero height, so an absent server leaves no
            // gap.
            if (item == null)
            {
                row.Visibility = Visibility.Collapsed;
                rowDef.Height = new GridLength(0);
                return;
            }

            row.Visibility = Visibility.Visible;
            // Only the first two rows get a 63-unit height; any other index gets 0, so the third
            // row takes no height even while Visible.
            rowDef.Height = new GridLength(index < 2 ? 63 : 0);

            // Rows 0 and 1 always show the configured names, whatever the item reports; only other
            // rows use item.Name, falling back to "Symeria" when it is blank.
            var serverName = string.IsNullOrWhiteSpace(item.Name) ? "Symeria" : item.Name.Trim();
            if (index == 0) serverName = LauncherServerName;
            else if (index == 1) serverName = SpecialGlobalServerName;

            // For rows other than 0 and 1, serverName is never empty here, so Substring(0, 1) has
            // a character to take.
            var codeSource = string.IsNullOrWhiteSpace(item.Code) ? serverName.Substring(0, 1) : item.Code.Trim();
            if (index == 0) codeSource = LauncherServerStatusCode;
            else if (index == 1) codeSource = SpecialGlobalServerCode;
            // Keeps the first two letters or digits and upper-cases them, e.g. " n-a west " gives
            // "NA"; if the source has none, the first letter of the name is used.
            var serverCode = new string(codeSource.Where(char.IsLetterOrDigit).Take(2).ToArray()).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(serverCode))
                serverCode = serverName.Substring(0, 1).ToUpperInvariant();

            // When the item reports no positive capacity, row 0 assumes 10000 and other rows get
            // 0, which turns off the busy threshold for them.
            var max = item.Max > 0 ? item.Max : (index == 0 ? 10000 : 0);
            var statusCode = GetServerStatusCode(item, stale, max);
            // An offline server always shows 0 players, and negative counts are clamped to 0.
            var online = statusCode == "offline" ? 0 : Math.Max(0, item.Online);

            code.Text = serverCode;
            name.Text = serverName;
            status.Text = GetServerStatusText(statusCode);
            status.Foreground = GetServerStatusBrush(statusCode);
            // Coming-soon rows show no count and hide it, unknown shows a dash, and every other
            // code shows the online number.
            players.Text = statusCode == "comingsoon"
                ? string.Empty
                : (statusCode == "unknown"
                    ? "—"
                    : online.ToString(CultureInfo.InvariantCulture));
            players.Visibility = statusCode == "comingsoon" ? Visibility.Collapsed : Visibility.Visible;

            if (index == 0)
            {
                // Busy still counts as online for SmokeServerOnline.
                SmokeServerOnline = statusCode == "online" || statusCode == "busy";
                _serverState = statusCode;
                // Raised so bindings re-read the state text and brush from the new _serverState.
                OnPropertyChanged(nameof(ServerStateText));
                OnPropertyChanged(nameof(ServerStateBrush));
                if (LiveServerStatusDot != null)
                    LiveServerStatusDot.Fill = status.Foreground;
                // The hero panel mirrors row 0 only while the special global server is not
                // selected; the branch for row 1 does the reverse.
                if (!_isSpecialGlobalSelected && HeroServerStateText != null)
                {
                    HeroServerStateText.Text = status.Text;
                    HeroServerStateText.Foreground = status.Foreground;
                    HeroStatusDot.Fill = status.Foreground;
                    HeroServerPlayersText.Text = players.Text;
                }
            }
            else if (index == 1)
            {
                if (SpecialGlobalServerStatusDot != null)
                    SpecialGlobalServerStatusDot.Fill = status.Foreground;
                if (_isSpecialGlobalSelected && HeroServerStateText != null)
                {
                    HeroServerStateText.Text = status.Text;
                    HeroServerStateText.Foreground = status.Foreground;
                    HeroStatusDot.Fill = status.Foreground;
                    // A blank player text, as in the coming-soon case, becomes a dash in the hero
                    // panel.
                    HeroServerPlayersText.Text = string.IsNullOrWhiteSpace(players.Text) ? "—" : players.Text;
                }
            }
        }

        /// <summary>
        /// Order decides ties: stale data beats everything, and explicit words are checked before
        /// the load threshold. The threshold applies only when no status text is given and max is
        /// positive. E.g. max 10000 gives a threshold of 8000, so 8000 players is busy and 7999 is
        /// online; max 7 gives ceil(5.6) = 6. Any unrecognised word returns unknown.
        /// </summary>
        private string GetServerStatusCode(ServerStatusItem item, bool stale, int max)
        {
            if (stale)
                return "unknown";

            var raw = item.Status == null ? string.Empty : item.Status.Trim().ToLowerInvariant();
            if (raw == "comingsoon" || raw == "coming-soon" || raw == "soon")
                return "comingsoon";
            if (raw == "offline" || raw == "down")
                return "offline";
            if (raw == "maintenance" || raw == "maint" || raw == "repair")
                return "maintenance";
            if (raw == "busy" || raw == "full")
                return "busy";
            if (string.IsNullOrEmpty(raw)
                && max > 0
                && item.Online >= (int)Math.Ceiling(max * 0.8))
            {
                return "busy";
            }
            if (raw == "online" || raw == "up" || string.IsNullOrEmpty(raw))
                return "online";
            return "unknown";
        }

        /// <summary>
        /// Each case passes Russian, English and Thai strings to T, except unknown, which passes
        /// null for the third. Online and any unlisted code fall to the default.
        /// </summary>
        private string GetServerStatusText(string status)
        {
            switch (status)
            {
                case "unknown":
                    return T("НЕТ ДАННЫХ", "UNKNOWN", null);
                case "comingsoon":
                    return T("СКОРО", "COMING SOON", "เร็ว ๆ นี้");
                case "busy":
                    return T("ЗАНЯТ", "BUSY", "หนาแน่น");
                case "maintenance":
                    return T("ТЕХ", "MAINT", "ปิด");
                case "offline":
                    return T("ОФФ", "OFF", "ออฟ");
                default:
                    return T("ОНЛАЙН", "ONLINE", "ออนไลน์");
            }
        }

        /// <summary>
        /// A new brush is parsed from a hex string on each call; online and any unlisted code get
        /// the green default.
        /// </summary>
        private Brush GetServerStatusBrush(string status)
        {
            var color = status == "comingsoon"
                ? "#B879FF"
                : status == "busy"
                    ? "#F0A51F"
                    : status == "maintenance"
                        ? "#C95454"
                        : status == "offline"
                            ? "#8E8A84"
                            : status == "unknown"
                                ? "#AAB6C7"
                                : "#57D34D";
            return (Brush)new BrushConverter().ConvertFromString(color);
        }

        /// <summary>
        /// Like the other link handlers below, this does nothing when the configured link is null
        /// or empty and otherwise hands the string to Process.Start.
        /// </summary>
        private void Registration_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.RegLink))
                Process.Start(_updateConfig.RegLink);
        }

        private void Site_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.SiteLink))
                Process.Start(_updateConfig.SiteLink);
        }

        private void Discord_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.DiscordLink))
                Process.Start(_updateConfig.DiscordLink);
        }

        private void YouTube_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.YouTubeLink))
                Process.Start(_updateConfig.YouTubeLink);
        }

        private void Forum_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.ForumLink))
                Process.Start(_updateConfig.ForumLink);
        }

        private void Supp_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.SupportLink))
                Process.Start(_updateConfig.SupportLink);
        }

        private void FileButton_Click(object sender, RoutedEventArgs e)
        {
            ChooseFolder();
        }

        /// <summary>
        /// Ignored while IsBusy. The launcher is copied only when a non-blank folder was picked and
        /// SaveGameDirectory returned true, and the copy targets SavePath as read after that call.
        /// </summary>
        private void ChooseFolder()
        {
            if (IsBusy)
            {
                return;
            }

            var selected = PromptGameDirectory(SavePath);
            if (!string.IsNullOrWhiteSpace(selected) && SaveGameDirectory(selected, true))
            {
                CopyLauncherToGameRoot(SavePath);
            }
        }

        private void Telegram_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other link buttons, this tolerates a null _updateConfig and falls back to
            // TelegramUrl, opening through OpenUrl.
            OpenUrl(string.IsNullOrEmpty(_updateConfig?.TelegramLink) ? TelegramUrl : _updateConfig.TelegramLink);
        }

        /// <summary>
        /// Zero widths reported during layout are skipped, so the last known positive width is kept
        /// for the two progress-width properties.
        /// </summary>
        private void ProgressContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var container = sender as Grid;
            if (container != null && container.ActualWidth > 0)
            {
                _progressBarContainerWidth = container.ActualWidth;
                OnPropertyChanged(nameof(ProgressFileWidth));
                OnPropertyChanged(nameof(ProgressFullWidth));
            }
        }

        /// <summary>
        /// Skipped when MaxProgressFull is not positive, which avoids dividing by zero. The result
        /// is clamped to 0–100, and "{0:0}" rounds to a whole number, e.g. 66.67 shows as "67%".
        /// </summary>
        private void UpdateProgressUI()
        {
            if (ProgressText != null && MaxProgressFull > 0)
            {
                double percentage = Math.Max(0, Math.Min(100, (ProgressFull / MaxProgressFull) * 100));
                ProgressText.Text = string.Format("{0:0}%", percentage);
            }
        }
    }
}
