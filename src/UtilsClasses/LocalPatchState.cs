/*
 * Keeps per-folder patch state for the client on disk, keyed by a hash of the install folder path,
 * under local application data. A named mutex serializes whole update operations across processes,
 * while StateLock serializes file access inside this process. The state file records the installed
 * manifest digest, and optionally its bytes and a revision token; BaselineRevision joins the
 * digest and token into the baseline. PartialPatchProgress stores per-file receipts and pending
 * targets in a sibling .pending.xml tied to that baseline. Progress saved under a different
 * baseline is ignored, and an unreadable progress file marks the state uncertain. State files are
 * replaced atomically through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    public static class LocalPatchState
    {
        private static readonly object StateLock = new object();

        /// <summary>
        /// Wraps the owned mutex so a using block releases it. Dispose is safe to call twice; a
        /// Mutex must be released on the thread that acquired it.
        /// </summary>
        private sealed class OperationLock : IDisposable
        {
            private Mutex _mutex;
            public OperationLock(Mutex mutex) { _mutex = mutex; }
            public void Dispose()
            {
                if (_mutex == null)
                    return;
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
            }
        }

        public static IDisposable AcquireOperation(string rootPath)
        {
            // The name reuses the hashed state file name, so all processes targeting the same
            // folder contend for one mutex. The Local\ prefix limits it to the current session.
            var name = "Local\\Symeria.Patch." + Path.GetFileNameWithoutExtension(GetStatePath(rootPath));
            var mutex = new Mutex(false, name);
            bool acquired;
            // A zero timeout makes this a non-blocking try. An abandoned mutex still transfers
            // ownership, so it counts as acquired.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
            {
                mutex.Dispose();
                throw new IOException("Another launcher is updating this client folder.");
            }
            return new OperationLock(mutex);
        }
        public static LocalPatchStateModel Read(string rootPath)
        {
            // A missing, oversized or malformed state file all return null.
            lock (StateLock) { try { return ReadXml<LocalPatchStateModel>(GetStatePath(rootPath)); } catch { return null; } }
        }

        public static PatchManifestSnapshot GetSnapshot(LocalPatchStateModel state)
        {
            // State written without manifest bytes has no snapshot, and null is returned rather
            // than throwing.
            if (state == null || state.ManifestBytes == null || state.ManifestBytes.Length == 0) return null;
            var snapshot = PatchManifestSnapshot.Parse(state.ManifestBytes);
            // The parsed bytes must hash to the stored digest; otherwise the saved manifest is
            // rejected as corrupt.
            if (!string.Equals(snapshot.Sha256, state.ManifestSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Saved patch manifest checksum mismatch.");
            return snapshot;
        }

        public static void RememberKnownSnapshot(string rootPath, PatchManifestSnapshot snapshot)
        {
            // StateLock is re-entrant, so the nested Read call takes it again without deadlock.
            using (AcquireOperation(rootPath)) lock (StateLock)
            {
                var state = Read(rootPath);
                // Bytes are filled in only when the stored digest already equals this snapshot and
                // no bytes are stored yet; existing bytes are never replaced.
                if (state == null || !string.Equals(state.ManifestSha256, snapshot.Sha256, StringComparison.OrdinalIgnoreCase) ||
                    (state.ManifestBytes != null && state.ManifestBytes.Length > 0)) return;
                state.ManifestBytes = snapshot.CopyBytes();
                WriteXml(GetStatePath(rootPath), state);
            }
        }

        public static void MarkCurrent(string rootPath, string patchBaseUrl, PatchManifestSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // The state is rewritten whole with a new random StateRevision, so the baseline
            // changes even when the same manifest is marked current again.
            lock (StateLock) WriteXml(GetStatePath(rootPath), new LocalPatchStateModel {
                Version = snapshot.Model.Version, PatchBaseUrl = NormalizeUrl(patchBaseUrl),
                ManifestSha256 = snapshot.Sha256, ManifestBytes = snapshot.CopyBytes(), UpdatedUtcTicks = DateTime.UtcNow.Ticks,
                StateRevision = Guid.NewGuid().ToString("N") });
        }

        public static string BaselineRevision(string rootPath, PatchManifestSnapshot snapshot)
        {
            var state = Read(rootPath);
            // When a snapshot is supplied, the stored digest must still match it; a change means
            // another writer committed after planning began.
            if (snapshot != null && (state == null || !string.Equals(state.ManifestSha256, snapshot.Sha256, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Installed patch state changed during update planning.");
            // Without state, or with a digest that is not 64 hex characters, the baseline is the
            // empty string.
            if (state == null || !Regex.IsMatch(state.ManifestSha256 ?? "", "^[a-fA-F0-9]{64}$")) return string.Empty;
            // Example result: the 64-hex digest, a colon, then the 32-hex revision. Older state
            // without a revision uses the invariant-culture tick count instead.
            return state.ManifestSha256 + ":" + (state.StateRevision ?? state.UpdatedUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        internal static T ReadXml<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                // 25165824 bytes is 24 MiB; larger files are refused before parsing, and the
                // reader applies the same character cap.
                if (stream.Length > 25165824L) throw new InvalidDataException("Patch state is too large.");
                // DTDs are prohibited and no resolver is set, so the XML cannot pull in external
                // content.
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null, MaxCharactersInDocument = 25165824L }))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        internal static void WriteXml<T>(string path, T state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name lets concurrent writers avoid colliding, and CreateNew fails
            // rather than reuse a stray file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) forces the bytes to disk before the swap, so a replaced state
                    // file is never left half-written.
                    new XmlSerializer(typeof(T)).Serialize(stream, state); stream.Flush(true);
                }
                // File.Replace swaps over an existing file, while Move is used for the first
                // write. The finally block removes the temporary file if either step failed.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public static bool IsCurrent(string rootPath, string manifestSha256)
        {
            // Only digests of exactly 64 characters are considered; the stricter hex check happens
            // later in BaselineRevision.
            if (string.IsNullOrEmpty(manifestSha256) || manifestSha256.Length != 64) { return false; }
            try {
                var state = Read(rootPath);
                if (state == null || !string.Equals(state.ManifestSha256, manifestSha256, StringComparison.OrdinalIgnoreCase))
                    return false;
                // Check deterministic local evidence only;
                // do not compare file bodies on the manual Check for Updates path.
                PatchManifestSnapshot snapshot = GetSnapshot(state);
                var pending = new PartialPatchProgress(rootPath, BaselineRevision(rootPath, snapshot));
                // A matching digest is not enough: saved partial progress or an unreadable
                // progress file for this baseline means an update is still incomplete.
                return !pending.HasSavedProgress && !pending.HasUncertainState;
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches on version number and on the trimmed base URL, ignoring case. This check does
        /// not look at the manifest digest.
        /// </summary>
        public static bool IsCurrent(string rootPath, int version, string patchBaseUrl)
        {
            try
            {
                string path = GetStatePath(rootPath);
                if (!File.Exists(path)) return false;
                using (FileStream stream = File.OpenRead(path))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(LocalPatchStateModel));
                    LocalPatchStateModel state = (LocalPatchStateModel)serializer.Deserialize(stream);
                    return state != null && state.Version == version &&
                        string.Equals(NormalizeUrl(state.PatchBaseUrl), NormalizeUrl(patchBaseUrl), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        public static void MarkCurrent(string rootPath, int version, string patchBaseUrl)
        {
            MarkCurrent(rootPath, version, patchBaseUrl, null);
        }

        /// <summary>
        /// Writes state with no manifest bytes and no revision, so GetSnapshot returns null and
        /// BaselineRevision falls back to the tick count. Any failure is swallowed and leaves the
        /// previous state in place.
        /// </summary>
        public static void MarkCurrent(string rootPath, int version, string patchBaseUrl, string manifestSha256)
        {
            string path = null;
            try
            {
                string statePath = GetStatePath(rootPath);
                string directory = Path.GetDirectoryName(statePath);
                if (!String.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }
                LocalPatchStateModel state = new LocalPatchStateModel
                {
                    Version = version,
                    ManifestSha256 = manifestSha256,
                    PatchBaseUrl = NormalizeUrl(patchBaseUrl),
                    UpdatedUtcTicks = DateTime.UtcNow.Ticks
                };
                path = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(LocalPatchStateModel));
                    serializer.Serialize(stream, state);
                }
                if (File.Exists(statePath)) { File.Replace(path, statePath, null); }
                else { File.Move(path, statePath); }
            }
            catch { }
            finally { try { if (path != null && File.Exists(path)) { File.Delete(path); } } catch { } }
        }

        internal static string GetStatePath(string rootPath)
        {
            string stateDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Symeria", "patch-state");
            // The folder path is made absolute, stripped of trailing separators and uppercased
            // before hashing. C:\Game\ and c:\game therefore share one state file, named by the
            // lowercase hex digest plus .xml.
            return Path.Combine(stateDirectory, ComputeSha256(Path.GetFullPath(rootPath ?? String.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant())) + ".xml";
        }

        /// <summary>
        /// Trailing slashes and backslashes are dropped so base URLs compare equal with or without
        /// them.
        /// </summary>
        private static string NormalizeUrl(string value) { return (value ?? String.Empty).Trim().TrimEnd('/', '\\'); }
        private static string ComputeSha256(string value)
        {
            using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? String.Empty))).Replace("-", String.Empty).ToLowerInvariant(); }
        }

    }
    /// <summary>
    /// Serialized shape of the state file; ManifestBytes is written as base64 by XmlSerializer.
    /// </summary>
    [XmlRoot("LocalPatchState")]
    public sealed class LocalPatchStateModel { public int Version { get; set; } public string PatchBaseUrl { get; set; } = String.Empty; public string ManifestSha256 { get; set; } public long UpdatedUtcTicks { get; set; } public byte[] ManifestBytes { get; set; } public string StateRevision { get; set; } }

    public sealed class PartialPatchProgress
    {
        public bool HasSavedProgress { get; private set; }
        public bool IsInitialInstall { get; private set; }
        public bool HasUncertainState { get; private set; }
        /// <summary>
        /// _unsaved counts changes since the last write; _gate guards every member that reads or
        /// changes the collections.
        /// </summary>
        private readonly string _path, _baseSha256; private readonly object _gate = new object();
        private readonly Dictionary<string, PatchFileIdentity> _files =
            new Dictionary<string, PatchFileIdentity>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int _unsaved;
        public PartialPatchProgress(string root, string baseSha256)
        {
            // Receipts live next to the main state file, so they share its per-folder key.
            _path = LocalPatchState.GetStatePath(root) + ".pending.xml"; _baseSha256 = baseSha256 ?? "";
            try
            {
                var model = LocalPatchState.ReadXml<PartialPatchProgressModel>(_path);
                // A file saved for a different baseline is left unread and the object starts empty
                // without flagging uncertainty. The next Save overwrites it.
                if (!string.Equals(model.BaseSha256, _baseSha256, StringComparison.OrdinalIgnoreCase)) return;
                if (model.FormatVersion != 1) throw new InvalidDataException("Unsupported partial patch state.");
                foreach (var item in model.Files)
                {
                    SafePatchPath.Relative(item.Path, false);
                    // Each receipt needs a safe relative path, a non-negative size and a
                    // 16-hex-character hash; anything else marks the whole file uncertain.
                    if (item.Size < 0 || !Regex.IsMatch(item.Hash ?? "", "^[a-fA-F0-9]{16}$"))
                        throw new InvalidDataException("Invalid partial patch receipt.");
                    // A duplicate receipt path throws here and is caught below, so it also ends in
                    // the uncertain state.
                    _files.Add(item.Path, item);
                }
                foreach (var path in model.PendingPaths)
                {
                    var normalized = SafePatchPath.Relative(path, false);
                    // A pending path must be unique and must not also have a receipt.
                    if (!_pending.Add(normalized) || _files.ContainsKey(normalized))
                        throw new InvalidDataException("Invalid pending patch target.");
                }
                HasSavedProgress = true; IsInitialInstall = model.IsInitialInstall;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch { _files.Clear(); _pending.Clear(); HasUncertainState = true; }
        }
        /// <summary>
        /// Setting the flag counts as a change, so the next Save writes it; a second call does
        /// nothing.
        /// </summary>
        public void BeginInitialInstall() { lock (_gate) if (!IsInitialInstall) { IsInitialInstall = true; _unsaved++; } }
        public bool TryGet(FileModel file, out PatchFileIdentity receipt)
        { lock (_gate) return _files.TryGetValue(PatchFileIdentity.KeyFor(file), out receipt); }
        public bool IsPending(FileModel file) { lock (_gate) return _pending.Contains(PatchFileIdentity.KeyFor(file)); }
        /// <summary>
        /// Targets lose any old receipt and become pending, and the list is saved at once. A crash
        /// mid-download then leaves them pending rather than trusted.
        /// </summary>
        public void PrepareDownloads(IEnumerable<FileModel> files)
        {
            lock (_gate)
            {
                foreach (var file in files)
                {
                    var key = PatchFileIdentity.KeyFor(file);
                    _files.Remove(key);
                    _pending.Add(key); _unsaved++;
                }
                Save();
            }
        }
        public void MarkInstalled(FileModel file)
        {
            lock (_gate)
            {
                var key = PatchFileIdentity.KeyFor(file);
                _files[key] = PatchFileIdentity.From(file);
                _pending.Remove(key);
                // Receipts are written in batches of 32 changes; callers must call Save at the end
                // to persist the remainder.
                if (++_unsaved >= 32) Save();
            }
        }
        public void Save()
        {
            lock (_gate)
            {
                // Skips the write only when nothing changed and a file was already written. A
                // fresh instance with no changes still writes once.
                if (_unsaved == 0 && HasSavedProgress) return;
                LocalPatchState.WriteXml(_path, new PartialPatchProgressModel
                {
                    FormatVersion = 1, BaseSha256 = _baseSha256, IsInitialInstall = IsInitialInstall,
                    Files = _files.Values.OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase).ToList(),
                    PendingPaths = _pending.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList()
                });
                _unsaved = 0; HasSavedProgress = true;
            }
        }
        public void ClearAfterCommit()
        {
            // Committing the main launcher baseline is the transaction boundary. If this
            // plaintext hint survives a crash, its different digest will make the next
            // session discard it rather than trusting it. Cleanup failure must not turn a
            // valid committed client into a failed update.
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception error) { Trace.WriteLine("Partial patch receipt cleanup: " + error.Message); }
        }
    }
    public sealed class PartialPatchProgressModel
    {
        public int FormatVersion { get; set; }
        public string BaseSha256 { get; set; }
        public bool IsInitialInstall { get; set; }
        public List<PatchFileIdentity> Files { get; set; } = new List<PatchFileIdentity>();
        public List<string> PendingPaths { get; set; } = new List<string>();
    }
    public sealed class PatchFileIdentity
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
        public bool CheckHash { get; set; }
        /// <summary>
        /// The key joins the save folder and the sanitized file name, then normalizes them to a
        /// safe relative path. Lookups and receipts therefore use one spelling per file.
        /// </summary>
        public static string KeyFor(FileModel file) { return SafePatchPath.Relative(System.IO.Path.Combine(file.SavePath ?? "", SafePatchPath.FileName(file.Name)), false); }
        public static PatchFileIdentity From(FileModel file)
        { return new PatchFileIdentity { Path = KeyFor(file), Size = file.Size, Hash = file.Hash, CheckHash = file.CheckHash }; }
        /// <summary>
        /// A receipt matches only when both sides enable hash checking and size and hash agree,
        /// hash ignoring case. Files with CheckHash off never match.
        /// </summary>
        public bool Matches(FileModel file) { return CheckHash && file.CheckHash && Size == file.Size && string.Equals(Hash, file.Hash, StringComparison.OrdinalIgnoreCase); }
    }
}
