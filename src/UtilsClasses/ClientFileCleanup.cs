/*
 * Deletes files and links that are not listed in a manifest from a client install folder. Clean
 * first rejects roots that are not plain absolute paths or that MainWindow.IsUnsafeGameDirectory
 * flags. It also demands that the manifest lists an L2.exe in a system folder and that such a
 * folder exists on disk. It then scans depth-first, queuing unexpected files and every link while
 * skipping system folders, the launcher's own exe and config, and accountmanager.ini. Nothing is
 * deleted until the scan ends. Each queued item is re-checked before deletion, and any failure
 * aborts with an IOException naming the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Removes only launcher-managed files that are absent from the complete
    /// manifest. System folders, accountmanager.ini and the
    /// application's own config/runtime files are intentionally protected.
    /// </summary>
    internal static class ClientFileCleanup
    {
        /// <summary>
        /// Top-level names whose whole subtree is never touched; IsSystem matches them
        /// case-insensitively.
        /// </summary>
        private static readonly string[] SystemFolders = { "System-ru", "System-eu", "system" };
        internal static string RelativePath(FileModel file)
        {
            // Joins a FileModel's save path and file name into one relative path, using
            // SafePatchPath for both parts.
            return Path.Combine(SafePatchPath.Relative(file.SavePath, true), SafePatchPath.FileName(file.Name));
        }

        /// <summary>
        /// Removes extra non-system content without following reparse points.
        /// </summary>
        internal static List<string> Clean(string root, HashSet<string> expected, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsAbsoluteRoot(root) || MainWindow.IsUnsafeGameDirectory(root))
            {
                throw new InvalidDataException("Cleanup requires a dedicated client directory.");
            }
            // Both spellings of L2.exe are tried, so the check passes even when expected compares
            // case-sensitively.
            bool hasManagedSystem = false;
            foreach (string folder in SystemFolders)
            {
                if (expected.Contains(Path.Combine(folder, "L2.exe")) ||
                    expected.Contains(Path.Combine(folder, "l2.exe")))
                {
                    hasManagedSystem = true;
                }
            }
            if (!hasManagedSystem)
            {
                throw new InvalidDataException(
                    "Cleanup requires a complete client manifest with " +
                    "System-ru/L2.exe or System-eu/L2.exe.");
            }
            // Separators are trimmed from the resolved root, so "C:\Games\L2\" becomes
            // "C:\Games\L2" before paths are combined with it.
            string canonicalRoot = SafePatchPath.Resolve(root, "")
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(canonicalRoot))
            {
                throw new InvalidDataException("Cleanup target is not an installed client directory.");
            }
            // A system folder counts as a real install if it holds L2.exe or is itself a link.
            bool recognizedInstall = false;
            foreach (string folder in SystemFolders)
            {
                string candidate = Path.Combine(canonicalRoot, folder);
                if (Directory.Exists(candidate) &&
                    ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0 ||
                     File.Exists(Path.Combine(candidate, "L2.exe"))))
                {
                    recognizedInstall = true;
                }
            }
            if (!recognizedInstall)
            {
                throw new InvalidDataException("Cleanup target is not an installed client.");
            }
            HashSet<string> protectedFiles = RuntimeFiles();
            // Every parent directory of every expected path; for "a\b\c.dat" this adds "a\b" and
            // "a". A link in any of these places aborts cleanup instead of being deleted.
            HashSet<string> ancestors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in expected)
            {
                for (string parent = Path.GetDirectoryName(item);
                    !string.IsNullOrEmpty(parent);
                    parent = Path.GetDirectoryName(parent))
                {
                    ancestors.Add(parent);
                }
            }
            // An explicit stack avoids recursion on deep trees. Deletions are only collected here,
            // so no directory changes while it is being enumerated.
            Stack<string> pending = new Stack<string>();
            List<Deletion> deletions = new List<Deletion>();
            // The empty string stands for the root itself.
            pending.Push("");
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string directory = pending.Pop();
                string current = SafePatchPath.Resolve(canonicalRoot, directory);
                foreach (string entry in Directory.EnumerateFileSystemEntries(current))
                {
                    token.ThrowIfCancellationRequested();
                    // Builds the root-relative name; for example, directory "data" and entry
                    // "x.pak" give "data\x.pak".
                    string relative = SafePatchPath.Relative(Path.Combine(directory, Path.GetFileName(entry)), false);
                    if (IsSystem(relative))
                    {
                        continue;
                    }
                    string full = SafePatchPath.ResolveLexically(canonicalRoot, relative);
                    if (protectedFiles.Contains(full))
                    {
                        continue;
                    }
                    FileAttributes attrs = File.GetAttributes(full);
                    bool isDir = (attrs & FileAttributes.Directory) != 0;
                    bool isLink = (attrs & FileAttributes.ReparsePoint) != 0;
                    // Only the root-level accountmanager.ini is kept; copies in subfolders are
                    // treated like any other file.
                    if (!isDir && relative.Equals("accountmanager.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Links are never descended into; only the link entry itself is queued.
                    if (isLink)
                    {
                        if (expected.Contains(relative) || ancestors.Contains(relative))
                        {
                            throw new InvalidDataException("Managed client path contains a link: " + relative);
                        }
                        deletions.Add(new Deletion(relative, isDir, true));
                    }
                    else if (isDir)
                    {
                        // Real directories are scanned but never queued, so folders emptied by
                        // cleanup remain.
                        pending.Push(relative);
                    }
                    else if (!expected.Contains(relative))
                    {
                        deletions.Add(new Deletion(relative, false, false));
                    }
                }
            }
            List<string> removed = new List<string>();
            foreach (Deletion deletion in deletions)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // The result is discarded; the call is made only for its checks on the parent
                    // path.
                    SafePatchPath.Resolve(canonicalRoot, Path.GetDirectoryName(deletion.Relative) ?? "");
                    string path = SafePatchPath.ResolveLexically(canonicalRoot, deletion.Relative);
                    FileAttributes attrs = File.GetAttributes(path);
                    bool isLink = (attrs & FileAttributes.ReparsePoint) != 0;
                    bool isDir = (attrs & FileAttributes.Directory) != 0;
                    // Aborts if an entry's link or directory kind differs from what the scan
                    // recorded.
                    if (isLink != deletion.IsLink || isDir != deletion.IsDirectory)
                    {
                        throw new IOException("Client path changed during cleanup.");
                    }
                    if (deletion.IsDirectory)
                    {
                        // Non-recursive, so a directory link is removed without touching its
                        // target's contents.
                        Directory.Delete(path, false);
                    }
                    else
                    {
                        File.Delete(path);
                    }
                    removed.Add(deletion.Relative);
                }
                catch (IOException ex)
                {
                    // Deletions already made stay done, and the removed list is lost when this
                    // throws.
                    throw new IOException("Не удалось удалить лишний файл: " + deletion.Relative, ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new IOException("Не удалось удалить лишний файл: " + deletion.Relative, ex);
                }
            }
            return removed;
        }

        /// <summary>
        /// Device prefixes and drive-relative forms are rejected. "C:foo" counts as rooted, but its
        /// root "C:" differs from the full path's root "C:\", so it fails. "\foo" fails the same
        /// way.
        /// </summary>
        private static bool IsAbsoluteRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root) ||
                root.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                root.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                return false;
            }
            try
            {
                return Path.IsPathRooted(root) &&
                    string.Equals(Path.GetPathRoot(root), Path.GetPathRoot(Path.GetFullPath(root)),
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (PathTooLongException)
            {
                return false;
            }
        }

        private static bool IsSystem(string relative)
        {
            // Only the first segment matters: "System-eu\l2.ini" yields "System-eu", and a
            // top-level file named "system" is skipped too.
            string first = relative.Split(Path.DirectorySeparatorChar)[0];
            foreach (string folder in SystemFolders)
            {
                if (first.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static HashSet<string> RuntimeFiles()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null entry assembly, as under a non-managed host, simply adds nothing.
            string exe = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(exe))
            {
                result.Add(Path.GetFullPath(exe));
            }
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (!string.IsNullOrEmpty(config))
            {
                result.Add(Path.GetFullPath(config));
            }
            return result;
        }

        /// <summary>
        /// Records an entry's kind at scan time so the delete pass can detect a swap.
        /// </summary>
        private sealed class Deletion
        {
            internal readonly string Relative;
            internal readonly bool IsDirectory;
            internal readonly bool IsLink;

            internal Deletion(string relative, bool isDirectory, bool isLink)
            {
                Relative = relative;
                IsDirectory = isDirectory;
                IsLink = isLink;
            }
        }
    }
}
