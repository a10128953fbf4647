using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Reads the small files the launcher gets from its servers: the configuration, the patch
    /// manifest, the news feed and the server status.
    /// </summary>
    public static class DownloadUtils
    {
        /// <summary>
        /// One client for the whole process; each request gets its own time limit through a
        /// token, so the client itself never times out.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public static PatchManifestSnapshot GetUpdateInfoSnapshot(string url, CancellationToken token, int timeoutMs = 30000, int retries = 3)
        {
            return PatchManifestSnapshot.Parse(DownloadBytes(Combine(url, "UpdateInfo.xml"), token, timeoutMs, retries));
        }

        public static UpdateConfig GetUpdateConfig(string url, int timeoutMs = 30000, int retries = 3)
        {
            var bytes = DownloadBytes(Combine(url, "UpdateConfig.xml"), CancellationToken.None, timeoutMs, retries);
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return (UpdateConfig)new XmlSerializer(typeof(UpdateConfig)).Deserialize(reader);
            }
        }

        /// <summary>
        /// A blank newsJsonUrl falls back to news.json beside the configuration. The language code
        /// goes in the query, so one address can serve every language.
        /// </summary>
        public static NewsFeed GetNewsFeed(string baseUrl, string newsJsonUrl, string lang)
        {
            var url = string.IsNullOrWhiteSpace(newsJsonUrl) ? Combine(baseUrl, "news.json") : newsJsonUrl.Trim();
            url += (url.IndexOf('?') >= 0 ? "&" : "?") + "lang=" + Uri.EscapeDataString(lang ?? string.Empty);
            return ReadJson<NewsFeed>(url);
        }

        public static ServerStatusFeed GetServerStatus(string baseUrl, string statusJsonUrl)
        {
            return ReadJson<ServerStatusFeed>(string.IsNullOrWhiteSpace(statusJsonUrl)
                ? Combine(baseUrl, "server_status.json")
                : statusJsonUrl.Trim());
        }

        private static T ReadJson<T>(string url)
        {
            using (var stream = new MemoryStream(DownloadBytes(url, CancellationToken.None, 15000, 1), false))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Joins with exactly one '/', whether or not the base already ends in one.
        /// </summary>
        private static string Combine(string baseUrl, string fileName)
        {
            return (baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/" + fileName;
        }

        /// <summary>
        /// Makes 1 + retries attempts. A timeout or a failed attempt moves on to the next one, and
        /// the last error is thrown when all fail; cancellation through token ends at once.
        /// </summary>
        private static byte[] DownloadBytes(string url, CancellationToken token, int timeoutMs, int retries)
        {
            Exception lastException = null;
            for (int attempt = 0; attempt <= Math.Max(0, retries); attempt++)
            {
                token.ThrowIfCancellationRequested();
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(timeoutMs);
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                            using (var response = Client.SendAsync(request, timeout.Token).GetAwaiter().GetResult())
                            {
                                response.EnsureSuccessStatusCode();
                                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        lastException = new TimeoutException("Request timed out: " + url);
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                    }
                }
            }
            throw lastException;
        }
    }
}
