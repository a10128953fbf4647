/*
 * Finds, downloads, checks and launches a newer launcher build, along with the helper executable
 * that installs it. IsUpdateAvailable compares versions. DownloadPackageAsync first prunes old
 * staging and backup folders. It then tries each package URI in turn: the configured source first,
 * then the public fallback, with duplicates skipped. Each download goes into a fresh staging
 * folder and must pass a SHA-256 check. StartSelfUpdater copies the helper executable into that
 * staging folder and starts it with the package path, target folder, launcher name and current
 * process id. The last installation folder is kept in a text file under local application data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    internal static class LauncherSelfUpdateService
    {
        private const string StateDirectoryName = "Symeria";
        private const string PublicSelfUpdatePath = "https://patch.example/game/updater/";
        private const string LauncherInstallDirectoryFileName = "launcher_install_dir.txt";
        public const string SelfUpdateDirectoryName = ".selfupdate";
        public const string SelfUpdaterFileName = "Symeria.SelfUpdater.exe";

        /// <summary>
        /// True only when a config exists and its updater version is strictly higher; an equal
        /// version is not an update.
        /// </summary>
        public static bool IsUpdateAvailable(UpdateConfig config, int currentVersion)
        {
            return config != null && config.UpdaterVersion > currentVersion;
        }

        /// <summary>
        /// Builds the package URI from SelfUpdatePath and an optional SelfUpdateFile. A non-file
        /// absolute URI is used as is when it already names a .zip or .exe and no file is given.
        /// Otherwise the file name is appended, defaulting to Symeria.exe. Everything else is
        /// treated as a local path and made absolute, a file: URI by its local path.
        /// </summary>
        public static Uri ResolvePackageUri(UpdateConfig config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            var selfUpdatePath = (config.SelfUpdatePath ?? string.Empty).Trim();
            var selfUpdateFile = (config.SelfUpdateFile ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(selfUpdatePath))
                throw new InvalidOperationException("SelfUpdatePath is empty.");

            Uri root;
            // Only non-file absolute URIs take the remote branch. A plain drive path can also
            // parse as a file URI, so it falls through to the local branch below.
            if (Uri.TryCreate(selfUpdatePath, UriKind.Absolute, out root) && root.Scheme != Uri.UriSchemeFile)
            {
                // The last segment of the URI path decides whether the URI already names the
                // package or names a folder.
                var rootFile = Path.GetFileName(root.LocalPath);
                if (string.IsNullOrWhiteSpace(selfUpdateFile) && IsPackageFileName(rootFile))
                    return root;

                if (string.IsNullOrWhiteSpace(selfUpdateFile))
                    selfUpdateFile = "Symeria.exe";

                // EnsureUriDirectory adds the trailing slash that relative resolution needs. A
                // root path ending in /updater becomes /updater/, so the result ends in
                // /updater/Symeria.exe; without the slash the updater segment itself would be
                // replaced.
                return new Uri(EnsureUriDirectory(root), selfUpdateFile);
            }

            // Only text written with the file: prefix goes through the parsed URI's LocalPath. Any
            // other local text is used exactly as written.
            var localPath = root != null && selfUpdatePath.StartsWith(Uri.UriSchemeFile + ":", StringComparison.OrdinalIgnoreCase)
                ? root.LocalPath
                : selfUpdatePath;
            if (!IsPackageFileName(Path.GetFileName(localPath)))
            {
                if (string.IsNullOrWhiteSpace(selfUpdateFile))
                    selfUpdateFile = "Symeria.exe";

                localPath = Path.Combine(localPath, selfUpdateFile);
            }

            // GetFullPath resolves relative paths against the current directory before the result
            // becomes a file URI.
            return new Uri(Path.GetFullPath(localPath));
        }

        public static async Task<string> DownloadPackageAsync(UpdateConfig config, string installDirectory,
            Action<int, long, long> progressChanged)
        {
            // Pruning runs before staging so the new folder is never a candidate for deletion in
            // this call.
            CleanupOldSelfUpdateFiles(installDirectory);

            var stagingDirectory = CreateStagingDirectory(installDirectory, config.UpdaterVersion);
            Exception lastException = null;
            // Sources are resolved lazily, so the public fallback is only built once the
            // configured source has failed.
            foreach (var packageUri in ResolvePackageUris(config))
            {
                var packagePath = Path.Combine(stagingDirectory, GetSafePackageFileName(packageUri));
                try
                {
                    await DownloadFileAsync(packageUri, packagePath, progressChanged)
                        .ConfigureAwait(false);
                    // A missing expected hash also throws here. It is caught below like a download
                    // error, so every mirror fails and the method ends with the aggregate
                    // exception.
                    ValidateSha256IfConfigured(packagePath, config.SelfUpdateSha256);
                    return packagePath;
                }
                catch (Exception exception)
                {
                    lastException = exception;
                    // The partial or rejected file is removed so the next mirror starts clean.
                    // Mirrors whose URIs have the same file name share one staging path.
                    DeleteFileQuietly(packagePath);
                }
            }

            // The inner exception is the failure from the last mirror tried; earlier failures are
            // not kept.
            throw new InvalidOperationException("Failed to download launcher update from all configured mirrors.",
                lastException);
        }

        private static async Task DownloadFileAsync(Uri packageUri, string packagePath, Action<int, long, long> progressChanged)
        {
            using (var client = new WebClient())
            {
                // Both the cache policy and the request headers ask intermediaries not to serve a
                // stored copy, so a just-published package is fetched fresh.
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                client.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                client.Headers.Add("Pragma", "no-cache");
                client.Headers.Add("Expires", "0");
                if (progressChanged != null)
                {
                    // The callback receives percent, bytes received and total bytes. It is raised
                    // on the WebClient's event thread, so callers must marshal to the UI
                    // themselves.
                    client.DownloadProgressChanged += (sender, args) =>
                        progressChanged(args.ProgressPercentage, args.BytesReceived, args.TotalBytesToReceive);
                }

                await client.DownloadFileTaskAsync(packageUri, packagePath).ConfigureAwait(false);
            }
        }

        private static IEnumerable<Uri> ResolvePackageUris(UpdateConfig config)
        {
            // Uniqueness is judged on AbsoluteUri ignoring case, so a configured path equal to the
            // public path is downloaded only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in ResolvePackageSources(config))
            {
                // Each source is run through the same resolver with the shared SelfUpdateFile, so
                // every mirror looks for the same package file name.
                var uri = ResolvePackageUri(new UpdateConfig
                {
                    SelfUpdatePath = source,
                    SelfUpdateFile = config.SelfUpdateFile
                });
                if (seen.Add(uri.AbsoluteUri))
                    yield return uri;
            }
        }

        private static IEnumerable<string> ResolvePackageSources(UpdateConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config?.SelfUpdatePath))
                yield return config.SelfUpdatePath;

            yield return PublicSelfUpdatePath;
        }

        public static void StartSelfUpdater(string packagePath, string installDirectory, string launcherFileName)
        {
            var stagingDirectory = Path.GetDirectoryName(packagePath);
            var stagedSelfUpdaterPath = Path.Combine(stagingDirectory, SelfUpdaterFileName);
            // Picks the folder whose helper copy is staged; see ResolveSelfUpdaterSourceDirectory
            // for the fallback order.
            var sourceInstallDirectory = ResolveSelfUpdaterSourceDirectory(installDirectory);
            StageSelfUpdater(sourceInstallDirectory, stagedSelfUpdaterPath);

            var startInfo = new ProcessStartInfo
            {
                FileName = stagedSelfUpdaterPath,
                WorkingDirectory = stagingDirectory,
                Arguments = BuildArguments(packagePath, installDirectory, launcherFileName),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Process.Start can return null. Disposing only releases the handle; the launcher does
            // not wait for the helper process.
            Process.Start(startInfo)?.Dispose();
        }

        public static void EnsureInstalledSelfUpdater(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
                throw new ArgumentNullException("installDirectory");

            var installedSelfUpdaterPath = Path.Combine(installDirectory, SelfUpdaterFileName);
            // The embedded copy is written only when the file is missing, so an existing helper is
            // never overwritten here.
            if (!File.Exists(installedSelfUpdaterPath))
                ExtractEmbeddedSelfUpdater(installedSelfUpdaterPath);

            // Hiding is best effort and applies whether or not the file was just extracted.
            HideFileIfExists(installedSelfUpdaterPath);
            HideFileIfExists(installedSelfUpdaterPath + ".config");
        }

        public static string GetPersistedInstallDirectory()
        {
            try
            {
                var statePath = GetInstallDirectoryStatePath();
                // A missing file and any read error both yield null, so callers treat "unknown"
                // and "unreadable" the same.
                return File.Exists(statePath) ? File.ReadAllText(statePath).Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        public static void SavePersistedInstallDirectory(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
                return;

            // Environment variables are expanded and the path made absolute before saving. A value
            // such as %LOCALAPPDATA%\Game is therefore stored as a concrete absolute path.
            var normalizedInstallDirectory =
                Path.GetFullPath(Environment.ExpandEnvironmentVariables(installDirectory.Trim()));
            var statePath = GetInstallDirectoryStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            File.WriteAllText(statePath, normalizedInstallDirectory);
        }

        /// <summary>
        /// Order of preference: the persisted install folder, then the target folder, then the
        /// folder of the running entry assembly. The first one that holds the helper wins. If none
        /// does, the target is returned, and StageSelfUpdater then falls back to the embedded copy.
        /// </summary>
        private static string ResolveSelfUpdaterSourceDirectory(string targetDirectory)
        {
            var persistedInstallDirectory = GetPersistedInstallDirectory();
            if (HasSelfUpdater(persistedInstallDirectory))
                return persistedInstallDirectory;

            if (HasSelfUpdater(targetDirectory))
                return targetDirectory;

            var launcherDirectory =
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (!HasSelfUpdater(launcherDirectory))
                return targetDirectory;

            return launcherDirectory;
        }

        private static bool HasSelfUpdater(string directory)
        {
            return !string.IsNullOrWhiteSpace(directory) &&
                File.Exists(Path.Combine(directory, SelfUpdaterFileName));
        }

        private static string GetInstallDirectoryStatePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StateDirectoryName,
                LauncherInstallDirectoryFileName);
        }

        private static void StageSelfUpdater(string installDirectory, string stagedSelfUpdaterPath)
        {
            // The destination folder must exist before a copy or an extraction writes into it.
            Directory.CreateDirectory(Path.GetDirectoryName(stagedSelfUpdaterPath));
            var sourceSelfUpdaterPath = Path.Combine(installDirectory, SelfUpdaterFileName);
            if (File.Exists(sourceSelfUpdaterPath))
            {
                CopyFile(sourceSelfUpdaterPath, stagedSelfUpdaterPath);
                // The .config file is optional and copied only when it sits beside the source
                // executable.
                CopyFileIfExists(sourceSelfUpdaterPath + ".config", stagedSelfUpdaterPath + ".config");
                return;
            }

            ExtractEmbeddedSelfUpdater(stagedSelfUpdaterPath);
        }

        private static void ExtractEmbeddedSelfUpdater(string stagedSelfUpdaterPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stagedSelfUpdaterPath));
            ExtractResource(SelfUpdaterFileName, stagedSelfUpdaterPath, true);
            // The executable resource is required. The .config resource is optional, and a missing
            // one is silently skipped.
            ExtractResource(SelfUpdaterFileName + ".config", stagedSelfUpdaterPath + ".config", false);
        }

        private static void ExtractResource(string resourceName, string destinationPath, bool required)
        {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (resource == null)
                {
                    if (required)
                        throw new FileNotFoundException("Embedded self updater resource was not found.", resourceName);
                    return;
                }

                // Attributes are reset to Normal so that a hidden or read-only file left by
                // EnsureInstalledSelfUpdater can be overwritten by File.Create.
                if (File.Exists(destinationPath))
                    File.SetAttributes(destinationPath, FileAttributes.Normal);

                using (var destination = File.Create(destinationPath))
                {
                    resource.CopyTo(destination);
                }
            }
        }

        private static void CopyFileIfExists(string sourcePath, string destinationPath)
        {
            if (File.Exists(sourcePath))
                CopyFile(sourcePath, destinationPath);
        }

        private static void CopyFile(string sourcePath, string destinationPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            // Same attribute reset as in ExtractResource; File.Copy with overwrite fails on a
            // read-only destination.
            if (File.Exists(destinationPath))
                File.SetAttributes(destinationPath, FileAttributes.Normal);

            File.Copy(sourcePath, destinationPath, true);
        }

        private static void HideFileIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // ORs in Hidden and keeps any other existing attributes. Errors are swallowed
                    // because hiding is cosmetic.
                    File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
                }
            }
            catch
            {
            }
        }

        private static string BuildArguments(string packagePath, string installDirectory, string launcherFileName)
        {
            // The launcher name is passed twice, as --launcher and --restart, and --pid carries
            // this process id. The result has the form: --package "<zip>" --target "<dir>"
            // --launcher "<exe>" --restart "<exe>" --pid 1234.
            return string.Join(" ",
                "--package", Quote(packagePath),
                "--target", Quote(installDirectory),
                "--launcher", Quote(launcherFileName),
                "--restart", Quote(launcherFileName),
                "--pid", Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// A null value becomes an empty quoted argument. Embedded double quotes are
        /// backslash-escaped, and backslashes before a quote or the closing quote are doubled, so
        /// a folder ending in a separator does not escape the closing quote.
        /// </summary>
        private static string Quote(string value)
        {
            // Worked example: a"b becomes a\"b, and a\"b becomes a\\\"b, so the quote survives as
            // a literal after the backslashes are halved.
            value = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // A trailing run of backslashes is doubled, so C:\Games\ becomes "C:\Games\\".
            return "\"" + Regex.Replace(value, @"(\\+)$", "$1$1") + "\"";
        }

        private static Uri EnsureUriDirectory(Uri uri)
        {
            var value = uri.AbsoluteUri;
            // Ordinal comparison on the absolute form; a query or fragment on the root is not
            // handled specially.
            if (!value.EndsWith("/", StringComparison.Ordinal))
                value += "/";

            return new Uri(value);
        }

        private static bool IsPackageFileName(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            // Only .zip and .exe count, in any case; a name with no extension is treated as a
            // folder.
            return string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase);
        }

        private static string CreateStagingDirectory(string installDirectory, int version)
        {
            // Folder name is v<version>_<UTC time to the second>, for example v7_ followed by 14
            // digits. Two calls in the same second reuse one folder, because CreateDirectory does
            // not fail on an existing folder.
            var stagingDirectory = Path.Combine(
                Path.Combine(installDirectory, SelfUpdateDirectoryName, "staging"),
                "v" + version + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(stagingDirectory);
            return stagingDirectory;
        }

        private static string GetSafePackageFileName(Uri packageUri)
        {
            var fileName = Path.GetFileName(packageUri.LocalPath);
            // A URI whose path ends in a slash has no file name, so a fixed fallback name is used.
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "launcher_update.bin";

            // Each character the file system rejects in a name becomes an underscore, so the name
            // can never leave the staging folder.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidChar, '_');

            return fileName;
        }
        private static void ValidateSha256IfConfigured(string packagePath, string expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256))
                throw new InvalidOperationException("Launcher update SHA-256 is missing.");

            var expected = NormalizeHash(expectedSha256);
            string actual;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(packagePath))
            {
                // BitConverter yields dash-separated uppercase hex; removing the dashes gives 64
                // characters to compare with the expected value.
                actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }

            // Case is ignored, so either upper- or lowercase expected hashes match.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Launcher update hash mismatch.");
        }

        private static string NormalizeHash(string value)
        {
            // Accepts expected hashes written with dashes or spaces between byte pairs.
            return value.Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
        }

        private static void CleanupOldSelfUpdateFiles(string installDirectory)
        {
            // Staging folders older than one day and backup folders older than 14 days are
            // removed, judged by creation time.
            DeleteOldDirectories(Path.Combine(installDirectory, SelfUpdateDirectoryName, "staging"), TimeSpan.FromDays(1));
            DeleteOldDirectories(Path.Combine(installDirectory, SelfUpdateDirectoryName, "backup"), TimeSpan.FromDays(14));
        }

        private static void DeleteFileQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        private static void DeleteOldDirectories(string rootDirectory, TimeSpan maxAge)
        {
            try
            {
                if (!Directory.Exists(rootDirectory))
                    return;

                // The catch sits outside the loop, so one folder that cannot be deleted stops the
                // rest of that root from being pruned in this call.
                foreach (var directory in Directory.GetDirectories(rootDirectory))
                {
                    var info = new DirectoryInfo(directory);
                    if (DateTime.UtcNow - info.CreationTimeUtc > maxAge)
                        Directory.Delete(directory, true);
                }
            }
            catch
            {
            }
        }
    }
}
