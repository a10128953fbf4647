using System;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// An incremental update cannot tell which files are installed. The caller asks for one file
    /// verification instead of treating it as a failed update.
    /// </summary>
    public sealed class PatchBaselineUnavailableException : Exception
    {
        public PatchBaselineUnavailableException(string message) : base(message)
        {
        }

        public PatchBaselineUnavailableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
