using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Downloads and installs patch files. A target is replaced only by a complete, checked copy,
    /// so a failed or cancelled run leaves each file either old or new, never partly written.
    /// </summary>
    public static class PatchUpdateRunner
    {
        private const int Attempts = 3;

        /// <summary>
        /// No client-wide timeout: large files may take long, and the token ends a request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// The first failure stops the other workers and is thrown as itself, not wrapped, so
        /// callers can recognise a locked file. A cancelled token wins over any failure.
        /// </summary>
        public static void Run(FileModel[] files, string root, string patchUrl, int threadCount, CancellationToken token,
            Action<CancellationToken> waitIfPaused, Action<int, int> progress, Action<long> bytesReceived,
            Action<string> fileStarted, Action<FileModel> installed)
        {
            int total = files.Length;
            int next = -1;
            int done = 0;
            Exception failure = null;
            using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                Task[] workers = Enumerable.Range(0, Math.Max(1, Math.Min(threadCount, total))).Select(_ => Task.Factory.StartNew(() =>
                {
                    try
                    {
                        int index;
                        while ((index = Interlocked.Increment(ref next)) < total)
                        {
                            Install(files[index], root, patchUrl, stop.Token, waitIfPaused, bytesReceived, fileStarted);
                            installed(files[index]);
                            progress(Interlocked.Increment(ref done), total);
                        }
                    }
                    catch (Exception ex)
                    {
                        Interlocked.CompareExchange(ref failure, ex, null);
                        stop.Cancel();
                    }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray();
                Task.WaitAll(workers);
            }
            token.ThrowIfCancellationRequested();
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// A failed attempt is retried after a short, growing pause; the last one's error is
        /// thrown. Errors caused by cancellation are reported as cancellation.
        /// </summary>
        private static void Install(FileModel file, string root, string patchUrl, CancellationToken token,
            Action<CancellationToken> waitIfPaused, Action<long> bytesReceived, Action<string> fileStarted)
        {
            string relative = ClientFileCleanup.RelativePath(file);
            string url = (patchUrl ?? string.Empty).Trim().TrimEnd('/') + "/" +
                string.Join("/", relative.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString)) + ".zip";
            for (int attempt = 1; ; attempt++)
            {
                waitIfPaused(token);
                token.ThrowIfCancellationRequested();
                fileStarted(file.Name);
                try
                {
                    InstallOnce(file, SafePatchPath.Resolve(root, relative), url, token, waitIfPaused, bytesReceived);
                    return;
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                catch (Exception) when (attempt < Attempts)
                {
                    token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(500 * attempt));
                }
            }
        }

        /// <summary>
        /// Temporary files sit beside the target, on the same volume, so the final replace is a
        /// rename. They are removed whatever happens.
        /// </summary>
        private static void InstallOnce(FileModel file, string target, string url, CancellationToken token,
            Action<CancellationToken> waitIfPaused, Action<long> bytesReceived)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string id = Guid.NewGuid().ToString("N");
            string archive = target + "." + id + ".zip.tmp";
            string unpacked = target + "." + id + ".tmp";
            try
            {
                Download(url, archive, token, waitIfPaused, bytesReceived);
                waitIfPaused(token);
                Unpack(archive, unpacked, file.Size, token);
                waitIfPaused(token);
                using (FileStream stream = new FileStream(unpacked, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length != file.Size ||
                        (file.CheckHash && !string.Equals(UpdateUtils.ComputeHash(stream, token), file.Hash, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidDataException("Downloaded file does not match the manifest: " + file.Name);
                    }
                }
                token.ThrowIfCancellationRequested();
                if (File.Exists(target))
                {
                    File.Replace(unpacked, target, null);
                }
                else
                {
                    File.Move(unpacked, target);
                }
            }
            finally
            {
                File.Delete(archive);
                File.Delete(unpacked);
            }
        }

        /// <summary>
        /// Disposing the response on cancel ends a read that would otherwise wait on a stalled
        /// connection.
        /// </summary>
        private static void Download(string url, string path, CancellationToken token, Action<CancellationToken> waitIfPaused,
            Action<long> bytesReceived)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                using (HttpResponseMessage response = Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
                using (token.Register(response.Dispose))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            waitIfPaused(token);
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            bytesReceived(read);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each archive holds exactly the one file. Copying stops past the expected size, so a
        /// bad archive cannot fill the disk.
        /// </summary>
        private static void Unpack(string archivePath, string path, long size, CancellationToken token)
        {
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                if (archive.Entries.Count != 1)
                {
                    throw new InvalidDataException("Patch archive must hold one file: " + archivePath);
                }
                using (Stream input = archive.Entries[0].Open())
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    long written = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        written += read;
                        if (written > size)
                        {
                            throw new InvalidDataException("Patch archive is larger than the manifest says: " + archivePath);
                        }
                        output.Write(buffer, 0, read);
                    }
                }
            }
        }
    }
}
