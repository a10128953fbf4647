using System;
using System.IO;
using System.Linq;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Paths from the manifest, the saved state and the config come from outside the launcher, so
    /// each one passes here before it reaches the disk. Every rejection is an InvalidDataException,
    /// which callers treat as bad patch data.
    /// </summary>
    public static class SafePatchPath
    {
        private static readonly char[] Separators = { '/', '\\' };

        /// <summary>
        /// Both separators count on every platform, because manifests are written on Windows and
        /// a backslash inside a name would otherwise hide a folder. A colon is rejected so neither
        /// a drive nor an NTFS stream can be named.
        /// </summary>
        private static readonly char[] InvalidNameChars =
            Path.GetInvalidFileNameChars().Concat(Separators).Concat(new[] { ':' }).Distinct().ToArray();

        /// <summary>
        /// Checking each segment as a file name rejects rooted and UNC paths too: they start with
        /// an empty segment or carry a colon.
        /// </summary>
        public static string Relative(string path, bool allowEmpty)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                if (allowEmpty)
                {
                    return string.Empty;
                }
                throw new InvalidDataException("Patch path is empty.");
            }
            string[] segments = path.Split(Separators);
            foreach (string segment in segments)
            {
                FileName(segment);
            }
            return string.Join(Path.DirectorySeparatorChar.ToString(), segments);
        }

        public static string FileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(InvalidNameChars) >= 0)
            {
                throw new InvalidDataException("Invalid patch path: " + name);
            }
            return name;
        }

        /// <summary>
        /// Decides from the text alone, for paths that may not exist yet.
        /// </summary>
        public static string ResolveLexically(string root, string relative)
        {
            string fullRoot = Path.GetFullPath(root);
            string normalized = Relative(relative, true);
            if (normalized.Length == 0)
            {
                return fullRoot;
            }
            string full = Path.GetFullPath(Path.Combine(fullRoot, normalized));
            string prefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Patch path leaves the client folder: " + relative);
            }
            return full;
        }

        /// <summary>
        /// A link or junction inside the client could send writes and deletes outside it, so every
        /// component that already exists below root is checked. The walk stops at the first
        /// missing component, since nothing below it exists either. Root itself may be a link.
        /// </summary>
        public static string Resolve(string root, string relative)
        {
            string full = ResolveLexically(root, relative);
            string current = ResolveLexically(root, string.Empty);
            foreach (string segment in Relative(relative, true).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, segment);
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(current);
                }
                catch (FileNotFoundException)
                {
                    break;
                }
                catch (DirectoryNotFoundException)
                {
                    break;
                }
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Client path contains a link: " + relative);
                }
            }
            return full;
        }
    }
}
