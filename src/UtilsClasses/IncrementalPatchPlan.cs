using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Updater.DataContractModels;
using Updater.Models;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Decides which files an incremental update must download without reading file bodies: a
    /// file is skipped only when the installed manifest or a receipt of this update vouches for it.
    /// </summary>
    public static class IncrementalPatchPlan
    {
        /// <summary>
        /// Returns null for a folder the launcher never installed. A folder with a state but no
        /// manifest matching its hash cannot be planned, since an unknown baseline would skip
        /// files that were never installed.
        /// </summary>
        public static PatchManifestSnapshot ResolveBaseline(string root, PatchManifestSnapshot snapshot, string patchUrl,
            CancellationToken token, Func<string, CancellationToken, PatchManifestSnapshot> fetch)
        {
            LocalPatchStateModel state = LocalPatchState.Read(root);
            if (state == null)
            {
                return null;
            }
            PatchManifestSnapshot saved;
            try
            {
                saved = LocalPatchState.GetSnapshot(state);
            }
            catch (Exception ex)
            {
                throw new PatchBaselineUnavailableException("The saved patch manifest is damaged.", ex);
            }
            if (saved != null)
            {
                return saved;
            }
            if (snapshot != null && string.Equals(snapshot.Sha256, state.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            {
                return snapshot;
            }
            if (string.IsNullOrEmpty(state.ManifestSha256))
            {
                throw new PatchBaselineUnavailableException("The installed patch state names no manifest.");
            }
            PatchManifestSnapshot fetched;
            try
            {
                fetched = fetch(string.IsNullOrWhiteSpace(state.PatchBaseUrl) ? patchUrl : state.PatchBaseUrl, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PatchBaselineUnavailableException("The installed patch manifest could not be downloaded.", ex);
            }
            if (fetched == null || !string.Equals(fetched.Sha256, state.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new PatchBaselineUnavailableException("The installed patch manifest is no longer served.");
            }
            return fetched;
        }

        /// <summary>
        /// Without a baseline, an installed-looking folder is refused rather than downloaded in
        /// full over unknown files; an empty one starts an initial install, which later runs
        /// continue through its receipts. Pending files were being rewritten when a run stopped,
        /// so nothing vouches for them.
        /// </summary>
        public static FileModel[] Build(string root, FileModel[] files, PatchManifestSnapshot trusted, PartialPatchProgress progress, bool startFileExists)
        {
            Dictionary<string, FileModel> baseline = new Dictionary<string, FileModel>(StringComparer.OrdinalIgnoreCase);
            if (trusted == null)
            {
                if (startFileExists && !progress.IsInitialInstall)
                {
                    throw new PatchBaselineUnavailableException("The client folder has no saved patch state.");
                }
                progress.BeginInitialInstall();
            }
            else
            {
                foreach (FileModel file in UpdateUtils.GetAllFileInfos(trusted.Model.Folder, UpdateTypes.Full, trusted.Model.Folder.Name))
                {
                    baseline[PatchFileIdentity.KeyFor(file)] = file;
                }
            }
            List<FileModel> needed = new List<FileModel>();
            foreach (FileModel file in files)
            {
                if (progress.IsPending(file) || !IsCovered(root, file, baseline, progress))
                {
                    needed.Add(file);
                }
            }
            return needed.ToArray();
        }

        /// <summary>
        /// The size of the local copy is the one cheap check that catches a deleted or truncated
        /// file.
        /// </summary>
        private static bool IsCovered(string root, FileModel file, Dictionary<string, FileModel> baseline, PartialPatchProgress progress)
        {
            string key = PatchFileIdentity.KeyFor(file);
            PatchFileIdentity receipt;
            FileModel installed;
            bool vouched = (progress.TryGet(file, out receipt) && receipt.Matches(file)) ||
                (baseline.TryGetValue(key, out installed) && installed.Size == file.Size &&
                 string.Equals(installed.Hash, file.Hash, StringComparison.OrdinalIgnoreCase));
            if (!vouched)
            {
                return false;
            }
            FileInfo local = new FileInfo(SafePatchPath.Resolve(root, key));
            return local.Exists && local.Length == file.Size;
        }
    }
}
