using System;
using System.IO;

namespace Updater
{
    /// <summary>
    /// Folder rules that need no WPF type, kept apart so the engine's tests compile them too.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// A drive root, Windows, Program Files and anything inside them, and the profile,
        /// Desktop and Documents folders themselves. Cleanup deletes unlisted files, so none of
        /// these may ever be the client root.
        /// </summary>
        internal static bool IsUnsafeGameDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return true;
            var full = Path.GetFullPath(path);
            if (PathsEqual(full, Path.GetPathRoot(full))) return true;
            // Read from the environment, which names both Program Files folders on 64-bit
            // Windows whichever bitness this process has.
            foreach (var variable in new[] { "SystemRoot", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" })
            {
                var system = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrWhiteSpace(system) && (PathsEqual(full, system) || IsInside(full, system))) return true;
            }
            foreach (var folder in new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.Personal })
            {
                var personal = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(personal) && PathsEqual(full, personal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares full paths, ignoring case and trailing separators.
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            return string.Equals(TrimPath(a), TrimPath(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInside(string path, string folder)
        {
            return TrimPath(path).StartsWith(TrimPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string TrimPath(string path)
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length < root.Length ? root : trimmed;
        }
    }
}
