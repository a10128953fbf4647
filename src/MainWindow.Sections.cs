/*
 * Drives the launcher window's animated section switching, the folder-picker modal, the home and
 * news panels, and the server status row. Section changes fade and slide the incoming view in
 * while older views fade out. A generation counter makes sure only the newest transition finishes
 * its cleanup. News and server status are fetched on the thread pool, and the results are applied
 * back on the UI thread through continuations. Both results are cached in fields so later redraws
 * can reuse them. The news load also uses its own generation counter so that responses arriving
 * after a newer request are dropped.
 */
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Properties;
using Updater.UtilsClasses;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Updater
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Switches the visible content section with a fade and a slide. Each call takes a new
        /// generation number, which the Completed handlers compare against so that a newer call
        /// cancels the older call's cleanup. Unknown section names return early because the section
        /// view lookup yields null.
        /// </summary>
        private void AnimateSmokeSection(string section)
        {
            var target = GetSmokeSectionView(section);
            if (target == null)
            {
                return;
            }

            // Every section other than "home" blurs the backdrop, and returning home clears the
            // blur.
            AnimateSmokeBackdrop(!string.Equals(section, "home", StringComparison.Ordinal));

            var generation = ++_smokeSectionTransitionGeneration;
            var allSections = new[] { SmokeHomeContent, SmokeNewsContent, SmokeNotificationsContent, SmokeSettingsContent };
            // Only views that are currently visible get a fade-out; hidden ones are left alone.
            var sectionsToHide = allSections
                .Where(view => view != null && view != target && view.Visibility == Visibility.Visible)
                .ToList();

            // Before the window is loaded, or when the system turns off client-area animation,
            // every view snaps to its final state. That means the target is visible at full
            // opacity, the rest are collapsed, and all transforms are reset.
            if (!IsLoaded || !SystemParameters.ClientAreaAnimation)
            {
                foreach (var view in allSections.Where(view => view != null))
                {
                    // Passing null removes any running opacity animation. An animated value
                    // overrides the local value, so without this the assignment on the next line
                    // would have no visible effect.
                    view.BeginAnimation(OpacityProperty, null);
                    view.Opacity = 1;
                    view.RenderTransform = new TranslateTransform();
                    view.Visibility = view == target ? Visibility.Visible : Visibility.Collapsed;
                }

                return;
            }

            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The incoming view gets ZIndex 2 and outgoing views get 1, so the view fading in
            // draws on top of the ones fading out.
            Panel.SetZIndex(target, 2);
            target.Visibility = Visibility.Visible;
            // Clears any leftover animation so the view starts its fade from opacity 0, even if an
            // earlier fade was interrupted midway.
            target.BeginAnimation(OpacityProperty, null);
            target.Opacity = 0;

            // A fresh transform starts 18 units lower and animates up to 0 over 410 ms. This runs
            // slightly longer than the 330 ms fade, so the slide settles after the view is already
            // opaque.
            var translate = new TranslateTransform(0, 18);
            target.RenderTransform = translate;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(330))
            {
                EasingFunction = easing
            };

            // Once the fade finishes, the animation is removed and a plain local opacity of 1 is
            // left in place. The generation check stops a superseded transition from touching a
            // view that a newer call now controls.
            fadeIn.Completed += (sender, args) =>
            {
                if (generation != _smokeSectionTransitionGeneration)
                {
                    return;
                }

                target.BeginAnimation(OpacityProperty, null);
                target.Opacity = 1;
            };

            target.BeginAnimation(OpacityProperty, fadeIn);
            translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(410))
            {
                EasingFunction = easing
            });

            // Outgoing views fade over 175 ms, about half the fade-in time, so the old content
            // clears quickly.
            foreach (var view in sectionsToHide)
            {
                Panel.SetZIndex(view, 1);
                view.BeginAnimation(OpacityProperty, null);

                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(175))
                {
                    EasingFunction = easing
                };

                // Collapses the view only if no newer transition has started. Opacity is reset to
                // 1 so the view is fully opaque the next time it is shown without animation.
                fadeOut.Completed += (sender, args) =>
                {
                    if (generation != _smokeSectionTransitionGeneration || view == target)
                    {
                        return;
                    }

                    view.BeginAnimation(OpacityProperty, null);
                    view.Opacity = 1;
                    view.Visibility = Visibility.Collapsed;
                };

                view.BeginAnimation(OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// Reuses the image's existing BlurEffect, or creates one. When animation is on, the blur
        /// animates from its current radius, so an interrupted change continues smoothly instead of
        /// jumping.
        /// </summary>
        private void AnimateSmokeBackdrop(bool subdued)
        {
            if (SmokeBackdropImage == null)
            {
                return;
            }

            var blur = SmokeBackdropImage.Effect as BlurEffect;
            if (blur == null)
            {
                blur = new BlurEffect();
                SmokeBackdropImage.Effect = blur;
            }

            if (!SystemParameters.ClientAreaAnimation)
            {
                blur.BeginAnimation(BlurEffect.RadiusProperty, null);
                // With animation disabled, the radius is set directly: 6.5 when subdued, 0
                // otherwise.
                blur.Radius = subdued ? 6.5 : 0;
                return;
            }

            blur.BeginAnimation(BlurEffect.RadiusProperty, new DoubleAnimation(
                blur.Radius,
                subdued ? 6.5 : 0,
                TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

        /// <summary>
        /// Blurs the sidebar and the main surface behind the folder modal, using radius 10 when
        /// opening and 0 when closing. Null elements are skipped. Opening animates over 220 ms and
        /// closing over 170 ms.
        /// </summary>
        private void AnimateSmokeModalBlur(bool open)
        {
            var radius = open ? 10.0 : 0.0;

            foreach (var target in new FrameworkElement[] { SmokeSidebarContent, SmokeMainSurface }.Where(item => item != null))
            {
                var blur = target.Effect as BlurEffect;
                if (blur == null)
                {
                    blur = new BlurEffect();
                    target.Effect = blur;
                }

                // Any running radius animation is cleared before the direct assignment, so the
                // assigned value is not overridden.
                if (!SystemParameters.ClientAreaAnimation)
                {
                    blur.BeginAnimation(BlurEffect.RadiusProperty, null);
                    blur.Radius = radius;
                    continue;
                }

                blur.BeginAnimation(BlurEffect.RadiusProperty, new DoubleAnimation(
                    blur.Radius,
                    radius,
                    TimeSpan.FromMilliseconds(open ? 220 : 170))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
        }

        /// <summary>
        /// Opens the folder modal only when the game directory may be changed. The path fields are
        /// refreshed first so the modal shows current values.
        /// </summary>
        private void SmokeOpenFolderOverlay_Click(object sender, RoutedEventArgs e)
        {
            if (!CanChangeGameDirectory || SmokeFolderOverlay == null)
            {
                return;
            }

            RefreshPathFields();
            AnimateSmokeModalBlur(true);

            // The focused element is saved so it can be restored on close. Disabling the sidebar
            // and main surface keeps input from reaching controls behind the modal.
            _folderPreviousFocus = Keyboard.FocusedElement;
            SmokeSidebarContent.IsEnabled = false;
            SmokeMainSurface.IsEnabled = false;
            SmokeFolderOverlay.BeginAnimation(OpacityProperty, null);
            SmokeFolderOverlay.Visibility = Visibility.Visible;
            // Initial focus goes to the Cancel button, so pressing Enter or Space right after
            // opening dismisses the modal rather than starting a browse.
            SmokeFolderCancel.Focus();

            if (!SystemParameters.ClientAreaAnimation)
            {
                SmokeFolderOverlay.Opacity = 1;
                SmokeFolderScale.ScaleX = 1;
                SmokeFolderScale.ScaleY = 1;
                return;
            }

            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The modal starts transparent at 97% scale, then fades in over 220 ms and grows to
            // full size over 260 ms.
            SmokeFolderOverlay.Opacity = 0;
            SmokeFolderScale.ScaleX = 0.97;
            SmokeFolderScale.ScaleY = 0.97;
            SmokeFolderOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = easing
            });
            SmokeFolderScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = easing
            });
            SmokeFolderScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = easing
            });
        }

        private void SmokeCloseFolderOverlay_Click(object sender, RoutedEventArgs e)
        {
            HideSmokeFolderOverlay();
        }

        /// <summary>
        /// The modal is hidden before the system folder dialog opens, then the path fields are
        /// refreshed to show whatever folder was chosen.
        /// </summary>
        private void SmokeBrowseSystemFolder_Click(object sender, RoutedEventArgs e)
        {
            HideSmokeFolderOverlay();
            ChooseFolder();
            RefreshPathFields();
        }

        /// <summary>
        /// Undoes every step of the open handler. The visibility guard makes repeated calls
        /// harmless, so the background is never re-enabled or focus restored twice.
        /// </summary>
        private void HideSmokeFolderOverlay()
        {
            if (SmokeFolderOverlay == null || SmokeFolderOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            AnimateSmokeModalBlur(false);
            SmokeFolderOverlay.BeginAnimation(OpacityProperty, null);
            SmokeFolderOverlay.Opacity = 1;
            SmokeFolderOverlay.Visibility = Visibility.Collapsed;
            SmokeSidebarContent.IsEnabled = true;
            SmokeMainSurface.IsEnabled = true;
            if (_folderPreviousFocus != null)
            {
                Keyboard.Focus(_folderPreviousFocus);
            }
            _folderPreviousFocus = null;
            // Resuming update checks is queued at Background priority, so it runs after the
            // pending input and layout work from closing the modal.
            Dispatcher.BeginInvoke(new Action(ResumeClientUpdateChecks), DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows the settings section in both the older tab panels and the animated section view.
        /// It also marks the Settings tab button active and syncs the language radio buttons to the
        /// current language.
        /// </summary>
        private void ShowSettingsTab()
        {
            SmokeActiveSection = "settings";
            HomeContent.Visibility = Visibility.Collapsed;
            AuthContent.Visibility = Visibility.Collapsed;
            NewsContent.Visibility = Visibility.Collapsed;
            SettingsContent.Visibility = Visibility.Visible;
            AnimateSmokeSection("settings");
            HomeButton.Style = (Style)FindResource("TabButton");
            NewsButton.Style = (Style)FindResource("TabButton");
            SettingsButton.Style = (Style)FindResource("TabButtonActive");
            RadioRus.IsChecked = LangInfo.Lang == Languages.Rus;
            RadioEng.IsChecked = LangInfo.Lang == Languages.Eng;
            RadioThai.IsChecked = LangInfo.Lang == Languages.Thai;
            RefreshPathFields();
            // Focus is queued at Input priority instead of being set directly, so it is applied
            // after the current work finishes.
            Dispatcher.BeginInvoke(new Action(() => SmokeSettingsNav.Focus()), DispatcherPriority.Input);
        }

        private void BrowsePath_Click(object sender, RoutedEventArgs e)
        {
            ChooseFolder();
        }

        /// <summary>
        /// Persists the current settings and confirms with a localized message box.
        /// </summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.Save();
            ShowLauncherInfo(T("Настройки сохранены!", "Settings saved!", "บันทึกการตั้งค่าแล้ว"), T("Настройки", "Settings", "ตั้งค่า"));
        }

        /// <summary>
        /// Fills the home news cards with at most the first two non-null items. The third card is
        /// always cleared here.
        /// </summary>
        private void ApplyHomeNews(NewsFeed feed)
        {
            var newsItems = feed?.News?
                .Where(item => item != null)
                .Take(2)
                .ToList();

            // A null or empty feed shows a loading placeholder in the first card. LoadNewsAsync
            // also calls this with null at the start of each load.
            if (newsItems == null || newsItems.Count == 0)
            {
                SetHomeNewsRow(0, T("НОВОСТИ", "NEWS", "ข่าว"), T("Загрузка новостей...", "Loading news...", "กำลังโหลดข่าว..."), string.Empty, string.Empty);
                ClearHomeNewsRow(1);
                ClearHomeNewsRow(2);
                return;
            }

            SetHomeNewsRow(0, newsItems.Count > 0 ? newsItems[0] : null);
            SetHomeNewsRow(1, newsItems.Count > 1 ? newsItems[1] : null);
            SetHomeNewsRow(2, null);
        }

        private void ApplyHomeNewsError()
        {
            SetHomeNewsRow(
                0,
                T("НОВОСТИ", "NEWS", "ข่าว"),
                T("Новости временно недоступны", "News is temporarily unavailable", "ข่าวไม่พร้อมใช้งานชั่วคราว"),
                T("Попробуйте обновить ленту позже.", "Please try again later.", "โปรดลองอีกครั้งในภายหลัง"),
                string.Empty);
            ClearHomeNewsRow(1);
            ClearHomeNewsRow(2);
        }

        /// <summary>
        /// The tag falls back to the localized "news" label when it is blank, and is trimmed and
        /// uppercased. The date goes through FormatNewsDate before display.
        /// </summary>
        private void SetHomeNewsRow(int index, NewsItem item)
        {
            if (item == null)
            {
                ClearHomeNewsRow(index);
                return;
            }

            var tag = string.IsNullOrWhiteSpace(item.Tag) ? T("НОВОСТИ", "NEWS", "ข่าว") : item.Tag.Trim();
            SetHomeNewsRow(index, tag.ToUpperInvariant(), item.Title, item.Content, FormatNewsDate(item.Date), item.ImageUrl);
        }

        /// <summary>
        /// Index 0 and 1 select the first two cards, and any other index selects the third. Null
        /// strings are shown as empty text.
        /// </summary>
        private void SetHomeNewsRow(int index, string tag, string title, string content, string date, string imageUrl = null)
        {
            TextBlock tagTextBlock;
            TextBlock headlineTextBlock;
            TextBlock textTextBlock;
            TextBlock dateTextBlock;
            Button cardButton;
            ColumnDefinition imageColumn;
            Border imageBorder;
            Image image;
            StackPanel textPanel;

            switch (index)
            {
                case 0:
                    cardButton = HomeNewsCardUpdate;
                    tagTextBlock = HomeNewsTagUpdate;
                    headlineTextBlock = HomeNewsHeadlineUpdate;
                    textTextBlock = HomeNewsTextUpdate;
                    dateTextBlock = HomeNewsDateUpdate;
                    imageColumn = HomeNewsImageColumnUpdate;
                    imageBorder = HomeNewsImageBorderUpdate;
                    image = HomeNewsImageUpdate;
                    textPanel = HomeNewsTextPanelUpdate;
                    break;
                case 1:
                    cardButton = HomeNewsCardEvent;
                    tagTextBlock = HomeNewsTagEvent;
                    headlineTextBlock = HomeNewsHeadlineEvent;
                    textTextBlock = HomeNewsTextEvent;
                    dateTextBlock = HomeNewsDateEvent;
                    imageColumn = HomeNewsImageColumnEvent;
                    imageBorder = HomeNewsImageBorderEvent;
                    image = HomeNewsImageEvent;
                    textPanel = HomeNewsTextPanelEvent;
                    break;
                default:
                    cardButton = HomeNewsCardNotice;
                    tagTextBlock = HomeNewsTagNotice;
                    headlineTextBlock = HomeNewsHeadlineNotice;
                    textTextBlock = HomeNewsTextNotice;
                    dateTextBlock = HomeNewsDateNotice;
                    imageColumn = HomeNewsImageColumnNotice;
                    imageBorder = HomeNewsImageBorderNotice;
                    image = HomeNewsImageNotice;
                    textPanel = HomeNewsTextPanelNotice;
                    break;
            }

            tagTextBlock.Text = tag ?? string.Empty;
            headlineTextBlock.Text = title ?? string.Empty;
            textTextBlock.Text = content ?? string.Empty;
            dateTextBlock.Text = date ?? string.Empty;
            // A card is visible only if it has a title or content. Clearing a row with empty
            // strings therefore hides the whole card.
            var hasNewsContent = !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(content);
            cardButton.Visibility = hasNewsContent ? Visibility.Visible : Visibility.Collapsed;
            // The accessible name falls back to the tag only when the title is null. An empty but
            // non-null title gives an empty name.
            AutomationProperties.SetName(cardButton, hasNewsContent ? title ?? tag ?? string.Empty : string.Empty);
            ApplyHomeNewsImage(imageColumn, imageBorder, image, textPanel, imageUrl);
        }

        /// <summary>
        /// Loads the image into a 112-wide column when the URL resolves. Otherwise the image is
        /// cleared and the column width is set to 0, so the text takes the full card width.
        /// </summary>
        private void ApplyHomeNewsImage(ColumnDefinition imageColumn, Border imageBorder, Image image, StackPanel textPanel, string imageUrl)
        {
            Uri uri;
            if (TryCreateNewsImageUri(imageUrl, out uri))
            {
                image.Source = new BitmapImage(uri);
                imageColumn.Width = new GridLength(112);
                imageBorder.Visibility = Visibility.Visible;
                return;
            }

            image.Source = null;
            imageColumn.Width = new GridLength(0);
            imageBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resolves a news image URL. Absolute URLs are used as given. Relative ones are resolved
        /// against the directory of the news JSON URL, falling back to the update URL when no news
        /// URL is configured.
        /// </summary>
        private bool TryCreateNewsImageUri(string imageUrl, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return false;
            }

            var value = imageUrl.Trim();
            if (Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return true;
            }

            var newsJsonUrl = _updateConfig?.NewsJsonUrl;
            if (string.IsNullOrWhiteSpace(newsJsonUrl))
            {
                newsJsonUrl = _updateUrl;
            }

            if (string.IsNullOrWhiteSpace(newsJsonUrl))
            {
                return false;
            }

            // The base keeps everything up to and including the last slash. For example,
            // ".../feeds/news.json" becomes ".../feeds/", and a base with no slash at all gets a
            // trailing slash appended.
            var splitIndex = newsJsonUrl.LastIndexOf('/');
            var baseUri = newsJsonUrl.EndsWith("/", StringComparison.Ordinal)
                ? newsJsonUrl
                : splitIndex >= 0
                    ? newsJsonUrl.Substring(0, splitIndex + 1)
                    : newsJsonUrl + "/";

            Uri baseAbsoluteUri;
            // The leading slashes are trimmed, so "/img/a.png" and "img/a.png" both resolve under
            // the base directory, for example ".../feeds/img/a.png", rather than under the host
            // root.
            return Uri.TryCreate(baseUri, UriKind.Absolute, out baseAbsoluteUri)
                && Uri.TryCreate(baseAbsoluteUri, value.TrimStart('/'), out uri);
        }

        private void ClearHomeNewsRow(int index)
        {
            SetHomeNewsRow(index, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Blank input gives an empty string, and unparseable input is returned trimmed. Parsed
        /// dates are shown as day and month, as in the trace below.
        /// </summary>
        private string FormatNewsDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            DateTime parsed;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                return value.Trim();
            }

            // Month abbreviations are indexed by Month - 1. For example, day 5 of month 3 gives "5
            // " followed by the third abbreviation in Russian or Thai.
            var rusMonths = new[] { "ЯНВ", "ФЕВ", "МАР", "АПР", "МАЯ", "ИЮН", "ИЮЛ", "АВГ", "СЕН", "ОКТ", "НОЯ", "ДЕК" };
            var thaiMonths = new[] { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };
            if (LangInfo.Lang == Languages.Rus)
            {
                return $"{parsed.Day} {rusMonths[parsed.Month - 1]}";
            }

            if (LangInfo.Lang == Languages.Thai)
            {
                return $"{parsed.Day} {thaiMonths[parsed.Month - 1]}";
            }

            // In English the format is the invariant "MMM dd", uppercased, so day 5 of month 3
            // gives "MAR 05" with a zero-padded day.
            return parsed.ToString("MMM dd", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        /// <summary>
        /// Starts a background news download and returns immediately. It skips the download when
        /// news is already loaded for the same language, unless forceReload is set.
        /// </summary>
        private void LoadNewsAsync(bool forceReload = false)
        {
            var lang = NewsLangCode;

            if (!forceReload && _isNewsLoaded && _newsLoadedLang == lang)
            {
                return;
            }

            // Each call takes a new generation number. A response whose generation no longer
            // matches belongs to an older request, so it is dropped without touching any UI.
            var generation = Interlocked.Increment(ref _newsLoadGeneration);
            _isNewsLoading = true;
            _isNewsLoaded = false;
            // The home cards switch to the loading placeholder while the news list shows its
            // loading panel.
            ApplyHomeNews(null);
            NewsLoadingPanel.Visibility = Visibility.Visible;
            NewsErrorText.Visibility = Visibility.Collapsed;
            NewsScrollViewer.Visibility = Visibility.Collapsed;

            var baseUrl = _updateUrl;
            var newsJsonUrl = _updateConfig?.NewsJsonUrl;
            // The URL values are copied into locals before the worker starts. The continuation
            // runs on the synchronization context captured here, so this method must be called
            // from the UI thread.
            Task.Run(() => DownloadUtils.GetNewsFeed(baseUrl, newsJsonUrl, lang))
            .ContinueWith(task =>
            {
                if (generation != _newsLoadGeneration)
                {
                    return;
                }

                _isNewsLoading = false;
                NewsLoadingPanel.Visibility = Visibility.Collapsed;

                // A faulted or canceled download is treated the same as an empty feed.
                var feed = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
                if (feed != null && feed.News != null && feed.News.Count > 0)
                {
                    // A feed only counts as loaded when it has at least one item. Storing the
                    // language lets the next call with the same language skip the download.
                    _cachedNewsFeed = feed;
                    _isNewsLoaded = true;
                    _newsLoadedLang = lang;
                    ApplyHomeNews(_cachedNewsFeed);
                    // Each image URL is rewritten to an absolute URI, or to null if it cannot be
                    // resolved, before the items are bound to the news list.
                    foreach (var item in _cachedNewsFeed.News)
                    {
                        Uri uri;
                        item.ImageUrl = TryCreateNewsImageUri(item.ImageUrl, out uri) ? uri.AbsoluteUri : null;
                    }
                    NewsItemsControl.ItemsSource = _cachedNewsFeed.News;
                    NewsScrollViewer.Visibility = Visibility.Visible;
                }
                else
                {
                    // An empty or failed result shows the error message in both the home cards and
                    // the news panel.
                    ApplyHomeNewsError();
                    NewsErrorText.Visibility = Visibility.Visible;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ServerRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadServerStatusAsync();
        }

        /// <summary>
        /// Fetches server status in the background. Calls made while a fetch is still running, or
        /// after close is requested, are ignored. The refresh button is disabled and shows an
        /// ellipsis until the fetch finishes.
        /// </summary>
        private void LoadServerStatusAsync()
        {
            if (_closeRequested || _isServerStatusLoading)
            {
                return;
            }

            _isServerStatusLoading = true;
            if (ServerRefreshButton != null)
            {
                ServerRefreshButton.IsEnabled = false;
            }
            if (ServerRefreshText != null)
            {
                ServerRefreshText.Text = "…";
            }

            var baseUrl = _updateUrl;
            var statusJsonUrl = _updateConfig?.ServerStatusJsonUrl;
            Task.Run(() => DownloadUtils.GetServerStatus(baseUrl, statusJsonUrl))
            .ContinueWith(task =>
            {
                // The loading flag is cleared before the close check, so it is reset even when the
                // window is closing.
                _isServerStatusLoading = false;
                if (_closeRequested)
                {
                    return;
                }

                if (ServerRefreshButton != null)
                {
                    ServerRefreshButton.IsEnabled = true;
                }

                ServerStatusFeed feed = null;
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    feed = task.Result;
                }

                // Only a feed with at least one server replaces the cache. A failed or empty fetch
                // keeps the last good data, and the button text and tooltip switch to their retry
                // form.
                var hasFreshData = feed != null && feed.Servers != null && feed.Servers.Count > 0;
                if (hasFreshData)
                {
                    _cachedServerStatus = feed;
                }

                if (ServerRefreshText != null)
                {
                    ServerRefreshText.Text = hasFreshData
                        ? T("ОБНОВИТЬ", "REFRESH", "รีเฟรช")
                        : T("ПОВТОРИТЬ", "RETRY", "ลองใหม่");
                }
                if (ServerRefreshButton != null)
                {
                    ServerRefreshButton.ToolTip = hasFreshData
                        ? T("Обновить статус серверов", "Refresh server status", "รีเฟรชสถานะเซิร์ฟเวอร์")
                        : T("Не удалось обновить статус. Показаны последние данные.", "Status refresh failed. Showing the last known data.", "รีเฟรชสถานะไม่สำเร็จ กำลังแสดงข้อมูลล่าสุด");
                }

                // The cached feed is applied even after a failure. If nothing was ever cached,
                // this passes null and ApplyServerStatus shows the offline placeholder.
                ApplyServerStatus(_cachedServerStatus);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static bool IsLauncherServer(ServerStatusItem server)
        {
            // The launcher server is matched by code "AS" or name "Symeria", trimmed and
            // case-insensitive.
            return server != null
                && (string.Equals(server.Code?.Trim(), LauncherServerStatusCode, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(server.Name?.Trim(), LauncherServerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shows only the launcher's own server, in the first status row, and clears the other two
        /// rows.
        /// </summary>
        private void ApplyServerStatus(ServerStatusFeed feed)
        {
            var visibleServers = feed?.Servers?
                .Where(s => s != null)
                .ToList();

            if (visibleServers == null)
            {
                visibleServers = new List<ServerStatusItem>();
            }

            var symeriaServer = visibleServers.FirstOrDefault(IsLauncherServer);
            // When the launcher server is missing, an offline entry with 0 of 10000 players is
            // shown instead. The feed is then set to null so the row is also marked stale.
            if (symeriaServer == null)
            {
                symeriaServer = new ServerStatusItem
                {
                    Code = LauncherServerStatusCode,
                    Name = LauncherServerName,
                    Online = 0,
                    Max = 10000,
                    Status = "offline"
                };
                feed = null;
            }

            var isStale = IsServerStatusStale(feed);
            SetServerRow(0, symeriaServer, isStale);
            SetServerRow(1, null, false);
            SetServerRow(2, null, false);
        }

        /// <summary>
        /// Status counts as stale when the feed or its timestamp is missing or unparseable, or when
        /// its age is outside the allowed range.
        /// </summary>
        private bool IsServerStatusStale(ServerStatusFeed feed)
        {
            if (feed == null || string.IsNullOrWhiteSpace(feed.UpdatedAt))
            {
                return true;
            }

            DateTime updatedAt;
            // Timestamps without an offset are read as UTC and the result is kept in UTC, so the
            // age is computed without local-time shifts.
            if (!DateTime.TryParse(feed.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out updatedAt))
            {
                return true;
            }

            var age = DateTime.UtcNow - updatedAt.ToUniversalTime();
            // Besides old data, a timestamp more than five minutes in the future is also stale.
            // For example, a timestamp 10 minutes ahead gives an age of -10 minutes, which is
            // below the -5 minute limit.
            return age > ServerStatusStaleAfter || age < TimeSpan.FromMinutes(-5);
        }
    }
}
