using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TorriVel.Imager.Core
{
    // A signed catalogue is {"keyId", "payload": base64 of the catalogue JSON, "signature": base64 of an
    // RSA PKCS#1 v1.5 SHA-256 signature over the payload bytes}.
    public static class SignedCatalogue
    {
        public static ImageCatalogue Verify(string text, CatalogueConfiguration settings)
        {
            JToken envelope = JsonData.Parse(text);
            string keyId = (string)envelope["keyId"] ?? "";
            if (!settings.PublicKeys.TryGetValue(keyId, out string key))
                throw new InvalidDataException("The catalogue is signed with an unknown key.");
            // Invalid base64 throws FormatException.
            byte[] payload = Convert.FromBase64String((string)envelope["payload"] ?? "");
            using (RSA rsa = RSA.Create())
            {
                // The configured key is in RSA XML form.
                rsa.FromXmlString(key);
                if (!rsa.VerifyData(payload, Convert.FromBase64String((string)envelope["signature"] ?? ""),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("The catalogue signature is invalid.");
            }
            // The catalogue is deserialized only from the exact bytes whose signature just
            // verified.
            ImageCatalogue catalogue = JsonData.Parse(Encoding.UTF8.GetString(payload)).ToObject<ImageCatalogue>();
            if (catalogue.SchemaVersion != 1) throw new InvalidDataException("Unsupported catalogue schema.");
            foreach (ImageVariant image in catalogue.Images) JsonData.ValidateImage(image);
            // Image ids must be unique across the catalogue.
            if (catalogue.Images.Select(image => image.Id).Distinct().Count() != catalogue.Images.Length)
                throw new InvalidDataException("Duplicate catalogue image.");
            return catalogue;
        }

        // The served catalogue when it verifies (and is cached), else the newer of the cached and bundled copies.
        public static async Task<ImageCatalogue> LoadAsync(string configurationDirectory, string cachePath, SecureHttp http,
            Action<string, Exception> log, CancellationToken cancellation)
        {
            var settings = JsonData.Parse(File.ReadAllText(Path.Combine(configurationDirectory, "catalogue-config.json")))
                .ToObject<CatalogueConfiguration>();
            // Once the token is cancelled, no exception is caught here, so cancellation propagates
            // to the caller.
            try
            {
                string text = await FetchAsync(settings.Url, http, cancellation).ConfigureAwait(false);
                ImageCatalogue served = Verify(text, settings);
                // The cache is written only after the served text verifies, and it is verified
                // again when read back.
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, text);
                return served;
            }
            catch (Exception error) when (!cancellation.IsCancellationRequested)
            {
                log("catalogue-download", error);
            }
            ImageCatalogue cached = null;
            if (File.Exists(cachePath))
            {
                try { cached = Verify(File.ReadAllText(cachePath), settings); }
                catch (Exception error) { log("catalogue-cache", error); }
            }
            ImageCatalogue bundled;
            // A bundled copy that fails verification falls back to the cache. With no cache, the
            // exception propagates.
            try { bundled = Verify(File.ReadAllText(Path.Combine(configurationDirectory, "catalogue-bundled.json")), settings); }
            catch (Exception) when (cached != null) { return cached; }
            // On equal GeneratedAt the cached copy wins.
            return cached != null && cached.GeneratedAt >= bundled.GeneratedAt ? cached : bundled;
        }

        private static async Task<string> FetchAsync(string url, SecureHttp http, CancellationToken cancellation)
        {
            using (HttpResponseMessage response = await http.GetAsync(url, null, cancellation).ConfigureAwait(false))
            {
                // Only 200 is accepted, so a 206 or a redirect status left unfollowed fails.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException("Catalogue download failed: HTTP " + (int)response.StatusCode);
                using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var text = new MemoryStream())
                {
                    var buffer = new byte[65536];
                    int count;
                    while ((count = await SecureHttp.ReadAsync(body, buffer, cancellation).ConfigureAwait(false)) > 0)
                    {
                        // The limit is 3 MiB. It is checked before each write, so the stream never
                        // holds more.
                        if (text.Length + count > 3145728) throw new InvalidDataException("The catalogue is too large.");
                        text.Write(buffer, 0, count);
                    }
                    // The text is decoded only after the whole body is read, so no multibyte
                    // character is split.
                    return Encoding.UTF8.GetString(text.ToArray());
                }
            }
        }
    }
}
