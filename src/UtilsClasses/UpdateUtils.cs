using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using Updater.DataContractModels;
using Updater.Models;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// The manifest-level steps of an update: flattening, target checks, local file checks and
    /// the final clean-up.
    /// </summary>
    public static class UpdateUtils
    {
        /// <summary>
        /// SavePath is filled in on the manifest's own FileModel objects, so later steps see the
        /// same instances. Only the outermost folder is skipped by name; a nested folder that
        /// happens to share the root's name is a real folder.
        /// </summary>
        public static List<FileModel> GetAllFileInfos(FolderModel folder, UpdateTypes type, string rootName)
        {
            List<FileModel> result = new List<FileModel>();
            Collect(folder, string.Equals(folder.Name, rootName, StringComparison.Ordinal) ? string.Empty : folder.Name, type, result);
            return result;
        }

        /// <summary>
        /// Names are joined as text and not checked here; ValidateManifestTargets and every later
        /// SafePatchPath call reject a bad one.
        /// </summary>
        private static void Collect(FolderModel folder, string savePath, UpdateTypes type, List<FileModel> result)
        {
            foreach (FileModel file in folder.Files)
            {
                if (type == UpdateTypes.Full || file.QuickUpdate)
                {
                    file.SavePath = savePath;
                    result.Add(file);
                }
            }
            foreach (FolderModel child in folder.Folders)
            {
                Collect(child, savePath.Length == 0 ? child.Name : savePath + Path.DirectorySeparatorChar + child.Name, type, result);
            }
        }

        /// <summary>
        /// Windows paths ignore case, so two entries differing only in case would overwrite each
        /// other. A file that is also another file's folder can never be installed.
        /// </summary>
        public static void ValidateManifestTargets(string root, IEnumerable<FileModel> files)
        {
            HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileModel file in files)
            {
                string relative = ClientFileCleanup.RelativePath(file);
                SafePatchPath.ResolveLexically(root, relative);
                if (!targets.Add(relative))
                {
                    throw new InvalidDataException("Duplicate patch target: " + relative);
                }
                for (string parent = Path.GetDirectoryName(relative); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                {
                    folders.Add(parent);
                }
            }
            foreach (string target in targets)
            {
                if (folders.Contains(target))
                {
                    throw new InvalidDataException("Patch target is also a folder: " + target);
                }
            }
        }

        /// <summary>
        /// Adds the checks that need the disk, made before any file is written.
        /// </summary>
        public static void ValidateTargets(string root, IEnumerable<FileModel> files)
        {
            List<FileModel> list = files.ToList();
            ValidateManifestTargets(root, list);
            foreach (FileModel file in list)
            {
                string relative = ClientFileCleanup.RelativePath(file);
                if (Directory.Exists(SafePatchPath.Resolve(root, relative)))
                {
                    throw new InvalidDataException("Patch target is a folder on disk: " + relative);
                }
            }
        }

        /// <summary>
        /// Any failure to read the file counts as a broken file, which is then downloaded again;
        /// cancellation always propagates so a stopped check is not mistaken for a result.
        /// </summary>
        public static bool CheckFile(string root, FileModel file, UpdateTypes type, bool propagateExceptions, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                FileInfo info = new FileInfo(SafePatchPath.Resolve(root, ClientFileCleanup.RelativePath(file)));
                if (!info.Exists || info.Length != file.Size)
                {
                    return false;
                }
                if (type != UpdateTypes.Full || !file.CheckHash)
                {
                    return true;
                }
                using (FileStream stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return string.Equals(ComputeHash(stream, token), file.Hash, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) when (!propagateExceptions && !(ex is OperationCanceledException))
            {
                return false;
            }
        }

        /// <summary>
        /// The manifest's Hash format: xxHash64 with seed 0, as 16 lower-case hex digits. Read in
        /// chunks so a large file can be cancelled mid-way.
        /// </summary>
        internal static string ComputeHash(Stream stream, CancellationToken token)
        {
            XxHash64 hash = new XxHash64();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                hash.Append(new ReadOnlySpan<byte>(buffer, 0, read));
            }
            return hash.GetCurrentHashAsUInt64().ToString("x16");
        }

        /// <summary>
        /// Only a full manifest describes the whole client; cleaning against a partial list would
        /// delete installed files.
        /// </summary>
        public static List<string> CleanExtraFiles(FolderModel folder, string root, IEnumerable<FileModel> files, UpdateTypes type, CancellationToken token)
        {
            if (type != UpdateTypes.Full)
            {
                return new List<string>();
            }
            return ClientFileCleanup.Clean(root,
                new HashSet<string>(files.Select(ClientFileCleanup.RelativePath), StringComparer.OrdinalIgnoreCase), token);
        }
    }
}
