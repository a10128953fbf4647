/*
 * Runs the launcher's update, file check and game launch, and keeps the window's localized text
 * and input handling in step with them. A command starts a background task that runs UpdateStart.
 * UpdateStart stops if the game client is running and shows maintenance if it is active; otherwise
 * it holds the handle from LocalPatchState.AcquireOperation around Update, and a continuation on
 * the UI thread (UpdateEnd) resets busy, pause and cancellation state. Update loads the manifest,
 * trying the preferred URL and then a default one. It then either hands off to the incremental
 * path or checks files, downloads those that fail, and on a full run removes extra files and
 * records the patch state. Worker code changes bound properties only through Dispatcher.Invoke,
 * and downloaded byte counts are shared with a one-second UI timer through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using Updater.Annotations;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.Properties;
using Updater.UtilsClasses;
using Drawing = System.Drawing;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using FileStream = System.IO.FileStream;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MemoryStream = System.IO.MemoryStream;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Updater
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Reapplies each visible string by passing Russian, English and Thai variants to T; call
		/// it after the language changes. The tooltips must be assigned before the
		/// SetAccessibleName calls at the end, which copy them into automation names.
		/// </summary>
		private void UpdateUITexts()
		{
			NewsButton.Content = T("Новости", "News", "ข่าวสาร");
			SettingsButton.Content = T("Настройки", "Settings", "ตั้งค่า");
			// While _isSpecialGlobalSelected is set, the start button shows the coming-soon
			// caption instead of the start caption; only the caption changes here, not whether the
			// command can run.
			StartButtonText.Text = _isSpecialGlobalSelected
				? T("СКОРО", "COMING SOON", "เร็ว ๆ นี้")
				: T("ЗАПУСТИТЬ", "START GAME", "เริ่มเกม");
			StartButton.ToolTip = T("Запуск игры", "Start game", "เริ่มเกม");
			SettingsActionButton.ToolTip = T("Настройки", "Settings", "ตั้งค่า");
			FullCheck.ToolTip = T("Полная проверка", "Full check", "ตรวจสอบทั้งหมด");
			FullCheckText.Text = T("ПРОВЕРИТЬ", "CHECK FILES", "ตรวจสอบไฟล์");
			UpdatePauseButtonText();
			HomeNewsTitle.Text = T("НОВОСТИ", "LATEST NEWS", "ข่าวล่าสุด");
			NewsViewAllButton.Content = T("ВСЕ", "VIEW ALL", "ทั้งหมด");
			HomeNewsTagUpdate.Text = T("ОБНОВЛЕНИЕ", "UPDATE", "อัปเดต");
			// This headline and the news dialog subtitle are fixed strings that stay the same in
			// every language.
			HomeNewsHeadlineUpdate.Text = "Symeria";
			HomeNewsTextUpdate.Text = T("High Five x100, клиент Salvation.", "High Five x100, Salvation client.", "High Five x100, Salvation client.");
			HomeNewsTagEvent.Text = T("СОБЫТИЕ", "EVENT", "กิจกรรม");
			HomeNewsHeadlineEvent.Text = T("ПОДГОТОВКА СЕРВЕРА", "SERVER PREPARATION", "เตรียมเซิร์ฟเวอร์");
			HomeNewsTextEvent.Text = T("Интерфейс готов к финальным материалам и живым новостям.", "The interface is ready for final artwork and live news.", "อินเทอร์เฟซพร้อมสำหรับภาพสุดท้ายและข่าวสด");
			HomeNewsTagNotice.Text = T("ВАЖНО", "NOTICE", "ประกาศ");
			HomeNewsHeadlineNotice.Text = T("ПАТЧНОУТЫ", "PATCH NOTES", "บันทึกแพตช์");
			HomeNewsTextNotice.Text = T("Панель патчноутов подключена к новостям лаунчера.", "Patch notes panel is wired to the launcher news view.", "แผงบันทึกแพตช์เชื่อมกับหน้าข่าวของลอนเชอร์แล้ว");
			HomeNewsDateUpdate.Text = T("26 МАЯ", "MAY 26", "26 พ.ค.");
			HomeNewsDateEvent.Text = T("26 МАЯ", "MAY 26", "26 พ.ค.");
			HomeNewsDateNotice.Text = T("26 МАЯ", "MAY 26", "26 พ.ค.");
			ServerStatusTitle.Text = T("СЕРВЕРЫ", "SERVERS", "เซิร์ฟเวอร์");
			ServerRefreshText.Text = T("ОБНОВИТЬ", "REFRESH", "รีเฟรช");
			ServerStatusTalking.Text = T("ОНЛАЙН", "ONLINE", "ออนไลน์");
			ServerStatusAden.Text = T("ЗАНЯТ", "BUSY", "หนาแน่น");
			ServerStatusGiran.Text = T("ОНЛАЙН", "ONLINE", "ออนไลน์");
			UpdatePanelTitle.Text = T("ОБНОВЛЕНИЕ ФАЙЛОВ ИГРЫ", "UPDATING GAME FILES", "กำลังอัปเดตไฟล์เกม");
			SiteButton.ToolTip = T("Сайт", "Website", "เว็บไซต์");
			RegistrationButton.ToolTip = T("Регистрация", "Register", "สมัครสมาชิก");
			ForumButton.ToolTip = T("Патчноуты", "Patch notes", "บันทึกแพตช์");
			SupportActionButton.ToolTip = T("Поддержка", "Support", "ซัพพอร์ต");
			DiscordButton.ToolTip = T("Discord", "Discord", "Discord");
			NewsDialogTitle.Text = T("УВЕДОМЛЕНИЯ", "NOTIFICATIONS", "การแจ้งเตือน");
			NewsDialogSubtitle.Text = "SYMERIA";
			NewsBackButton.ToolTip = T("Назад", "Back", "กลับ");
			NewsLoadingText.Text = T("Загрузка новостей...", "Loading news...", "กำลังโหลดข่าว...");
			NewsErrorText.Text = T("Не удалось загрузить новости", "Failed to load news", "ไม่สามารถโหลดข่าวได้");
			SettingsDialogTitle.Text = T("НАСТРОЙКИ", "SETTINGS", "ตั้งค่า");
			SettingsBackButton.ToolTip = T("Назад", "Back", "กลับ");
			SettingsLauncherPathLabel.Text = T("Путь лаунчера", "Launcher Path", "พาธลอนเชอร์");
			SettingsPathLabel.Text = T("Папка клиента игры", "Game Client Folder", "โฟลเดอร์ไคลเอนต์เกม");
			SettingsLangLabel.Text = T("Язык", "Language", "ภาษา");
			BrowseButton.Content = T("Обзор...", "Browse...", "เลือก...");
			SaveSettingsButton.Content = T("Сохранить", "Save Settings", "บันทึก");
			RadioRus.Content = "Русский";
			RadioEng.Content = "English";
			RadioThai.Content = "ไทย";
			MinimizeButton.ToolTip = T("Свернуть", "Minimize", "ย่อหน้าต่าง");
			CloseButton.ToolTip = T("Закрыть", "Close", "ปิด");
			ServerRefreshButton.ToolTip = T("Обновить статус серверов", "Refresh server status", "รีเฟรชสถานะเซิร์ฟเวอร์");
			// Icon-only buttons get their automation name from the tooltip just set, so screen
			// readers read the localized label.
			SetAccessibleName(SettingsActionButton, SettingsActionButton.ToolTip);
			SetAccessibleName(MinimizeButton, MinimizeButton.ToolTip);
			SetAccessibleName(CloseButton, CloseButton.ToolTip);
			SetAccessibleName(AuthBackButton, AuthBackButton.ToolTip);
			SetAccessibleName(NewsBackButton, NewsBackButton.ToolTip);
			SetAccessibleName(SettingsBackButton, SettingsBackButton.ToolTip);
			SetAccessibleName(ServerRefreshButton, ServerRefreshButton.ToolTip);
			// Raises a change for VersionText so its binding reads it again under the new
			// language.
			OnPropertyChanged(nameof(VersionText));
			UpdateTrayMenu();
		}

		/// <summary>
		/// Does nothing when either the element or the value is null, so a missing tooltip leaves
		/// any earlier automation name in place.
		/// </summary>
		private static void SetAccessibleName(DependencyObject element, object value)
		{
			if (element != null && value != null)
			{
				AutomationProperties.SetName(element, value.ToString());
			}
		}

		private void SetLanguage()
		{
			// The state file sits in the parent folder of the persisted game directory path; for a
			// persisted path C:\Games\Client it is written in C:\Games.
			LanguagePreferences.StatePath = Path.Combine(Path.GetDirectoryName(GetPersistedGameDirectoryPath()), LanguageStateFileName);
			// Load returns the language and sets _hasConfirmedLanguage through its out parameter.
			LangInfo.Lang = LanguagePreferences.Load(out _hasConfirmedLanguage);
		}

		/// <summary>
		/// Runs on a worker thread; each catch clause turns its failure into UI state through the
		/// dispatcher instead of letting it fault the task that UpdateEnd continues from.
		/// </summary>
		private void UpdateStart(UpdateTypes type, string updateUrl, CancellationToken token, bool useHashCache)
		{
			try
			{
				// Checked before the maintenance test, so a running client is reported even while
				// the server is under maintenance.
				RequireGameClientClosed(SavePath);
				if (_updateConfig.IsUnderMaintenance)
				{
					Dispatcher.Invoke(delegate
					{
						ShowLauncherInfo(_maintenanceStr.GetLocStr, T("Обслуживание", "Maintenance", "บำรุงรักษา"));
						Info = _maintenanceStr;
						IsUpdateCompleted = false;
					});
				}
				else
				{
					// The operation handle is disposed when Update returns or throws, including on
					// cancellation.
					using (LocalPatchState.AcquireOperation(SavePath))
						Update(type, updateUrl, token, useHashCache);
				}
			}
			catch (PatchBaselineUnavailableException)
			{
				// No saved baseline: the user is asked to run one full file check; _hasError is
				// left unset so this is not shown as an update failure.
				Dispatcher.Invoke(delegate
				{
					Info = Loc("Нужна однократная проверка файлов", "One-time file verification needed", null);
					ShowLauncherInfo(T(
						"Для этой папки нет сохранённой истории обновлений. Один раз нажмите «Проверить файлы». После этого обновления будут загружать только новые и изменённые файлы.",
						"This folder has no saved update history. Select Verify files once. Future updates will download only new and changed files.",
						null), T("История обновлений", "Update history", null));
					IsUpdateCompleted = false;
				});
			}
			catch (OperationCanceledException)
			{
				Dispatcher.Invoke(delegate
				{
					Info = _cancelText;
					IsUpdateCompleted = false;
				});
			}
			catch (Exception ex) when (ex is GameClientRunningException || GameClientActivity.IsSharingViolation(ex))
			{
				// A running client and a sharing violation both mean the game holds the files;
				// this method dispatches by itself, so it is called straight from the worker
				// thread.
				ShowCloseGameClientMessage();
				return;
			}
			catch (Exception ex)
			{
				Dispatcher.Invoke(delegate
				{
					// The message names the URL passed in, which can differ from the fallback URL
					// Update actually used.
					string message = T(
						"Ошибка обновления: " + updateUrl + "\n" + ex.Message,
						"Update error: " + updateUrl + "\n" + ex.Message,
						"เกิดข้อผิดพลาดในการอัปเดต: " + updateUrl + "\n" + ex.Message);
					ShowLauncherError(message, T("Ошибка обновления", "Update Error", "ข้อผิดพลาดในการอัปเดต"));
					Info = _updateError;
					_hasError = true;
					IsUpdateCompleted = false;
				});
			}
		}

		/// <summary>
		/// Runs on the UI thread through the ContinueWith scheduler; the task argument is not read.
		/// Turning off pause support makes CancelCommand's CanExecute false, and
		/// InvalidateRequerySuggested makes every command re-evaluate.
		/// </summary>
		private void UpdateEnd([NotNull] Task task)
		{
			_isPauseSupported = false;
			IsPaused = false;
			IsBusy = false;
			DownloadInfo = null;
			// Each operation creates its own token source, so the finished one is disposed and
			// cleared here.
			_cts?.Dispose();
			_cts = null;
			RefreshClientState();
			CommandManager.InvalidateRequerySuggested();
			ResumeClientUpdateChecks();
		}

		/// <summary>
		/// Throws rather than returning a flag, so any step can stop the run; UpdateStart's
		/// exception filter catches it.
		/// </summary>
		private static void RequireGameClientClosed(string root)
		{
			if (GameClientActivity.IsRunning(root))
				throw new GameClientRunningException();
		}

		/// <summary>
		/// Setting _hasError and clearing IsUpdateCompleted keeps the start button from launching a
		/// client that was not fully updated.
		/// </summary>
		private void ShowCloseGameClientMessage()
		{
			Dispatcher.Invoke(delegate
			{
				LocString message = Loc(
					"Закройте игровой клиент и повторите обновление",
					"Close the game client and retry the update",
					null);
				ShowLauncherInfo(message.GetLocStr, T("Обновление клиента", "Client update", null));
				Info = message;
				_hasError = true;
				IsUpdateCompleted = false;
			});
		}

		private void CleanupClientFiles(
			FolderModel folder,
			string root,
			List<FileModel> files,
			CancellationToken token)
		{
			RequireGameClientClosed(root);
			Dispatcher.Invoke(() => Info = _cleanExtraFiles);
			// Passes the full remote file list, not only the checked subset, and gets back the
			// deleted paths.
			List<string> deleted = UpdateUtils.CleanExtraFiles(folder, root, files, UpdateTypes.Full, token);
			if (deleted.Count > 0)
				Dispatcher.Invoke(() => DownloadInfo = Loc($"Удалено файлов: {deleted.Count}", $"Deleted files: {deleted.Count}", null));
			// Checked after cleanup, so a cancel during cleanup ends the run as cancelled instead
			// of reaching the success step.
			token.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Progress steps of 2, 5 and 3 fill the bar only until CheckFiles resets the maximum to
		/// the file count; with 400 files the bar becomes 0 of 400, then 0 of the failed count
		/// while downloading, and finally 100 of 100.
		/// </summary>
		private void Update(UpdateTypes type, string updateUrl, CancellationToken token, bool useHashCache)
		{
			_updateUrl = updateUrl;
			_hasError = false;
			Dispatcher.Invoke(delegate
			{
				ProgressFull = 0;
				Info = _initText;
				IsUpdateCompleted = false;
			});
			// SavePath is read once so a settings change during the run cannot move the target
			// folder.
			string selectedRoot = SavePath;
			Dispatcher.Invoke(delegate
			{
				ProgressFull += 2;
				Info = _getUpdateInfo;
			});
			// A foreground run passes 30000 and 3 to the manifest download, against 10000 and 0
			// for a background check; activePatchUrl is whichever candidate succeeded.
			PatchManifestSnapshot snapshot = GetUpdateInfoSnapshotWithFallback(updateUrl, token, out string activePatchUrl, false);
			UpdateInfoModel updateInfo = snapshot.Model;
			_updateUrl = activePatchUrl;
			// Files come from the manifest's PatchBaseUrl when it has one, else from the
			// manifest's own URL.
			_patchDownloadUrl = ResolvePatchDownloadUrl(activePatchUrl, updateInfo);
			_rootFolderName = updateInfo.Folder.Name;
			List<FileModel> remoteFiles = UpdateUtils.GetAllFileInfos(updateInfo.Folder, UpdateTypes.Full, updateInfo.Folder.Name);
			// The incremental path returns here, so target validation, checking, cleanup and the
			// success step below do not run for it in this method.
			if (type == UpdateTypes.Incremental)
			{
				UpdateIncrementally(snapshot, remoteFiles.ToArray(), selectedRoot, token);
				return;
			}
			// Targets are validated before any folder is created under the root.
			UpdateUtils.ValidateTargets(selectedRoot, remoteFiles);
			// A full run checks every remote file; any other non-incremental type checks only
			// files flagged QuickUpdate.
			List<FileModel> filesToVerify = type == UpdateTypes.Full
				? remoteFiles
				: remoteFiles.Where(f => f.QuickUpdate).ToList();
			token.ThrowIfCancellationRequested();
			Dispatcher.Invoke(() => ProgressFull += 5);
			Dispatcher.Invoke(() => Info = _createFolders);
			RequireGameClientClosed(selectedRoot);
			FolderUtils.CheckOrCreateFolders(updateInfo.Folder, selectedRoot);
			token.ThrowIfCancellationRequested();
			Dispatcher.Invoke(() => ProgressFull += 3);
			Dispatcher.Invoke(() => Info = _checkFiles);
			FileModel[] filesForUpdate = CheckFiles(filesToVerify, selectedRoot, type, token, useHashCache);
			token.ThrowIfCancellationRequested();
			if (filesForUpdate.Any())
			{
				DownloadAndUnpacking(filesForUpdate, token, selectedRoot);
				token.ThrowIfCancellationRequested();
			}
			// Cleanup runs only on full runs with no error, so files are never deleted after a
			// failed download.
			if (type == UpdateTypes.Full && !_hasError)
			{
				CleanupClientFiles(updateInfo.Folder, selectedRoot, remoteFiles, token);
				Dispatcher.Invoke(() => ProgressFull += 2);
			}
			Dispatcher.Invoke(() => DownloadInfo = null);
			bool updateSuccessful = !_hasError;
			Dispatcher.Invoke(delegate
			{
				Info = updateSuccessful ? _updateSuccess : _updateError;
				MaxProgressFull = 100;
				ProgressFull = 100;
			});
			if (updateSuccessful)
			{
				// Only a full run marks the folder current, since a quick run checked just a
				// subset of files.
				if (type == UpdateTypes.Full)
				{
					LocalPatchState.MarkCurrent(selectedRoot, _patchDownloadUrl, snapshot);
				}
				Dispatcher.Invoke(delegate
				{
					_verifiedThisSession = type == UpdateTypes.Full;
					IsUpdateCompleted = true;
				});
			}
		}

		/// <summary>
		/// Returns the files that fail verification. With useHashCache, a file the cache accepts
		/// skips the real check, a passing file is recorded and a failing one is dropped from the
		/// cache.
		/// </summary>
		public FileModel[] CheckFiles(IEnumerable<FileModel> files, string rootPath, UpdateTypes type, CancellationToken token, bool useHashCache = false)
		{
			// Materialized once so the length used for progress and the loop see the same items.
			FileModel[] filesArray = files as FileModel[] ?? files.ToArray();
			Dispatcher.Invoke(delegate
			{
				MaxProgressFull = filesArray.Length;
				_filesTotal = filesArray.Length;
				_filesDone = 0;
				ProgressFull = 0.0;
			});
			List<FileModel> filesForUpdate = new List<FileModel>();
			FileVerificationCache hashCache = useHashCache ? FileVerificationCache.Load(rootPath) : null;
			int checkedCount = 0;
			int lastReported = 0;
			try
			{
				foreach (FileModel model in filesArray)
				{
					// Pausing is honoured between files, and the cancel check right after it stops
					// a run cancelled during a pause.
					WaitIfPaused(token);
					token.ThrowIfCancellationRequested();
					bool isValid = hashCache != null && hashCache.TryAccept(rootPath, model);
					if (!isValid)
					{
						// Called with propagateExceptions false, so only the returned result
						// decides whether the file is queued.
						isValid = UpdateUtils.CheckFile(rootPath, model, type, propagateExceptions: false, token);
						if (isValid)
						{
							hashCache?.MarkValid(rootPath, model);
						}
						else
						{
							hashCache?.Remove(model);
						}
					}
					if (!isValid)
					{
						filesForUpdate.Add(model);
					}
					checkedCount++;
					// Progress is pushed every 25 files and at the last one; for 60 files the UI
					// updates at 25, 50 and 60.
					if (checkedCount == filesArray.Length || checkedCount - lastReported >= 25)
					{
						int progress = checkedCount;
						Dispatcher.Invoke(delegate
						{
							ProgressFull = progress;
							_filesDone = progress;
							OnPropertyChanged(nameof(SmokeFileProgressText));
						});
						lastReported = checkedCount;
					}
				}
			}
			finally
			{
				// Saved in finally so entries recorded before a cancel or error are kept for the
				// next run.
				hashCache?.Save();
			}
			return filesForUpdate.ToArray();
		}

		/// <summary>
		/// With no installed callback, a PartialPatchProgress for the root and its baseline
		/// revision records each installed file and is saved in finally, so a cancelled run keeps
		/// what it finished; callers passing their own callback keep their own record.
		/// </summary>
		private void DownloadAndUnpacking(FileModel[] filesForUpdate, CancellationToken token, string operationRoot, Action<FileModel> installed = null)
		{
			RequireGameClientClosed(operationRoot);
			PartialPatchProgress progress = null;
			if (installed == null)
			{
				progress = new PartialPatchProgress(operationRoot, LocalPatchState.BaselineRevision(operationRoot, null));
				progress.PrepareDownloads(filesForUpdate);
				installed = progress.MarkInstalled;
			}
			// Counters are reset before the timer starts so the first tick measures only this run.
			Interlocked.Exchange(ref _allBytes, 0L);
			Interlocked.Exchange(ref _bytesReceivedAtLastTick, 0L);
			Dispatcher.Invoke(delegate
			{
				_filesDone = 0;
				_filesTotal = filesForUpdate.Length;
				MaxProgressFull = filesForUpdate.Length;
				ProgressFull = 0;
				Info = Loc("Загрузка и установка обновления", "Downloading and installing update", null);
				RefreshClientState();
			});
			// Each tick swaps the total into the last-tick counter and shows the difference: a
			// total of 3145728 bytes after 1048576 at the last tick shows 2.00 MiB/s and 3.0 MiB.
			DispatcherTimer timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0), DispatcherPriority.Background, delegate
			{
				long allBytes = Interlocked.Read(ref _allBytes);
				long bytesSinceLastTick = allBytes - Interlocked.Exchange(ref _bytesReceivedAtLastTick, allBytes);
				DownloadSpeed = string.Format(CultureInfo.CurrentCulture, "{0:0.00} MiB/s · {1:0.0} MiB", bytesSinceLastTick / 1048576.0, allBytes / 1048576.0);
			}, Dispatcher);
			try
			{
				PatchUpdateRunner.Run(
					filesForUpdate,
					operationRoot,
					string.IsNullOrWhiteSpace(_patchDownloadUrl) ? _updateUrl : _patchDownloadUrl,
					Settings.Default.DownloadThreadCount,
					token,
					WaitIfPaused,
					(done, total) => Dispatcher.Invoke(delegate
					{
						// Math.Max keeps a smaller reported count from moving the bar backwards.
						_filesDone = Math.Max(_filesDone, done);
						_filesTotal = total;
						ProgressFull = _filesDone;
						OnPropertyChanged(nameof(SmokeFileProgressText));
					}),
					count => Interlocked.Add(ref _allBytes, count),
					name => Dispatcher.Invoke(() => DownloadInfo = Loc("Загрузка: " + name, "Downloading: " + name, null)),
					installed);
			}
			finally
			{
				// The timer belongs to the UI dispatcher, so it is stopped there, and the speed
				// text is cleared even when the run fails.
				Dispatcher.Invoke(delegate
				{
					timer.Stop();
					DownloadSpeed = "";
				});
				progress?.Save();
			}
		}

		/// <summary>
		/// Joins link and name with Path.Combine and writes to fileName relative to the current
		/// directory; returns true only if the file exists afterwards, and any exception gives
		/// false.
		/// </summary>
		private bool DownloadFile(string link, string fileName)
		{
			try
			{
				using (WebClient webClient = new WebClient())
				{
					webClient.DownloadFile(Path.Combine(link, fileName), fileName);
					if (File.Exists(fileName))
					{
						return true;
					}
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// An assembly loaded from bytes is in no load context, so the event is raised again for
		/// every assembly that asks for its name; a second copy would not share its types.
		/// </summary>
		private static readonly Dictionary<string, Assembly> _embeddedAssemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The event can be raised on several threads, so lookups and inserts into the cache happen
		/// under its lock. A request for "Foo, Version=..." looks for the resource "Foo.dll".
		/// </summary>
		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			// The tray icon library is loaded from an embedded resource. Other libraries are
			// embedded under their file name, because the launcher copies only its exe into the
			// game folder; a name with no such resource returns null so normal resolution proceeds.
			if (args.Name.Contains("Hardcodet"))
			{
				// Matched by substring on the full requested name; this branch loads from the
				// resource each time and does not use the cache.
				return Assembly.Load(Properties.Resources.Hardcodet_Wpf_TaskbarNotification);
			}
			string name = new AssemblyName(args.Name).Name;
			lock (_embeddedAssemblies)
			{
				Assembly loaded;
				if (_embeddedAssemblies.TryGetValue(name, out loaded))
				{
					return loaded;
				}
				using (Stream stream = typeof(MainWindow).Assembly.GetManifestResourceStream(name + ".dll"))
				{
					if (stream == null)
					{
						return null;
					}
					MemoryStream buffer = new MemoryStream();
					stream.CopyTo(buffer);
					return _embeddedAssemblies[name] = Assembly.Load(buffer.ToArray());
				}
			}
		}

		/// <summary>
		/// Dragging starts only on a left press outside interactive controls, so buttons, text
		/// boxes and scroll bars keep their own mouse handling.
		/// </summary>
		private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton != MouseButtonState.Pressed || IsInsideInteractive(e.OriginalSource as DependencyObject))
			{
				return;
			}
			DragMove();
		}

		private static bool IsInsideInteractive(DependencyObject element)
		{
			while (element != null)
			{
				if (element is ButtonBase || element is TextBox || element is ScrollBar || element is ToggleButton)
				{
					return true;
				}
				// Visual elements are walked through the visual tree and others, such as text
				// content elements, through the logical tree, since those have no visual parent.
				element = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
			}
			return false;
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Escape)
			{
				return;
			}
			// Escape closes the folder overlay first; only when it is not visible does an open
			// panel return to the home tab. Otherwise the key is left unhandled.
			if (SmokeFolderOverlay != null && SmokeFolderOverlay.Visibility == Visibility.Visible)
			{
				HideSmokeFolderOverlay();
				e.Handled = true;
			}
			else if (AuthContent.Visibility == Visibility.Visible
				|| NewsContent.Visibility == Visibility.Visible
				|| SettingsContent.Visibility == Visibility.Visible
				|| (SmokeNotificationsContent != null && SmokeNotificationsContent.Visibility == Visibility.Visible))
			{
				ShowHomeTab();
				e.Handled = true;
			}
		}

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Every update command is disabled while busy, initializing or closing. CancelCommand
		/// toggles pause and is enabled only while the running operation supports pausing.
		/// </summary>
		private void CreateCommands()
		{
			ExitCommand = new RelayCommand(delegate { ShutdownLauncher(); });
			TrayCommand = new RelayCommand(delegate { MinimizeToTray(); });
			OpenFromTrayCommand = new RelayCommand(delegate { WindowState = WindowState.Normal; });
			CancelCommand = new RelayCommand(delegate { TogglePause(); }, delegate { return IsBusy && _isPauseSupported; });
			QuickCommand = new RelayCommand(delegate { StartUpdateTask(UpdateTypes.Incremental, useHashCache: true); }, delegate { return !IsBusy && !_isInitializing && !_closeRequested; });
			FullCommand = new RelayCommand(delegate { StartUpdateTask(UpdateTypes.Full); }, delegate { return !IsBusy && !_isInitializing && !_closeRequested; });
			StartCommand = new RelayCommand(delegate
			{
				// Start launches the game only after a completed update with the executable
				// present; otherwise it runs an incremental update using the hash cache.
				if (IsUpdateCompleted && HasGameExecutable)
					StartGame();
				else
					StartUpdateTask(UpdateTypes.Incremental, useHashCache: true);
			}, delegate
			{
				return !IsBusy && !_isInitializing && !_isGameStarting && !_closeRequested && !(_updateConfig?.IsUnderMaintenance ?? false);
			});
			VerifyCommand = new RelayCommand(delegate { StartVerifyTask(); }, delegate { return !IsBusy && !_isInitializing && !_closeRequested; });
		}

		/// <summary>
		/// Runs a full update without the hash cache, so every file is checked from disk. The guard
		/// repeats the command's CanExecute because this can be called directly. The URL and root
		/// are read on the UI thread before the task starts.
		/// </summary>
		private void StartVerifyTask()
		{
			if (IsBusy || _isInitializing || _closeRequested) return;
			InvalidateClientUpdateOffer();
			_smokeIsVerifying = true;
			_verifiedThisSession = false;
			_updatedThisSession = false;
			OnPropertyChanged(nameof(SmokeOperationTitle));
			_isPauseSupported = true;
			IsPaused = false;
			IsBusy = true;
			IsUpdateCompleted = false;
			_hasError = false;
			// Any earlier token source is cancelled and disposed before it is replaced.
			_cts?.Cancel();
			_cts?.Dispose();
			_cts = new CancellationTokenSource();
			var token = _cts.Token;
			var patchUrl = GetPatchPath();
			var operationRoot = SavePath;
			_operationTask = Task.Factory
				.StartNew(delegate { UpdateStart(UpdateTypes.Full, patchUrl, token, useHashCache: false); }, token)
				.ContinueWith(UpdateEnd, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private void StartGame()
		{
			// The same conditions as StartCommand's CanExecute are checked again, plus a completed
			// update, since this can be called directly.
			if (_isGameStarting || IsBusy || _isInitializing || _closeRequested || !IsUpdateCompleted || (_updateConfig?.IsUnderMaintenance ?? false))
			{
				return;
			}
			_isGameStarting = true;
			try
			{
				// The relative start path is resolved under SavePath through SafePatchPath.
				string gameStartPath = SafePatchPath.Resolve(SavePath, GetGameStartPathForCurrentLanguage());
				if (!File.Exists(gameStartPath))
				{
					string message = T(
						"Файл L2.exe не найден (System-ru / System-eu).\nПуть: " + gameStartPath,
						"File L2.exe not found (System-ru / System-eu).\nPath: " + gameStartPath,
						"ไม่พบไฟล์ l2.exe ในโฟลเดอร์ system\nพาธ: " + gameStartPath);
					ShowLauncherError(message, T("Запуск игры", "Start Game", "เริ่มเกม"));
					return;
				}
				// Started with the executable's folder as working directory and without shell
				// execute.
				Process.Start(new ProcessStartInfo
				{
					FileName = gameStartPath,
					WorkingDirectory = Path.GetDirectoryName(gameStartPath),
					UseShellExecute = false
				});
			}
			catch (Exception ex)
			{
				string message = T(
					"Не удалось запустить игру: " + ex.Message,
					"Failed to launch game: " + ex.Message,
					"ไม่สามารถเริ่มเกมได้: " + ex.Message);
				ShowLauncherError(message, T("Запуск игры", "Start Game", "เริ่มเกม"));
			}
			finally
			{
				// Cleared in finally, so the flag blocks re-entry only while this call runs, not
				// while the game runs.
				_isGameStarting = false;
			}
		}

		private string GetGameStartPathForCurrentLanguage()
		{
			string path;
			// Russian and Thai use their own configured paths; any other language uses the English
			// path.
			switch (LangInfo.Lang)
			{
			case Languages.Rus:
				path = _updateConfig?.GameStartPathRu;
				break;
			case Languages.Thai:
				path = _updateConfig?.GameStartPathThai;
				break;
			default:
				path = _updateConfig?.GameStartPathEng;
				break;
			}
			if (string.IsNullOrWhiteSpace(path))
			{
				// A blank path falls back by language: Russian gets System-ru, while English and
				// Thai both get System-eu.
				path = (LangInfo.Lang == Languages.Rus) ? "System-ru/L2.exe" : "System-eu/L2.exe";
			}
			return SafePatchPath.Relative(path, false);
		}

		public string GetPatchPath()
		{
			return _updateConfig.PatchPath;
		}

		/// <summary>
		/// Tries each candidate URL in order and returns the first manifest that loads.
		/// Cancellation is rethrown at once instead of moving to the next URL; when all fail, the
		/// last error is thrown.
		/// </summary>
		private PatchManifestSnapshot GetUpdateInfoSnapshotWithFallback(
			string preferredPatchUrl,
			CancellationToken token,
			out string activePatchUrl,
			bool backgroundCheck = false)
		{
			Exception lastException = null;
			foreach (var candidateUrl in GetPatchManifestCandidateUrls(preferredPatchUrl))
			{
				try
				{
					token.ThrowIfCancellationRequested();
					PatchManifestSnapshot snapshot = DownloadUtils.GetUpdateInfoSnapshot(
						candidateUrl,
						token,
						backgroundCheck ? 10000 : 30000,
						backgroundCheck ? 0 : 3);
					activePatchUrl = candidateUrl;
					return snapshot;
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					lastException = ex;
				}
			}
			throw lastException ?? new InvalidOperationException("Unable to load UpdateInfo.xml.");
		}

		private static IEnumerable<string> GetPatchManifestCandidateUrls(string preferredPatchUrl)
		{
			// The preferred URL comes first and the default second, both passed through
			// DistinctUrls.
			return DistinctUrls(new[] { preferredPatchUrl, DefaultPatchUrl });
		}

		private static string ResolvePatchDownloadUrl(string fallbackPatchUrl, UpdateInfoModel updateInfo)
		{
			// The manifest's base URL is trimmed and loses trailing slashes or backslashes, so a
			// value ending in "/patch/" becomes "/patch"; a null fallback gives an empty string.
			string patchUrl = updateInfo?.PatchBaseUrl?.Trim();
			if (!string.IsNullOrWhiteSpace(patchUrl))
			{
				return patchUrl.TrimEnd('/', '\\');
			}
			return (fallbackPatchUrl ?? string.Empty).TrimEnd('/', '\\');
		}
	}
}
