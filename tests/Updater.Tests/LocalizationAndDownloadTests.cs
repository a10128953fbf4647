/*
 * Covers the download helpers against the local server, and the localization state. The download
 * tests pin down URL joining, manifest hashing, fallback URLs for news and status, retry counts,
 * timeouts and cancellation, checking how many requests each path received. The localization tests
 * change process-wide static settings and restore them in finally blocks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Updater.Localization;
using Updater.UtilsClasses;
using Xunit;

namespace Updater.Tests
{
    public class DownloadUtilsTests : IDisposable
    {
        private readonly LocalPatchServer _server = new LocalPatchServer();

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void ReadsTheConfigurationFromABaseUrlWithOrWithoutSlash()
        {
            _server.Write("UpdateConfig.xml", Encoding.UTF8.GetBytes(
                "<UpdateConfig><PatchPath>http://127.0.0.1/patch/</PatchPath><UpdaterVersion>7</UpdaterVersion>" +
                "<SelfUpdateRequired>true</SelfUpdateRequired><IsUnderMaintenance>true</IsUnderMaintenance></UpdateConfig>"));

            // The first call passes the base URL without its slash and the second with it. Both
            // must reach UpdateConfig.xml, as the count of 2 below confirms.
            var config = DownloadUtils.GetUpdateConfig(_server.BaseUrl.TrimEnd('/'), 5000, 0);
            DownloadUtils.GetUpdateConfig(_server.BaseUrl, 5000, 0);

            Assert.Equal("http://127.0.0.1/patch/", config.PatchPath);
            Assert.Equal(7, config.UpdaterVersion);
            Assert.True(config.SelfUpdateRequired);
            Assert.True(config.IsUnderMaintenance);
            Assert.Equal(2, _server.Count("UpdateConfig.xml"));
        }

        [Fact]
        public void ManifestSnapshotHashesTheServedBytes()
        {
            var bytes = Encoding.UTF8.GetBytes(
                "<UpdateInfo><Version>12</Version><PatchBaseUrl>http://127.0.0.1/files</PatchBaseUrl>" +
                "<Folder Name=\"client\"><Folder Name=\"System-ru\"><File Name=\"L2.exe\" Size=\"3\" Hash=\"0123456789abcdef\" CheckHash=\"true\" QuickUpdate=\"true\" /></Folder></Folder></UpdateInfo>");
            _server.Write("UpdateInfo.xml", bytes);

            var snapshot = DownloadUtils.GetUpdateInfoSnapshot(_server.BaseUrl, CancellationToken.None, 5000, 0);

            Assert.Equal(12, snapshot.Model.Version);
            Assert.Equal("client", snapshot.Model.Folder.Name);
            var file = snapshot.Model.Folder.Folders[0].Files[0];
            Assert.Equal("L2.exe", file.Name);
            Assert.Equal(3, file.Size);
            Assert.True(file.CheckHash && file.QuickUpdate);
            using (var sha = SHA256.Create())
            {
                // The snapshot's Sha256 is lower-case hex without dashes, taken over the exact
                // bytes served, and CopyBytes returns those same bytes.
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), snapshot.Sha256);
            }
            Assert.Equal(bytes, snapshot.CopyBytes());
        }

        [Fact]
        public void NewsAndStatusFallBackToTheBaseUrlWhenTheirUrlIsBlank()
        {
            _server.Write("news.json", Encoding.UTF8.GetBytes(
                "{\"news\":[{\"tag\":\"update\",\"title\":\"Patch\",\"content\":\"Text\",\"date\":\"2026-05-26\",\"imageUrl\":\"img/a.png\"}]}"));
            _server.Write("status/server_status.json", Encoding.UTF8.GetBytes(
                "{\"updatedAt\":\"2026-05-26T10:00:00Z\",\"servers\":[{\"code\":\"AS\",\"name\":\"Main\",\"online\":120,\"max\":10000,\"status\":\"online\"}]}"));

            // A blank news URL falls back to news.json under the base URL, and a null status URL
            // falls back to server_status.json under the given base.
            var news = DownloadUtils.GetNewsFeed(_server.BaseUrl, " ", "th");
            var status = DownloadUtils.GetServerStatus(_server.BaseUrl + "status", null);
            // The explicit URL wins over the unreachable base URL, and the language is appended to
            // its existing query, giving "?v=2&lang=ru". Queries holds only this last request's
            // query.
            var explicitNews = DownloadUtils.GetNewsFeed("http://127.0.0.1:1/", _server.BaseUrl + "news.json?v=2", "ru");

            Assert.Equal("Patch", news.News[0].Title);
            Assert.Equal("img/a.png", news.News[0].ImageUrl);
            Assert.Equal("?v=2&lang=ru", _server.Queries["news.json"]);
            Assert.Equal("update", explicitNews.News[0].Tag);
            Assert.Equal("2026-05-26T10:00:00Z", status.UpdatedAt);
            Assert.Equal(120, status.Servers[0].Online);
            Assert.Equal(10000, status.Servers[0].Max);
            Assert.Equal("AS", status.Servers[0].Code);
            Assert.Equal(2, _server.Count("news.json"));
        }

        [Fact]
        public void AFailingServerThrowsAfterTheGivenTries()
        {
            _server.Failing["UpdateInfo.xml"] = true;

            // With 2 extra tries, a path that always answers 500 is requested three times before
            // the error reaches the caller.
            Assert.ThrowsAny<Exception>(() => DownloadUtils.GetUpdateInfoSnapshot(_server.BaseUrl, CancellationToken.None, 5000, 2));

            Assert.Equal(3, _server.Count("UpdateInfo.xml"));
        }

        [Fact]
        public void AServerThatNeverAnswersTimesOut()
        {
            // This listener accepts connections but never answers, so each attempt waits out the
            // 300 ms timeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
                var started = DateTime.UtcNow;

                Assert.Throws<TimeoutException>(() => DownloadUtils.GetUpdateConfig(url, 300, 1));

                // One extra try means two timed-out attempts of 300 ms, so about 600 ms pass at
                // least. The lower bound of 550 leaves slack for timer precision.
                Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromMilliseconds(550), TimeSpan.FromSeconds(10));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void CancellationStopsBeforeAnyRequest()
        {
            // The token is already cancelled, so the call throws without making any request.
            Assert.ThrowsAny<OperationCanceledException>(() =>
                DownloadUtils.GetUpdateInfoSnapshot(_server.BaseUrl, new CancellationToken(true), 5000, 3));

            Assert.Equal(0, _server.Count("UpdateInfo.xml"));
        }
    }

    public class LocalizationTests
    {
        [Fact]
        public void LanguageSwitchRaisesLanguageChangedAndChangesTheText()
        {
            var text = new LocString("Привет", "Hello");
            // A LocString made from a plain string shows the same text in every language.
            LocString plain = "42%  1.0 MB";
            LangInfo.Lang = Languages.Rus;
            int raised = 0;
            Action handler = () => raised++;
            LangInfo.LanguageChanged += handler;
            try
            {
                Assert.Equal("Привет", text.GetLocStr);

                LangInfo.Lang = Languages.Eng;
                Assert.Equal("Hello", text.GetLocStr);
                // Setting the same language again raises no event, so only the switches to English
                // and to Thai count towards the 2 below.
                LangInfo.Lang = Languages.Eng;
                LangInfo.Lang = Languages.Thai;

                // With no Thai text given, the English text is shown.
                Assert.Equal("Hello", text.GetLocStr);
                Assert.Equal("42%  1.0 MB", plain.GetLocStr);
                Assert.Equal(2, raised);
            }
            finally
            {
                LangInfo.LanguageChanged -= handler;
            }
        }

        [Fact]
        public void ConfirmedLanguageIsLoadedBack()
        {
            var folder = TempFolder.Create();
            var previous = LanguagePreferences.StatePath;
            try
            {
                // The state file sits in a folder that does not exist yet, so SaveConfirmed must
                // create it. The old path is restored in finally because it is static.
                LanguagePreferences.StatePath = Path.Combine(folder, "state", "language.txt");
                bool confirmed;
                LanguagePreferences.Load(out confirmed);
                // Before anything is saved, Load reports the language as not confirmed.
                Assert.False(confirmed);

                LanguagePreferences.SaveConfirmed(Languages.Thai);

                Assert.Equal(Languages.Thai, LanguagePreferences.Load(out confirmed));
                Assert.True(confirmed);
            }
            finally
            {
                LanguagePreferences.StatePath = previous;
                TempFolder.Delete(folder);
            }
        }
    }
}
