using System;
using System.Diagnostics;
using System.IO;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Files of a running client are locked or in use, so updates and clean-up wait until it is
    /// closed.
    /// </summary>
    public static class GameClientActivity
    {
        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;

        /// <summary>
        /// The launcher itself runs from the client root, so the current process is skipped.
        /// Processes whose module cannot be read (other users, system processes, already exited)
        /// are ignored.
        /// </summary>
        public static bool IsRunning(string root)
        {
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int self;
            using (Process current = Process.GetCurrentProcess())
            {
                self = current.Id;
            }
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id != self &&
                            Path.GetFullPath(process.MainModule.FileName).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Wrapped exceptions count too, since a file error may arrive inside another one. The
        /// Win32 error code is the low word of the HResult.
        /// </summary>
        public static bool IsSharingViolation(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                int code = current.HResult & 0xFFFF;
                if (current is IOException && (code == ErrorSharingViolation || code == ErrorLockViolation))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
