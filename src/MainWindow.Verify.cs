/*
 * Runs a full integrity check of the game files on a background task and can re-download the files
 * it finds broken. It resets the session flags and progress on the UI thread, then hands a fixed
 * root, patch URL and token to the task. The task requires the game client to be closed, holds a
 * LocalPatchState operation for that root, loads the manifest snapshot, lists and validates every
 * target file, and checks them. Only a clean check, or a repair that succeeded, leads to
 * client-file cleanup and to marking the local patch state current. Cancellation, a running client
 * or sharing violation, and any other exception each end in a different UI message.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.UtilsClasses;

namespace Updater
{
    public partial class MainWindow : INotifyPropertyChanged
    {
        public void VerifyFiles()
        {
            // Activate is used as a fallback whenever Focus returns false.
            if (!Focus()) Activate();

            // These flags are reset for each run. _hasError in particular decides later whether a
            // repair counts as successful.
            _hasError = false;
            _verifiedThisSession = false;
            _verificationServerFailure = false;
            Info = _checkFilesPreparing;
            IsUpdateCompleted = false;
            MaxProgressFull = ProgressFull = 0;
            // Each run gets a fresh token source in _cts, and its token is checked by the task and
            // by the steps below.
            _cts = new CancellationTokenSource();

            // SavePath, the patch URL and the token are copied to locals here on the UI thread.
            // The background task then uses values fixed at start, even if the fields change
            // later.
            string operationRoot = SavePath;
            string patchUrl = GetPatchPath();
            CancellationToken token = _cts.Token;

            // Passing the token here means that if it is already cancelled before the task starts,
            // the delegate never runs, and none of the catch blocks below report anything.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // This check runs before the operation is acquired. Its failure, like a
                    // sharing violation later on, lands in the catch that shows the close-game
                    // message.
                    RequireGameClientClosed(operationRoot);
                    // The using block holds the operation through checking, repair and marking,
                    // and releases it on every exit, exceptions included.
                    using (var operation = LocalPatchState.AcquireOperation(operationRoot))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            ProgressFull = 0;
                            Info = Loc("Проверка целостности файлов...", "Verifying file integrity...", "กำลังตรวจสอบความสมบูรณ์ของไฟล์...");
                        });

                        // The download URL is resolved from the out URL that the fallback lookup
                        // reports, not from patchUrl.
                        var updateInfo = GetUpdateInfoSnapshotWithFallback(patchUrl, token, out var activePatchUrl, false);
                        var model = updateInfo.Model;
                        _patchDownloadUrl = ResolvePatchDownloadUrl(activePatchUrl, model);

                        _rootFolderName = model.Folder.Name;

                        // Builds the full list of files under the manifest's root folder.
                        // ValidateTargets checks them against operationRoot before CheckFiles
                        // reads any of them.
                        var filesCheck = UpdateUtils.GetAllFileInfos(model.Folder, UpdateTypes.Full, model.Folder.Name);
                        UpdateUtils.ValidateTargets(operationRoot, filesCheck);

                        // Cancellation checkpoint. A cancel that happens here or below ends in the
                        // OperationCanceledException catch, which only sets Info.
                        token.ThrowIfCancellationRequested();

                        Dispatcher.Invoke(() => Info = _checkFiles);

                        var brokenFiles = CheckFiles(filesCheck, operationRoot, UpdateTypes.Full, token, false);

                        token.ThrowIfCancellationRequested();

                        // With no broken files, the code skips the repair branch and goes straight
                        // to cleanup and marking the state current.
                        if (brokenFiles.Length == 0)
                        {
                            CleanupClientFiles(model.Folder, operationRoot, filesCheck, token);
                            LocalPatchState.MarkCurrent(operationRoot, _patchDownloadUrl, updateInfo);
                            Dispatcher.Invoke(() =>
                            {
                                Info = Loc("Все файлы в порядке!", "All files are OK!", "ไฟล์ทั้งหมดถูกต้อง");
                                _verifiedThisSession = true;
                                MaxProgressFull = 100;
                                ProgressFull = 100;
                                IsUpdateCompleted = true;
                            });
                        }
                        else
                        {
                            bool shouldRepair = false;

                            // Dispatcher.Invoke is synchronous, so the prompt's answer is stored
                            // in shouldRepair before the test below reads it.
                            Dispatcher.Invoke(() =>
                            {
                                var question = T(
                                    $"Найдено {brokenFiles.Length} повреждённых/отсутствующих файлов.\nСкачать их заново?",
                                    $"Found {brokenFiles.Length} corrupted/missing files.\nRe-download them?",
                                    $"พบไฟล์เสียหาย/หายไป {brokenFiles.Length} ไฟล์\nดาวน์โหลดใหม่หรือไม่?");
                                shouldRepair = AskLauncherYesNo(question, T("Проверка", "Verify", "ตรวจสอบ"));
                            });

                            if (shouldRepair)
                            {
                                FolderUtils.CheckOrCreateFolders(model.Folder, operationRoot);

                                DownloadAndUnpacking(brokenFiles, token, operationRoot, null);
                                token.ThrowIfCancellationRequested();

                                // Success is read from _hasError, which was cleared at the start.
                                // If anything sets it during the download, the run counts as a
                                // failure, and cleanup and MarkCurrent are skipped.
                                bool success = !_hasError;
                                if (success)
                                {
                                    CleanupClientFiles(model.Folder, operationRoot, filesCheck, token);
                                    LocalPatchState.MarkCurrent(operationRoot, _patchDownloadUrl, updateInfo);
                                }
                                Dispatcher.Invoke(() =>
                                {
                                    Info = success ? _updateSuccess : _updateError;
                                    MaxProgressFull = 100;
                                    ProgressFull = 100;
                                    IsUpdateCompleted = success;
                                    _verifiedThisSession = success;
                                    // RefreshClientState runs only after a repair attempt, whether
                                    // or not it succeeded.
                                    RefreshClientState();
                                });
                            }
                            else
                            {
                                // When the user declines the repair, only the count is reported.
                                // IsUpdateCompleted stays false and the local state is not marked
                                // current.
                                Dispatcher.Invoke(() =>
                                {
                                    Info = Loc(
                                        $"Обнаружено {brokenFiles.Length} проблемных файлов",
                                        $"Found {brokenFiles.Length} problematic files",
                                        $"พบไฟล์ที่มีปัญหา {brokenFiles.Length} ไฟล์");
                                });
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // A cancelled run only shows the cancel text; _hasError is left as it was.
                        Info = _cancelText;
                    });
                }
                catch (Exception ex) when (ex is GameClientRunningException || GameClientActivity.IsSharingViolation(ex))
                {
                    // A running client and a sharing violation both lead to the same
                    // close-the-game message.
                    ShowCloseGameClientMessage();
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        var verifyError = T($"Ошибка проверки: {ex.Message}", $"Verify error: {ex.Message}", $"เกิดข้อผิดพลาดในการตรวจสอบ: {ex.Message}");
                        // Any other exception sets _hasError and shows the exception message in an
                        // error dialog.
                        _hasError = true;
                        ShowLauncherError(verifyError, T("Проверка", "Verify", "ตรวจสอบ"));
                        Info = _updateError;
                    });
                }
            }, token);
        }
    }
}
