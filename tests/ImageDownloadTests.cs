using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using TorriVel.Imager.Core;
using Xunit;

namespace TorriVel.Imager.Tests
{
    public class ImageDownloadTests
    {
        /// <summary>
        /// When from is greater than 0, this answers 206 with a Content-Range. For example, from
        /// 1000 of 4096 bytes gives "bytes 1000-4095/4096".
        /// </summary>
        private static HttpResponseMessage Body(byte[] bytes, int from = 0)
        {
            var response = new HttpResponseMessage(from == 0 ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(bytes, from, bytes.Length - from)
            };
            if (from > 0) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, bytes.Length - 1, bytes.Length);
            return response;
        }

        [Fact]
        public async Task DownloadLandsVerifiedInTheCache()
        {
            // The extra 17 bytes leave a short final block for any power-of-two buffer up to 1
            // MiB.
            byte[] bytes = Served.Bytes(3 * 1024 * 1024 + 17);
            var image = Served.Image("pc-intel-modern", bytes);
            string folder = Served.Folder();
            var progress = new Recorded<TransferProgress>();
            using (var http = new SecureHttp(new Served(_ => Body(bytes))))
            {
                string path = await ImageDownload.DownloadAsync(image, folder, http, progress, CancellationToken.None);
                Assert.Equal(ImageDownload.CachePath(folder, image), path);
                Assert.Equal(bytes, File.ReadAllBytes(path));
            }
            Assert.Contains(progress.Reports, next => next.Stage == "download" && next.Completed == bytes.Length && next.Total == bytes.Length);
            Assert.Equal("checksum", progress.Reports.Last().Stage);
        }

        [Fact]
        public async Task PartialDownloadResumesThroughARangeAnswer()
        {
            byte[] bytes = Served.Bytes(4096);
            var image = Served.Image("pc-intel-slim", bytes);
            string folder = Served.Folder();
            // A 1000-byte partial file must lead to exactly one request, ranged from byte 1000.
            File.WriteAllBytes(ImageDownload.CachePath(folder, image) + ".partial", bytes.Take(1000).ToArray());
            var served = new Served(request => Body(bytes, (int)request.Headers.Range.Ranges.Single().From.Value));
            using (var http = new SecureHttp(served))
            {
                string path = await ImageDownload.DownloadAsync(image, folder, http, new Recorded<TransferProgress>(), CancellationToken.None);
                Assert.Equal(bytes, File.ReadAllBytes(path));
            }
            Assert.Equal(1000, served.Requests.Single().Headers.Range.Ranges.Single().From);
        }

        [Fact]
        public async Task BusyServerIsRetriedAfterItsDelay()
        {
            byte[] bytes = Served.Bytes(2048);
            var image = Served.Image("pc-amd-graphics", bytes);
            int calls = 0;
            var busy = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            busy.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
            var delays = new Recorded<TimeSpan>();
            var progress = new Recorded<TransferProgress>();
            // The first call answers 503 with Retry-After of 7 s. The injected delay records the
            // wait instead of sleeping.
            using (var http = new SecureHttp(new Served(_ => calls++ == 0 ? busy : Body(bytes))))
            {
                string path = await ImageDownload.DownloadAsync(image, Served.Folder(), http, progress, CancellationToken.None,
                    (delay, _) => { delays.Report(delay); return Task.CompletedTask; });
                Assert.Equal(bytes, File.ReadAllBytes(path));
            }
            Assert.Equal(new[] { TimeSpan.FromSeconds(7) }, delays.Reports);
            Assert.Contains(progress.Reports, next => next.Stage == "retrying" && next.Attempt == 2);
        }

        [Fact]
        public async Task WrongBytesAreRefusedAndNotKept()
        {
            byte[] bytes = Served.Bytes(4096);
            // The expected hash belongs to bytes differing in the last byte. The download must
            // fail and leave neither a partial nor a final file.
            var image = Served.Image("pc-intel-modern", Served.Bytes(4095).Concat(new byte[] { 1 }).ToArray());
            string folder = Served.Folder();
            using (var http = new SecureHttp(new Served(_ => Body(bytes))))
            {
                var error = await Assert.ThrowsAsync<ImageOperationException>(() =>
                    ImageDownload.DownloadAsync(image, folder, http, new Recorded<TransferProgress>(), CancellationToken.None));
                Assert.Equal("source_hash_mismatch", error.Code);
            }
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public async Task OnlyHttpsIsFetched()
        {
            byte[] bytes = Served.Bytes(1024);
            var image = Served.Image("pc-intel-modern", bytes);
            // A plain http URL must be refused before any request is sent.
            image.DownloadUrl = "http://www.vendor.example/download/pc-intel-modern.img";
            var served = new Served(_ => Body(bytes));
            using (var http = new SecureHttp(served))
                await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    ImageDownload.DownloadAsync(image, Served.Folder(), http, new Recorded<TransferProgress>(), CancellationToken.None));
            Assert.Empty(served.Requests);
        }

        [Fact]
        public async Task RedirectsAreFollowedOnlyToHttps()
        {
            var served = new Served(request =>
            {
                if (request.RequestUri.AbsolutePath == "/image.img") return Body(new byte[] { 1 });
                var moved = new HttpResponseMessage(HttpStatusCode.Found);
                moved.Headers.Location = request.RequestUri.AbsolutePath == "/old.img"
                    ? new Uri("/image.img", UriKind.Relative) : new Uri("http://www.vendor.example/image.img");
                return moved;
            });
            using (var http = new SecureHttp(served))
            {
                using (var response = await http.GetAsync("https://www.vendor.example/old.img", null, CancellationToken.None))
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("https://www.vendor.example/image.img", served.Requests.Last().RequestUri.AbsoluteUri);
                await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    http.GetAsync("https://www.vendor.example/insecure.img", null, CancellationToken.None));
            }
        }

        [Fact]
        public void ClearingTheCacheKeepsTheCurrentImageAndRefusesChangedFiles()
        {
            var current = Served.Image("pc-intel-modern", Served.Bytes(100));
            var other = Served.Image("pc-intel-slim", Served.Bytes(200));
            string folder = Served.Folder();
            string currentPath = ImageDownload.CachePath(folder, current), otherPath = ImageDownload.CachePath(folder, other);
            // The cached files are zero-filled, so their contents differ from the image bytes. The
            // listing depends only on names, and notes.txt and the current image are never listed.
            File.WriteAllBytes(currentPath, new byte[100]);
            File.WriteAllBytes(otherPath, new byte[200]);
            File.WriteAllBytes(otherPath + ".partial", new byte[50]);
            File.WriteAllBytes(Path.Combine(folder, "notes.txt"), new byte[5]);
            var listed = ImageCache.OtherFiles(folder, new[] { current, other }, currentPath);
            Assert.Equal(new[] { otherPath, otherPath + ".partial" }, listed.Select(file => file.Path));
            // Changing a listed file after listing makes Remove throw. A fresh listing then
            // removes the rest, leaving only notes.txt and the current image.
            File.AppendAllText(otherPath + ".partial", "more");
            Assert.Throws<IOException>(() => ImageCache.Remove(folder, listed));
            Assert.Equal(1, ImageCache.Remove(folder, ImageCache.OtherFiles(folder, new[] { current, other }, currentPath)));
            Assert.Equal(new[] { "notes.txt", Path.GetFileName(currentPath) }.OrderBy(name => name),
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        }
    }
}
