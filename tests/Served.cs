/*
 * Shared test helpers: a message handler that answers HTTP requests inside the process, and
 * factories for image entries, temporary folders and repeatable byte arrays. A progress sink that
 * records every report is also here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorriVel.Imager.Core;

namespace TorriVel.Imager.Tests
{
    // Answers SecureHttp's requests in the test process, recording each one.
    internal sealed class Served : HttpMessageHandler
    {
        /// <summary>
        /// Builds the response for each request synchronously, so the task SendAsync returns is
        /// already complete.
        /// </summary>
        private readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
        internal readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
        internal Served(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // Requests is filled in call order and never cleared, so a test can inspect every
            // request that passed through this handler.
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }

        internal static string Sha256(byte[] bytes)
        {
            // Produces lower-case hex without dashes, the form Image stores in Sha256, so each
            // catalogue entry carries the hash of its given bytes.
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// CompressedSize and ExpandedSize both equal the byte count because Compression is "none".
        /// The download URL is built from the id over HTTPS.
        /// </summary>
        internal static ImageVariant Image(string id, byte[] bytes, string board = "", string product = "pc") => new ImageVariant
        {
            Id = id, Name = "TorriVel for PC", Version = "20.0.1", ReleaseDate = "2026-07-15",
            DownloadUrl = "https://www.vendor.example/download/" + id + ".img", Compression = "none",
            Sha256 = Sha256(bytes), CompressedSize = bytes.Length, ExpandedSize = bytes.Length,
            Product = product, Board = board, Architecture = "x86_64"
        };

        internal static string Folder()
        {
            // The GUID in the name keeps separate callers from sharing a folder. Nothing here
            // deletes the folder afterwards.
            string path = Path.Combine(Path.GetTempPath(), "torrivel-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static byte[] Bytes(int length)
        {
            var bytes = new byte[length];
            // Seeding Random with the length makes equal lengths give equal bytes, so
            // Bytes(300000) returns the same content on every call.
            new Random(length).NextBytes(bytes);
            return bytes;
        }
    }

    /// <summary>
    /// Keeps every reported value in order and then runs the optional extra action. WriterTests
    /// uses that action to cancel when a chosen stage is reported.
    /// </summary>
    internal sealed class Recorded<T> : IProgress<T>
    {
        internal readonly List<T> Reports = new List<T>();
        private readonly Action<T> also;
        internal Recorded(Action<T> also = null) { this.also = also; }
        public void Report(T value) { Reports.Add(value); also?.Invoke(value); }
    }
}
