using System.IO;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Builds the manifest's folder tree before files are checked or downloaded, so empty
    /// folders the client expects exist too.
    /// </summary>
    public static class FolderUtils
    {
        /// <summary>
        /// The manifest's root folder is the client root itself, so its name is not a path
        /// segment. Each folder goes through SafePatchPath.Resolve, so nothing is created through
        /// a link.
        /// </summary>
        public static void CheckOrCreateFolders(FolderModel folder, string root)
        {
            Directory.CreateDirectory(SafePatchPath.Resolve(root, string.Empty));
            foreach (FolderModel child in folder.Folders)
            {
                Create(child, root, string.Empty);
            }
        }

        private static void Create(FolderModel folder, string root, string parent)
        {
            string relative = Path.Combine(parent, SafePatchPath.FileName(folder.Name));
            Directory.CreateDirectory(SafePatchPath.Resolve(root, relative));
            foreach (FolderModel child in folder.Folders)
            {
                Create(child, root, relative);
            }
        }
    }
}
