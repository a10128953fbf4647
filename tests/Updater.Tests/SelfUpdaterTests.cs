/*
 * Tests the self-updater by running its built executable under Mono against a temporary install
 * folder, then checking the files, the backup and the restart. The constructor builds a folder
 * with an old launcher, an old data file and an executable restart script. Each test writes a
 * package into the staging folder and runs the updater with a process id to wait for, then asserts
 * on the target. The restart script writes its marker after the updater may already have returned,
 * so tests poll for it. Dispose deletes the whole temporary root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Updater.UtilsClasses;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Runs the built self-updater under Mono as the launcher starts it, against an install folder
    /// whose restart program is a shell script that leaves a marker file in the folder.
    /// </summary>
    public sealed class SelfUpdaterTests : IDisposable
    {
        private const string Launcher = "Symeria.exe";
        private const string Restart = "restart.sh";
        private const string Marker = "restarted.txt";
        private readonly string _root = TempFolder.Create();
        private readonly string _target;
        private readonly string _staging;

        public SelfUpdaterTests()
        {
            _target = Path.Combine(_root, "game");
            // Staging sits under the target's .selfupdate folder, which Snapshot leaves out, so
            // writing a package there does not change a snapshot comparison.
            _staging = Path.Combine(_target, ".selfupdate", "staging", "v2_20240101000000");
            Directory.CreateDirectory(_staging);
            Directory.CreateDirectory(Path.Combine(_target, "data"));
            File.WriteAllText(Path.Combine(_target, Launcher), "old launcher");
            File.WriteAllText(Path.Combine(_target, "data", "client.ini"), "old data");
            // The marker path is relative, so the file lands in the restart program's working
            // directory, which WaitForMarker expects to be the target.
            File.WriteAllText(Path.Combine(_target, Restart), "#!/bin/sh\necho restarted > " + Marker + "\n");
            // The script must be executable so the updater can start it directly as a program.
            RunToEnd(Start("chmod", "+x " + Quote(Path.Combine(_target, Restart))));
        }

        public void Dispose()
        {
            TempFolder.Delete(_root);
        }

        [Fact]
        public void ZipPackageReplacesFilesAfterTheProcessEndsKeepsABackupAndRestarts()
        {
            var package = WriteZip(
                Tuple.Create(Launcher, "new launcher"),
                Tuple.Create("data/client.ini", "new data"),
                Tuple.Create("data/added/new.txt", "added"));

            // The shell sleeps a second and then copies the launcher into seen.txt; its pid goes
            // to the updater, so seen.txt reading "old launcher" shows files were replaced only
            // after it ended.
            using (var launcher = Start("sh", "-c \"sleep 1; cat " + Launcher + " > seen.txt\""))
            {
                Assert.Equal(0, RunUpdater(package, launcher.Id));
                Assert.True(launcher.HasExited);
            }

            Assert.Equal("old launcher", Read("seen.txt"));
            Assert.Equal("new launcher", Read(Launcher));
            Assert.Equal("new data", Read("data/client.ini"));
            Assert.Equal("added", Read("data/added/new.txt"));
            // The backup keeps only files that existed before the update, so the newly added
            // folder must be absent from it.
            var backup = Assert.Single(Directory.GetDirectories(Path.Combine(_target, ".selfupdate", "backup")));
            Assert.Matches("^[0-9]{14}$", Path.GetFileName(backup));
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(backup, Launcher)));
            Assert.Equal("old data", File.ReadAllText(Path.Combine(backup, "data", "client.ini")));
            Assert.False(Directory.Exists(Path.Combine(backup, "data", "added")));
            WaitForMarker();
        }

        /// <summary>
        /// One entry escapes the target through "..", the other names a file "data" where a folder
        /// already exists; earlier entries, including new nested folders, must be undone and the
        /// restart must still run.
        /// </summary>
        [Theory]
        [InlineData("../outside.txt")]
        [InlineData("data")]
        public void PackageThatFailsToApplyLeavesTheTargetAsItWasAndRestarts(string failingEntry)
        {
            var before = Snapshot();
            var package = WriteZip(
                Tuple.Create(Launcher, "new launcher"),
                Tuple.Create("data/client.ini", "new data"),
                Tuple.Create("added/deep/new.txt", "added"),
                Tuple.Create(failingEntry, "bad"));

            // A pid of an already ended process lets the updater go on without waiting.
            Assert.NotEqual(0, RunUpdater(package, EndedProcessId()));

            WaitForMarker();
            // The restart adds the marker, so it is removed before comparing with the snapshot
            // taken before the run.
            File.Delete(Path.Combine(_target, Marker));
            Assert.Equal(before, Snapshot());
            Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        }

        [Fact]
        public void ExePackageReplacesTheLauncher()
        {
            // A package that is not a zip replaces the launcher alone, so the data file keeps its
            // old content.
            var package = Path.Combine(_staging, Launcher);
            File.WriteAllText(package, "new launcher exe");

            Assert.Equal(0, RunUpdater(package, EndedProcessId()));

            Assert.Equal("new launcher exe", Read(Launcher));
            Assert.Equal("old data", Read("data/client.ini"));
            WaitForMarker();
        }

        private int RunUpdater(string package, int processId)
        {
            // The updater executable is expected next to the test assembly.
            var updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LauncherSelfUpdateService.SelfUpdaterFileName);
            // Paths are quoted because a temporary folder may contain spaces.
            var arguments = string.Join(" ", Quote(updater),
                "--package", Quote(package),
                "--target", Quote(_target),
                "--launcher", Quote(Launcher),
                "--restart", Quote(Restart),
                "--pid", processId);
            using (var process = Start("mono", arguments))
            {
                return RunToEnd(process);
            }
        }

        private Process Start(string fileName, string arguments)
        {
            // Running in the target makes relative names such as seen.txt and the launcher resolve
            // there.
            return Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = _target,
                UseShellExecute = false
            });
        }

        private static int RunToEnd(Process process)
        {
            // A timeout of 90 seconds turns a hang into a failed assertion; ExitCode is read only
            // after the process has ended.
            Assert.True(process.WaitForExit(90000), "The process did not end.");
            return process.ExitCode;
        }

        private int EndedProcessId()
        {
            // "true" exits at once, so the returned id belongs to a process that is no longer
            // running.
            using (var process = Start("true", ""))
            {
                RunToEnd(process);
                return process.Id;
            }
        }

        private string WriteZip(params Tuple<string, string>[] entries)
        {
            var package = Path.Combine(_staging, "launcher.zip");
            using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    // Entry names go to CreateEntry as given, so "../" and slash-separated paths
                    // reach the updater unchanged.
                    using (var writer = new StreamWriter(archive.CreateEntry(entry.Item1).Open()))
                    {
                        writer.Write(entry.Item2);
                    }
                }
            }

            return package;
        }

        private string Read(string relative)
        {
            return File.ReadAllText(Path.Combine(_target, relative));
        }

        /// <summary>
        /// The restart program runs on after the updater ends, so its marker is awaited.
        /// </summary>
        private void WaitForMarker()
        {
            var marker = Path.Combine(_target, Marker);
            var waited = Stopwatch.StartNew();
            // Requiring the exact content "restarted\n" rejects a marker that is still being
            // written; the loop polls every 50 ms for up to 20 seconds.
            while (!(File.Exists(marker) && File.ReadAllText(marker) == "restarted\n"))
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), "The restart program did not run.");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Every folder and file of the target with its content, leaving out the updater's own
        /// .selfupdate folder.
        /// </summary>
        private string Snapshot()
        {
            var text = new StringBuilder();
            // Substring drops the target path and its separator, and ordinal ordering makes two
            // snapshots of the same tree equal strings.
            var entries = Directory.GetFileSystemEntries(_target, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(_target.Length + 1))
                .Where(relative => !relative.StartsWith(".selfupdate", StringComparison.Ordinal))
                .OrderBy(relative => relative, StringComparer.Ordinal);
            foreach (var relative in entries)
            {
                var path = Path.Combine(_target, relative);
                // Folders are listed as "<folder>" so an empty folder left behind, such as
                // added/deep, shows up as a difference.
                text.AppendLine(relative + ": " + (File.Exists(path) ? File.ReadAllText(path) : "<folder>"));
            }

            return text.ToString();
        }

        private static string Quote(string value)
        {
            // Embedded quotes are escaped with a backslash, so a"b becomes "a\"b".
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
