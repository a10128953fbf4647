/*
 * Exercises launcher-level jobs against a local HTTP server and a temp client root: the background
 * update check, the resources embedded in the launcher executable, and the staging of a
 * self-update package. Each test instance gets its own server and root, and Dispose removes both
 * along with the patch state recorded for that root.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Updater.DataContractModels;
using Updater.UtilsClasses;
using Xunit;

namespace Updater.Tests
{
    public sealed class LauncherJobsTests : IDisposable
    {
        private readonly LocalPatchServer _server = new LocalPatchServer();
        private readonly string _root = TempFolder.Create();

        public void Dispose()
        {
            _server.Dispose();
            TempFolder.Delete(_root);
            // The state file is also deleted on its own, so a state saved for this root cannot
            // outlive the test.
            File.Delete(LocalPatchState.GetStatePath(_root));
        }

        [Fact]
        public async Task BackgroundCheckOffersAnUpdateUntilTheManifestIsInstalled()
        {
            _server.Write("UpdateInfo.xml", Encoding.UTF8.GetBytes("<UpdateInfo><Version>3</Version><Folder Name=\"client\" /></UpdateInfo>"));
            // The first delegate downloads the manifest with no extra tries (the last argument
            // counts extra tries, as the failing-server test shows). The second says whether the
            // snapshot's hash is the one recorded as current.
            var monitor = new ClientUpdateMonitor(
                token => Task.Run(() => DownloadUtils.GetUpdateInfoSnapshot(_server.BaseUrl, token, 5000, 0), token),
                snapshot => LocalPatchState.IsCurrent(_root, snapshot.Sha256));

            await monitor.CheckAsync();
            // An offer is handed out only once: the second take returns false even though nothing
            // was installed.
            Assert.True(monitor.TakeUpdateOffer());
            Assert.False(monitor.TakeUpdateOffer());

            // Recording this same manifest as current makes the next check find nothing to offer.
            LocalPatchState.MarkCurrent(_root, _server.BaseUrl, DownloadUtils.GetUpdateInfoSnapshot(_server.BaseUrl, default(System.Threading.CancellationToken), 5000, 0));
            await monitor.CheckAsync();
            Assert.False(monitor.TakeUpdateOffer());
        }

        [Fact]
        public void LauncherExeCarriesTheSelfUpdaterAndTheLibrariesItLoads()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // Loads the built launcher from the test output folder to read its embedded resources.
            var launcher = Assembly.LoadFile(Path.Combine(folder, "Symeria.exe"));

            // The embedded self-updater must equal the copy in the output folder byte for byte.
            using (var stream = launcher.GetManifestResourceStream(LauncherSelfUpdateService.SelfUpdaterFileName))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, LauncherSelfUpdateService.SelfUpdaterFileName)), copy.ToArray());
            }
            Assert.NotNull(launcher.GetManifestResourceStream("System.IO.Hashing.dll"));
        }

        [Fact]
        public async Task LauncherPackageIsStagedUnderTheInstallFolderWhenItsHashMatches()
        {
            var package = Encoding.UTF8.GetBytes("launcher package");
            _server.Write("updater/Launcher_v4.zip", package);
            string sha;
            using (var hash = SHA256.Create())
            {
                // BitConverter.ToString gives upper-case hex pairs joined by dashes, so the
                // download has to accept that form of the SHA-256.
                sha = BitConverter.ToString(hash.ComputeHash(package));
            }
            var config = new UpdateConfig { UpdaterVersion = 4, SelfUpdatePath = _server.BaseUrl + "updater/", SelfUpdateFile = "Launcher_v4.zip", SelfUpdateSha256 = sha };

            var path = await LauncherSelfUpdateService.DownloadPackageAsync(config, _root, null);

            Assert.Equal(package, File.ReadAllBytes(path));
            // The package lands in a staging folder below the install root, whose name starts with
            // the version prefix v4_.
            Assert.StartsWith(Path.Combine(_root, ".selfupdate", "staging", "v4_"), path);
            Assert.True(LauncherSelfUpdateService.IsUpdateAvailable(config, 3));

            Directory.CreateDirectory(Path.Combine(_root, "mirror"));
            File.WriteAllBytes(Path.Combine(_root, "mirror", "Launcher_v4.zip"), package);
            // A file URI without a trailing slash works as a package source too.
            config.SelfUpdatePath = new Uri(Path.Combine(_root, "mirror")).AbsoluteUri;
            Assert.Equal(package, File.ReadAllBytes(await LauncherSelfUpdateService.DownloadPackageAsync(config, _root, null)));
        }
    }
}
