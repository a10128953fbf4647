using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Remembers files that passed a check, so a repeated check can skip hashing a file that has
    /// not been written since. It is a hint only: any doubt sends the file to a real check.
    /// </summary>
    public sealed class FileVerificationCache
    {
        private readonly string _path;
        private readonly Dictionary<string, FileVerificationEntry> _entries;
        private bool _changed;

        private FileVerificationCache(string path, IEnumerable<FileVerificationEntry> entries)
        {
            _path = path;
            _entries = new Dictionary<string, FileVerificationEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (FileVerificationEntry entry in entries)
            {
                _entries[entry.Path] = entry;
            }
        }

        /// <summary>
        /// Kept beside the patch state, so it follows the same per-root key. An unreadable file
        /// only costs a full check, so it is treated as empty.
        /// </summary>
        public static FileVerificationCache Load(string root)
        {
            string path = LocalPatchState.GetStatePath(root) + ".verified.xml";
            try
            {
                return new FileVerificationCache(path, LocalPatchState.ReadXml<FileVerificationCacheModel>(path).Files);
            }
            catch (Exception)
            {
                return new FileVerificationCache(path, Enumerable.Empty<FileVerificationEntry>());
            }
        }

        /// <summary>
        /// The entry must describe the same expected content, and the file must still carry the
        /// length and write time it had when it was checked.
        /// </summary>
        public bool TryAccept(string root, FileModel file)
        {
            try
            {
                FileVerificationEntry entry;
                if (!_entries.TryGetValue(PatchFileIdentity.KeyFor(file), out entry) || entry.Size != file.Size ||
                    !string.Equals(entry.Hash, file.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                FileInfo info = new FileInfo(SafePatchPath.Resolve(root, entry.Path));
                return info.Exists && info.Length == entry.Length && info.LastWriteTimeUtc.Ticks == entry.LastWriteUtcTicks;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void MarkValid(string root, FileModel file)
        {
            string key = PatchFileIdentity.KeyFor(file);
            FileInfo info = new FileInfo(SafePatchPath.Resolve(root, key));
            _entries[key] = new FileVerificationEntry
            {
                Path = key, Size = file.Size, Hash = file.Hash, Length = info.Length, LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
            };
            _changed = true;
        }

        public void Remove(FileModel file)
        {
            _changed |= _entries.Remove(PatchFileIdentity.KeyFor(file));
        }

        /// <summary>
        /// Like an unreadable cache, an unwritable one only costs a full check next time, so a
        /// failure here must not fail the check that called it.
        /// </summary>
        public void Save()
        {
            if (!_changed)
            {
                return;
            }
            try
            {
                LocalPatchState.WriteXml(_path, new FileVerificationCacheModel
                {
                    Files = _entries.Values.OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase).ToList()
                });
                _changed = false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("File verification cache: " + ex.Message);
            }
        }
    }

    public sealed class FileVerificationCacheModel
    {
        public List<FileVerificationEntry> Files { get; set; } = new List<FileVerificationEntry>();
    }

    public sealed class FileVerificationEntry
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
        public long Length { get; set; }
        public long LastWriteUtcTicks { get; set; }
    }
}
