/*
 * Checks which folders the launcher refuses as a game directory. SystemRoot and ProgramFiles point
 * at fresh temp folders during the test, so the system and program folders can be probed without
 * touching the real ones. Both variables are restored in the finally block because environment
 * variables are shared by the whole process.
 */
using System;
using System.IO;
using Xunit;

namespace Updater.Tests
{
    public class GameDirectoryTests
    {
        [Fact]
        public void RefusesDriveRootSystemAndProfileFoldersButAcceptsAFolderInDocuments()
        {
            var windows = TempFolder.Create();
            var programFiles = TempFolder.Create();
            var oldWindows = Environment.GetEnvironmentVariable("SystemRoot");
            var oldProgramFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            Environment.SetEnvironmentVariable("SystemRoot", windows);
            // ProgramFiles is set with a trailing separator, while the checks below pass it
            // without one, so the comparison has to ignore that difference.
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles + Path.DirectorySeparatorChar);
            try
            {
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                Assert.True(MainWindow.IsUnsafeGameDirectory(Path.GetPathRoot(windows)));
                Assert.True(MainWindow.IsUnsafeGameDirectory(windows.ToUpperInvariant() + Path.DirectorySeparatorChar));
                Assert.True(MainWindow.IsUnsafeGameDirectory(Path.Combine(windows, "System32")));
                Assert.True(MainWindow.IsUnsafeGameDirectory(programFiles));
                Assert.True(MainWindow.IsUnsafeGameDirectory(Path.Combine(programFiles, "Game", "Client")));
                Assert.True(MainWindow.IsUnsafeGameDirectory(documents));
                Assert.True(MainWindow.IsUnsafeGameDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
                Assert.False(MainWindow.IsUnsafeGameDirectory(Path.Combine(documents, "Games", "Client")));
                // windows + "Games" is a sibling whose name merely begins with the system folder's
                // path. Matching must stop at folder boundaries rather than compare raw text
                // prefixes.
                Assert.False(MainWindow.IsUnsafeGameDirectory(windows + "Games"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SystemRoot", oldWindows);
                Environment.SetEnvironmentVariable("ProgramFiles", oldProgramFiles);
                TempFolder.Delete(windows);
                TempFolder.Delete(programFiles);
            }
        }
    }
}
