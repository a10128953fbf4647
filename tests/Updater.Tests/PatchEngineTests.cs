/*
 * Tests the patch engine end to end against a local server. Each file is published as a zip at
 * patch/<path>.zip, the manifest is serialized and parsed as the launcher would receive it, and
 * files are installed into a temp client root. The helpers at the end write and read client files
 * and build entries whose Hash uses the same xxHash64 hex format as UpdateUtils.ComputeHash.
 * UpdateIncrementally chains baseline resolution, planning, partial progress, the runner and the
 * commit in that order, so a test can run several updates in sequence and count requests per file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Updater.DataContractModels;
using Updater.Models;
using Updater.UtilsClasses;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Each test gets its own client root, so the patch state LocalPatchState keys by root path
    /// never leaks between tests.
    /// </summary>
    public sealed class PatchEngineTests : IDisposable
    {
        private readonly LocalPatchServer _server = new LocalPatchServer();
        private readonly string _root = TempFolder.Create();
        /// <summary>
        /// _outside is a second temp folder that the link tests point into, to check that nothing
        /// outside the root is touched.
        /// </summary>
        private readonly string _outside = TempFolder.Create();

        private string PatchUrl => _server.BaseUrl + "patch";

        public void Dispose()
        {
            _server.Dispose();
            TempFolder.Delete(_root);
            TempFolder.Delete(_outside);
            string state = LocalPatchState.GetStatePath(_root);
            // Besides the state file, its .pending.xml and .verified.xml companions are removed,
            // so no progress or verification data outlives the test.
            foreach (string path in new[] { state, state + ".pending.xml", state + ".verified.xml" })
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void ManifestInstallsIntoEmptyFolder()
        {
            FileModel[] files = Files(Manifest(("System-ru/L2.exe", "exe"), ("readme.txt", "hello"), ("maps/a/b.dat", "map data")));
            var installed = new ConcurrentBag<FileModel>();
            var reports = new ConcurrentBag<int>();
            long bytes = 0;

            // The done/total callback, the byte counter and the installed callback are the ones
            // observed. Byte counts may arrive from several threads, hence Interlocked.
            PatchUpdateRunner.Run(files, _root, PatchUrl, 2, CancellationToken.None, _ => { },
                (done, total) => { Assert.Equal(3, total); reports.Add(done); }, count => Interlocked.Add(ref bytes, count), _ => { }, installed.Add);

            Assert.Equal("exe", ReadLocal("System-ru/L2.exe"));
            Assert.Equal("hello", ReadLocal("readme.txt"));
            Assert.Equal("map data", ReadLocal("maps/a/b.dat"));
            // Every manifest entry is reported as installed exactly once.
            Assert.Equal(files.OrderBy(f => f.Name), installed.OrderBy(f => f.Name));
            // Progress reports a total of 3 every time, and the highest done count reaches it.
            Assert.Equal(3, reports.Max());
            Assert.True(bytes > 0);
        }

        [Fact]
        public void CheckFileFindsChangedAndMissingFiles()
        {
            FileModel file = Local("data/a.txt", "original");
            Assert.True(UpdateUtils.CheckFile(_root, file, UpdateTypes.Full, false, CancellationToken.None));

            // The new text has the same length, so the size alone cannot tell the two apart.
            WriteLocal("data/a.txt", "ORIGINAL");
            Assert.False(UpdateUtils.CheckFile(_root, file, UpdateTypes.Full, false, CancellationToken.None));
            // Only a full check reads the body; other types trust the size.
            Assert.True(UpdateUtils.CheckFile(_root, file, UpdateTypes.Incremental, false, CancellationToken.None));

            File.Delete(Path.Combine(_root, "data", "a.txt"));
            Assert.False(UpdateUtils.CheckFile(_root, file, UpdateTypes.Full, false, CancellationToken.None));
        }

        [Fact]
        public void SecondInstallDownloadsOnlyWhatThePlanNeeds()
        {
            var v1 = Manifest(("System-ru/L2.exe", "exe"), ("a.txt", "one"), ("data/b.txt", "two"), ("data/c.txt", "three"));
            // On an empty root with no saved state, all 4 files are downloaded.
            Assert.Equal(4, UpdateIncrementally(v1).Length);

            // An earlier run was stopped while c.txt was being rewritten.
            var interrupted = new PartialPatchProgress(_root, LocalPatchState.BaselineRevision(_root, v1));
            // c.txt is marked as being downloaded but never as installed, so the next plan cannot
            // trust it even though its content is unchanged.
            interrupted.PrepareDownloads(Files(v1).Where(f => f.Name == "c.txt"));

            var v2 = Manifest(("System-ru/L2.exe", "exe"), ("a.txt", "one"), ("data/b.txt", "two, changed"), ("data/c.txt", "three"));
            FileModel[] needed = UpdateIncrementally(v2);

            // b.txt is needed because its content changed, and c.txt because of the unfinished
            // download. The two unchanged files are not requested again.
            Assert.Equal(new[] { "b.txt", "c.txt" }, needed.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(1, _server.Count("patch/a.txt.zip"));
            Assert.Equal(1, _server.Count("patch/System-ru/L2.exe.zip"));
            Assert.Equal(2, _server.Count("patch/data/b.txt.zip"));
            Assert.Equal(2, _server.Count("patch/data/c.txt.zip"));
            Assert.Equal("two, changed", ReadLocal("data/b.txt"));
            // Once v2 is committed, a repeat run needs nothing.
            Assert.Empty(UpdateIncrementally(v2));
        }

        [Fact]
        public void InstalledFolderWithoutPatchStateNeedsBaseline()
        {
            WriteLocal("System-ru/L2.exe", "exe");
            var snapshot = Manifest(("System-ru/L2.exe", "exe"));
            // Without a saved state there is no baseline to fetch, so the fetch delegate must not
            // be called and the result is null.
            PatchManifestSnapshot trusted = IncrementalPatchPlan.ResolveBaseline(_root, snapshot, PatchUrl, CancellationToken.None,
                (url, token) => throw new InvalidOperationException("no fetch without a state"));
            Assert.Null(trusted);

            var progress = new PartialPatchProgress(_root, LocalPatchState.BaselineRevision(_root, null));
            // A folder whose start file already exists but that has no trusted baseline cannot be
            // planned incrementally.
            Assert.Throws<PatchBaselineUnavailableException>(() =>
                IncrementalPatchPlan.Build(_root, Files(snapshot), null, progress, startFileExists: true));
        }

        [Fact]
        public void BaselineIsTrustedOnlyWithTheStateHash()
        {
            var installed = Manifest(("a.txt", "one"));
            var current = Manifest(("a.txt", "two"));
            // A state written without manifest bytes names its manifest by hash only.
            LocalPatchState.MarkCurrent(_root, 1, PatchUrl, installed.Sha256);
            string fetchedFrom = null;

            // The fetch goes to the patch URL saved in the state, not to the "unused" argument.
            // The fetched manifest is trusted because its hash equals the saved one.
            Assert.Same(installed, IncrementalPatchPlan.ResolveBaseline(_root, current, "unused", CancellationToken.None,
                (url, token) => { fetchedFrom = url; return installed; }));
            Assert.Equal(PatchUrl, fetchedFrom);
            // A fetched manifest with a different hash, or a failed fetch, leaves no trusted
            // baseline.
            Assert.Throws<PatchBaselineUnavailableException>(() => IncrementalPatchPlan.ResolveBaseline(_root, current, PatchUrl,
                CancellationToken.None, (url, token) => current));
            Assert.Throws<PatchBaselineUnavailableException>(() => IncrementalPatchPlan.ResolveBaseline(_root, current, PatchUrl,
                CancellationToken.None, (url, token) => throw new HttpRequestException("offline")));

            // Once the full manifest is saved with the state, it serves as the baseline without
            // any fetch.
            LocalPatchState.MarkCurrent(_root, PatchUrl, installed);
            Assert.Equal(installed.Sha256, IncrementalPatchPlan.ResolveBaseline(_root, current, PatchUrl, CancellationToken.None,
                (url, token) => throw new InvalidOperationException("the saved manifest is enough")).Sha256);
        }

        [Fact]
        public void CleanupRemovesExtraFilesAndKeepsProtectedOnes()
        {
            var files = new List<FileModel> { Local("System-ru/L2.exe", "exe"), Local("data/a.txt", "a") };
            WriteLocal("data/old.txt", "stale");
            WriteLocal("sub/accountmanager.ini", "nested copy");
            WriteLocal("accountmanager.ini", "accounts");
            WriteLocal("System-ru/user.ini", "settings");
            WriteLocal("system/extra.dat", "kept");

            List<string> removed = UpdateUtils.CleanExtraFiles(null, _root, files, UpdateTypes.Full, CancellationToken.None);

            // Only the extra data/old.txt and the nested accountmanager.ini copy are removed. The
            // same name at the root, System-ru/user.ini and system/extra.dat are kept.
            Assert.Equal(new[] { Rel("data/old.txt"), Rel("sub/accountmanager.ini") }, removed.OrderBy(p => p));
            Assert.False(File.Exists(Path.Combine(_root, "data", "old.txt")));
            Assert.True(File.Exists(Path.Combine(_root, "accountmanager.ini")));
            Assert.True(File.Exists(Path.Combine(_root, "System-ru", "user.ini")));
            Assert.True(File.Exists(Path.Combine(_root, "system", "extra.dat")));
            Assert.Equal("a", ReadLocal("data/a.txt"));
            WriteLocal("data/old.txt", "stale");
            // An incremental manifest lists only part of the client, so cleaning removes nothing
            // even with the stale file back in place.
            Assert.Empty(UpdateUtils.CleanExtraFiles(null, _root, files, UpdateTypes.Incremental, CancellationToken.None));
        }

        [Fact]
        public void CleanupRefusesManifestWithoutStartFile()
        {
            var files = new List<FileModel> { Local("data/a.txt", "a") };
            WriteLocal("System-ru/L2.exe", "exe");
            WriteLocal("data/old.txt", "stale");

            // The manifest lacks the start file that exists on disk, so cleaning throws and
            // deletes nothing.
            Assert.Throws<InvalidDataException>(() => UpdateUtils.CleanExtraFiles(null, _root, files, UpdateTypes.Full, CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(_root, "data", "old.txt")));
        }

        [Fact]
        public void CleanupRefusesLinkAtManagedPath()
        {
            var files = new List<FileModel> { Local("System-ru/L2.exe", "exe"), Local("data/a.txt", "a") };
            Directory.Delete(Path.Combine(_root, "data"), true);
            File.WriteAllText(Path.Combine(_outside, "a.txt"), "outside");
            File.WriteAllText(Path.Combine(_outside, "keep.txt"), "outside");
            // data, a folder the manifest manages, is replaced by a symbolic link to _outside.
            // Cleaning must throw and leave keep.txt there untouched.
            Link(_outside, Path.Combine(_root, "data"));

            Assert.Throws<InvalidDataException>(() => UpdateUtils.CleanExtraFiles(null, _root, files, UpdateTypes.Full, CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(_outside, "keep.txt")));
        }

        /// <summary>
        /// Each case breaks a segment rule: a ".." or "." segment; an empty first segment from a
        /// leading separator or UNC prefix; a colon from a drive or stream; an empty segment from a
        /// double separator; or a blank path while allowEmpty is false.
        /// </summary>
        [Theory]
        [InlineData("..")]
        [InlineData("data/../../x")]
        [InlineData("./a")]
        [InlineData("/etc/passwd")]
        [InlineData(@"\\server\share\a")]
        [InlineData(@"C:\Windows\a")]
        [InlineData("a.txt:stream")]
        [InlineData("a//b")]
        [InlineData(" ")]
        public void SafePatchPathRejectsUnsafePaths(string path)
        {
            Assert.Throws<InvalidDataException>(() => SafePatchPath.Relative(path, false));
        }

        [Fact]
        public void SafePatchPathNormalizesAndRefusesLinks()
        {
            // Both separators are accepted and joined with the platform separator.
            Assert.Equal(Rel("a/b/c.txt"), SafePatchPath.Relative(@"a\b/c.txt", false));
            Assert.Equal("", SafePatchPath.Relative(" ", true));
            Assert.Equal(Path.GetFullPath(_root), SafePatchPath.Resolve(_root, ""));
            Assert.Throws<InvalidDataException>(() => SafePatchPath.FileName("a/b"));

            Link(_outside, Path.Combine(_root, "linked"));
            // The lexical check lets a path through the link because it reads only text. Resolve
            // looks at the disk and rejects both the path below the link and the link itself.
            Assert.Equal(Path.Combine(_root, "linked", "x.txt"), SafePatchPath.ResolveLexically(_root, "linked/x.txt"));
            Assert.Throws<InvalidDataException>(() => SafePatchPath.Resolve(_root, "linked/x.txt"));
            Assert.Throws<InvalidDataException>(() => SafePatchPath.Resolve(_root, "linked"));
        }

        [Fact]
        public void FailedDownloadThrowsAfterRetriesAndKeepsOldFile()
        {
            WriteLocal("data/a.txt", "old");
            FileModel[] files = Files(Manifest(("data/a.txt", "new content")));
            // The server answers 500 for this zip. PatchUrl gets a trailing slash here, and still
            // maps to the same server path.
            _server.Failing["patch/data/a.txt.zip"] = true;
            var installed = new List<FileModel>();

            Assert.Throws<HttpRequestException>(() => PatchUpdateRunner.Run(files, _root, PatchUrl + "/", 4, CancellationToken.None,
                _ => { }, (done, total) => { }, _ => { }, _ => { }, installed.Add));

            // There are three requests before the error is thrown. No file is reported installed,
            // the old text stays, and no temporary file is left beside it.
            Assert.Equal(3, _server.Count("patch/data/a.txt.zip"));
            Assert.Empty(installed);
            Assert.Equal("old", ReadLocal("data/a.txt"));
            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(Path.Combine(_root, "data")).Select(Path.GetFileName));
        }

        [Fact]
        public void CancelledRunThrowsOperationCanceled()
        {
            FileModel[] files = Files(Manifest(("a.txt", "one")));
            using (var cancel = new CancellationTokenSource())
            {
                cancel.Cancel();
                // The token is cancelled before the run, so the run throws and a.txt is never
                // written.
                Assert.ThrowsAny<OperationCanceledException>(() => PatchUpdateRunner.Run(files, _root, PatchUrl, 1, cancel.Token,
                    _ => { }, (done, total) => { }, _ => { }, _ => { }, _ => { }));
            }
            Assert.False(File.Exists(Path.Combine(_root, "a.txt")));
        }

        [Fact]
        public void ManifestValidationRejectsConflictingTargets()
        {
            // Paths that differ only in case count as duplicates.
            Assert.Throws<InvalidDataException>(() => UpdateUtils.ValidateManifestTargets(_root,
                new[] { Model("Data", "a.txt"), Model("data", "A.TXT") }));
            // maps is a file at the root and also the folder of maps/b.dat.
            Assert.Throws<InvalidDataException>(() => UpdateUtils.ValidateManifestTargets(_root,
                new[] { Model("", "maps"), Model("maps", "b.dat") }));
            // A ".." folder name leaves the root and is rejected by the lexical check.
            Assert.Throws<InvalidDataException>(() => UpdateUtils.ValidateManifestTargets(_root,
                new[] { Model("..", "a.txt") }));
            UpdateUtils.ValidateManifestTargets(_root, new[] { Model("data", "a.txt"), Model("data", "b.txt") });

            // A folder already on disk where data/a.txt should go fails only the disk-aware
            // ValidateTargets.
            Directory.CreateDirectory(Path.Combine(_root, "data", "a.txt"));
            Assert.Throws<InvalidDataException>(() => UpdateUtils.ValidateTargets(_root, new[] { Model("data", "a.txt") }));
        }

        [Fact]
        public void FlatteningDropsRootNameAndFiltersQuickUpdate()
        {
            var root = new FolderModel { Name = "Client" };
            root.Files.Add(new FileModel { Name = "a.txt", QuickUpdate = true });
            var system = new FolderModel { Name = "System-ru" };
            system.Files.Add(new FileModel { Name = "L2.exe" });
            var nested = new FolderModel { Name = "Client" };
            nested.Files.Add(new FileModel { Name = "b.txt", QuickUpdate = true });
            system.Folders.Add(nested);
            root.Folders.Add(system);

            List<FileModel> full = UpdateUtils.GetAllFileInfos(root, UpdateTypes.Full, "Client");
            List<FileModel> quick = UpdateUtils.GetAllFileInfos(root, UpdateTypes.Incremental, "Client");

            // The root folder's own name is dropped, giving "", but a nested folder of the same
            // name stays in the path. A folder's files come before those of its subfolders.
            Assert.Equal(new[] { "", "System-ru", Rel("System-ru/Client") }, full.Select(f => f.SavePath));
            // A non-full type keeps only the entries marked QuickUpdate.
            Assert.Equal(new[] { "a.txt", "b.txt" }, quick.Select(f => f.Name));
        }

        [Fact]
        public void VerificationCacheAcceptsUntilFileChanges()
        {
            FileModel file = Local("data/a.txt", "content");
            FileVerificationCache cache = FileVerificationCache.Load(_root);
            // A freshly loaded cache accepts nothing until the file is marked valid and the cache
            // saved.
            Assert.False(cache.TryAccept(_root, file));
            cache.MarkValid(_root, file);
            cache.Save();

            cache = FileVerificationCache.Load(_root);
            Assert.True(cache.TryAccept(_root, file));
            // An entry naming another hash for the same file is not accepted.
            Assert.False(cache.TryAccept(_root, Model("data", "a.txt", file.Size, "0000000000000000")));

            string path = Path.Combine(_root, "data", "a.txt");
            WriteLocal("data/a.txt", "CONTENT");
            // The rewrite keeps the length. The write time is moved forward so the change cannot
            // hide behind an unchanged timestamp.
            File.SetLastWriteTimeUtc(path, File.GetLastWriteTimeUtc(path).AddSeconds(5));
            Assert.False(cache.TryAccept(_root, file));
        }

        [Theory]
        [InlineData(unchecked((int)0x80070020), false, true)]
        [InlineData(unchecked((int)0x80070021), true, true)]
        [InlineData(unchecked((int)0x80070005), false, false)]
        public void SharingViolationIsRecognisedThroughWrappers(int hresult, bool wrapped, bool expected)
        {
            Exception error = new IOException("locked", hresult);
            if (wrapped)
            {
                error = new InvalidOperationException("outer", error);
            }
            Assert.Equal(expected, GameClientActivity.IsSharingViolation(error));
        }

        /// <summary>
        /// The way MainWindow.UpdateIncrementally joins the planner, the receipts, the runner and
        /// the commit.
        /// </summary>
        private FileModel[] UpdateIncrementally(PatchManifestSnapshot snapshot)
        {
            FileModel[] files = Files(snapshot);
            // A state that names its manifest by hash alone is resolved by downloading that
            // manifest again.
            PatchManifestSnapshot trusted = IncrementalPatchPlan.ResolveBaseline(_root, snapshot, PatchUrl, CancellationToken.None,
                (url, token) => DownloadUtils.GetUpdateInfoSnapshot(url, token));
            var progress = new PartialPatchProgress(_root, LocalPatchState.BaselineRevision(_root, trusted));
            // Whether the start file exists decides if a missing baseline is an error.
            bool exists = File.Exists(SafePatchPath.Resolve(_root, "System-ru/L2.exe"));
            FileModel[] needed = IncrementalPatchPlan.Build(_root, files, trusted, progress, exists);
            // Files are marked before the run, so an interruption leaves them recorded as
            // unfinished for the next plan.
            progress.PrepareDownloads(needed);
            try
            {
                if (needed.Any())
                {
                    PatchUpdateRunner.Run(needed, _root, PatchUrl, 2, CancellationToken.None, _ => { }, (done, total) => { }, _ => { }, _ => { },
                        progress.MarkInstalled);
                }
            }
            finally
            {
                // Progress is saved even when the run throws, keeping the record of what was
                // installed.
                progress.Save();
            }
            // The new manifest becomes current only after the run succeeds, and the partial
            // progress is cleared only after that commit.
            LocalPatchState.MarkCurrent(_root, PatchUrl, snapshot);
            progress.ClearAfterCommit();
            return needed;
        }

        /// <summary>
        /// Publishes each file zipped on the server and returns the manifest as the launcher would
        /// download it.
        /// </summary>
        private PatchManifestSnapshot Manifest(params (string Path, string Text)[] entries)
        {
            var root = new FolderModel { Name = "Client" };
            foreach (var entry in entries)
            {
                // The last segment is the file name; the segments before it are folders, created
                // on first use and shared by later entries.
                string[] segments = entry.Path.Split('/');
                FolderModel folder = root;
                foreach (string name in segments.Take(segments.Length - 1))
                {
                    FolderModel child = folder.Folders.FirstOrDefault(f => f.Name == name);
                    if (child == null)
                    {
                        folder.Folders.Add(child = new FolderModel { Name = name });
                    }
                    folder = child;
                }
                byte[] data = Encoding.UTF8.GetBytes(entry.Text);
                folder.Files.Add(new FileModel { Name = segments.Last(), Size = data.Length, Hash = Hash(data), CheckHash = true });
                using (var memory = new MemoryStream())
                {
                    // Each file is zipped as one entry named after the file. The archive is
                    // disposed before ToArray so the zip is complete, and leaveOpen keeps the
                    // memory stream usable.
                    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    using (Stream stream = zip.CreateEntry(segments.Last()).Open())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    _server.Write("patch/" + entry.Path + ".zip", memory.ToArray());
                }
            }
            using (var xml = new MemoryStream())
            {
                // The model is serialized and parsed back, so the snapshot's bytes and Sha256 come
                // from real XML, as after a download.
                new XmlSerializer(typeof(UpdateInfoModel)).Serialize(xml, new UpdateInfoModel { Version = 1, PatchBaseUrl = PatchUrl, Folder = root });
                return PatchManifestSnapshot.Parse(xml.ToArray());
            }
        }

        private static FileModel[] Files(PatchManifestSnapshot snapshot)
        {
            // Flattens the whole manifest, dropping the root folder's own name.
            return UpdateUtils.GetAllFileInfos(snapshot.Model.Folder, UpdateTypes.Full, snapshot.Model.Folder.Name).ToArray();
        }

        private static FileModel Model(string savePath, string name, long size = 1, string hash = "0000000000000000")
        {
            return new FileModel { SavePath = savePath, Name = name, Size = size, Hash = hash, CheckHash = true };
        }

        /// <summary>
        /// Writes a file into the client and returns its manifest entry.
        /// </summary>
        private FileModel Local(string path, string text)
        {
            byte[] data = WriteLocal(path, text);
            // For a file at the root, GetDirectoryName gives an empty string, which is the
            // SavePath of the root.
            string folder = Path.GetDirectoryName(Rel(path));
            return Model(folder, Path.GetFileName(path), data.Length, Hash(data));
        }

        private byte[] WriteLocal(string path, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            string full = Path.Combine(_root, Rel(path));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
            return data;
        }

        private string ReadLocal(string path)
        {
            return File.ReadAllText(Path.Combine(_root, Rel(path)));
        }

        private static string Rel(string path)
        {
            return path.Replace('/', Path.DirectorySeparatorChar);
        }

        private static string Hash(byte[] data)
        {
            // Matches UpdateUtils.ComputeHash, so CheckFile compares equal strings for an
            // unchanged file.
            return XxHash64.HashToUInt64(data).ToString("x16");
        }

        private static void Link(string target, string link)
        {
            // Creates a symbolic link with the ln tool and fails the test if ln exits with an
            // error.
            using (Process process = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
