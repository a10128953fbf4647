using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace SelfUpdater
{
    /// <summary>
    /// Applies a downloaded launcher package to the install folder once the launcher has exited,
    /// and starts the launcher again. The launcher runs it from a staging copy, so this program's
    /// own file in the install folder can be replaced too.
    /// </summary>
    internal static class Program
    {
        private const string SelfUpdateDirectoryName = ".selfupdate";
        private const int ExitWaitMilliseconds = 60000;
        private const int PollMilliseconds = 100;

        /// <summary>
        /// The launcher is started again whatever happened to the update, so the player is never
        /// left without it; the exit code tells whether the package was applied.
        /// </summary>
        private static int Main(string[] args)
        {
            string target = null;
            string restart = null;
            var applied = false;
            try
            {
                var options = ParseArguments(args);
                target = Path.GetFullPath(Required(options, "target"));
                restart = Required(options, "restart");
                var package = Path.GetFullPath(Required(options, "package"));
                var launcher = Required(options, "launcher");
                WaitForExit(int.Parse(Required(options, "pid"), NumberStyles.None, CultureInfo.InvariantCulture));
                applied = Apply(package, target, launcher);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
            }

            var restarted = target != null && restart != null && Restart(target, restart);
            return applied && restarted ? 0 : 1;
        }

        /// <summary>
        /// Reads the "--name value" pairs that LauncherSelfUpdateService.BuildArguments writes.
        /// </summary>
        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 == args.Length)
                    throw new ArgumentException("Unexpected argument: " + args[i]);

                options[args[i].Substring(2)] = args[i + 1];
            }

            return options;
        }

        private static string Required(Dictionary<string, string> options, string name)
        {
            string value;
            if (!options.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Missing argument --" + name + ".");

            return value;
        }

        /// <summary>
        /// The launcher's files stay locked while it runs. A process that is already gone is
        /// fine, and after the wait the update goes ahead anyway: a file still locked fails the
        /// apply, which then restores the backup. HasExited is polled because Mono's WaitForExit
        /// returns at once for a process that is not its own child.
        /// </summary>
        private static void WaitForExit(int processId)
        {
            try
            {
                var waited = Stopwatch.StartNew();
                using (var process = Process.GetProcessById(processId))
                {
                    while (!process.HasExited && waited.ElapsedMilliseconds < ExitWaitMilliseconds)
                        Thread.Sleep(PollMilliseconds);
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
        }

        /// <summary>
        /// Any failure while applying puts the target back as it was before returning false.
        /// </summary>
        private static bool Apply(string package, string target, string launcher)
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var backup = new Backup(target, Path.Combine(target, SelfUpdateDirectoryName, "backup", stamp));
            try
            {
                var extension = Path.GetExtension(package);
                if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
                    ExtractZip(package, target, backup);
                else if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
                    WriteFile(ResolveInside(target, launcher), backup, path => File.Copy(package, path, true));
                else
                    throw new InvalidDataException("Unsupported package: " + package);

                return true;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Update failed: " + exception.Message);
                backup.Restore();
                return false;
            }
        }

        private static void ExtractZip(string package, string target, Backup backup)
        {
            using (var archive = ZipFile.OpenRead(package))
            {
                foreach (var entry in archive.Entries)
                {
                    var path = ResolveInside(target, entry.FullName);
                    if (entry.Name.Length == 0)
                        backup.CreateDirectory(path);
                    else
                        WriteFile(path, backup, destination => entry.ExtractToFile(destination, true));
                }
            }
        }

        /// <summary>
        /// Hidden and read-only files (the installed self-updater is hidden) can't be overwritten
        /// on Windows, so their attributes are cleared after the backup has kept them.
        /// </summary>
        private static void WriteFile(string path, Backup backup, Action<string> write)
        {
            backup.Save(path);
            backup.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);

            write(path);
        }

        /// <summary>
        /// Both '/' and '\' separate folders, as zips made on either system use them. A path that
        /// is rooted or climbs out of root throws, so nothing is written outside the target.
        /// </summary>
        private static string ResolveInside(string root, string relative)
        {
            var normalized = relative.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(root, normalized))
                .TrimEnd(Path.DirectorySeparatorChar);
            if (!path.StartsWith(WithSeparator(root), StringComparison.Ordinal))
                throw new InvalidDataException("Package entry leaves the target folder: " + relative);

            return path;
        }

        private static string WithSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + Path.DirectorySeparatorChar;
        }

        private static bool Restart(string target, string restart)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = ResolveInside(target, restart),
                    WorkingDirectory = target,
                    UseShellExecute = false
                };
                using (Process.Start(startInfo))
                {
                }

                return true;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Restart failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Remembers each file before the update first writes it and each folder the update
        /// creates, so a failed update can put the old files back and remove what it added.
        /// </summary>
        private sealed class Backup
        {
            private readonly string _targetPrefix;
            private readonly string _folder;
            private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
            private readonly List<SavedFile> _files = new List<SavedFile>();
            private readonly List<string> _createdDirectories = new List<string>();

            public Backup(string target, string folder)
            {
                _targetPrefix = WithSeparator(target);
                _folder = folder;
            }

            /// <summary>
            /// The copy keeps the file's path relative to the target. It gets normal attributes so
            /// the launcher's pruning of old backups can delete it; the original ones are put back
            /// on restore.
            /// </summary>
            public void Save(string path)
            {
                if (!_seen.Add(path))
                    return;

                if (!File.Exists(path))
                {
                    _files.Add(new SavedFile(path, null, FileAttributes.Normal));
                    return;
                }

                var copy = Path.Combine(_folder, path.Substring(_targetPrefix.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(path, copy, true);
                File.SetAttributes(copy, FileAttributes.Normal);
                _files.Add(new SavedFile(path, copy, File.GetAttributes(path)));
            }

            public void CreateDirectory(string path)
            {
                var missing = new Stack<string>();
                for (var directory = path; directory != null && !Directory.Exists(directory);
                    directory = Path.GetDirectoryName(directory))
                {
                    missing.Push(directory);
                }

                while (missing.Count > 0)
                {
                    var directory = missing.Pop();
                    Directory.CreateDirectory(directory);
                    _createdDirectories.Add(directory);
                }
            }

            /// <summary>
            /// Every file is tried even when one fails, to leave as little as possible changed.
            /// The backup is deleted only when all was restored, since it is then the only copy.
            /// </summary>
            public void Restore()
            {
                var complete = true;
                for (var i = _files.Count - 1; i >= 0; i--)
                    complete &= TryRun(_files[i].Restore);

                for (var i = _createdDirectories.Count - 1; i >= 0; i--)
                {
                    var directory = _createdDirectories[i];
                    complete &= TryRun(() => Directory.Delete(directory));
                }

                if (!complete)
                    throw new IOException("The backup could not be fully restored: " + _folder);

                if (Directory.Exists(_folder))
                    Directory.Delete(_folder, true);
            }

            private static bool TryRun(Action action)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("Restore failed: " + exception.Message);
                    return false;
                }
            }
        }

        private sealed class SavedFile
        {
            private readonly string _path;
            private readonly string _copy;
            private readonly FileAttributes _attributes;

            public SavedFile(string path, string copy, FileAttributes attributes)
            {
                _path = path;
                _copy = copy;
                _attributes = attributes;
            }

            /// <summary>
            /// A file without a copy did not exist before the update, so it is removed.
            /// </summary>
            public void Restore()
            {
                if (File.Exists(_path))
                    File.SetAttributes(_path, FileAttributes.Normal);

                if (_copy == null)
                {
                    if (File.Exists(_path))
                        File.Delete(_path);

                    return;
                }

                File.Copy(_copy, _path, true);
                File.SetAttributes(_path, _attributes);
            }
        }
    }
}
