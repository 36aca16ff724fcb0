/*
 * Tests SignedCatalogue, where a catalogue travels as JSON holding a key id, a base64 payload and
 * a base64 RSA signature. It is accepted only when the signature checks against the public key
 * configured under that id. Each test instance makes its own key and settings, and signs
 * catalogues with Sign. Configuration writes a folder holding the settings and a signed bundled
 * copy. LoadAsync is tested with the served copy, the cache and the bundled copy. Verify is tested
 * for refusing altered, unknown-key and plain-HTTP catalogues, and one test reads the
 * configuration shipped in the build output instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorriVel.Imager.Core;
using Xunit;

namespace TorriVel.Imager.Tests
{
    public class SignedCatalogueTests
    {
        /// <summary>
        /// Each test instance gets its own key, and only its public half goes into settings, so
        /// catalogues made by Sign verify against it.
        /// </summary>
        private readonly RSA key = RSA.Create();
        private readonly CatalogueConfiguration settings;

        public SignedCatalogueTests()
        {
            // The size is set before the public key is exported below, so the configured key
            // matches the one Sign uses.
            key.KeySize = 1024;
            settings = new CatalogueConfiguration
            {
                Url = "https://www.vendor.example/catalogue.json",
                PublicKeys = new Dictionary<string, string> { ["test-key"] = key.ToXmlString(false) }
            };
        }

        private static ImageCatalogue Catalogue(string version, string generatedAt, params ImageVariant[] images) => new ImageCatalogue
        {
            SchemaVersion = 1, CatalogueVersion = version, GeneratedAt = DateTimeOffset.Parse(generatedAt),
            Images = images.Length > 0 ? images : new[] { Served.Image("pc-intel-modern", new byte[] { 1, 2, 3 }) }
        };

        /// <summary>
        /// The signature covers exactly the serialised UTF-8 bytes carried in payload, so any edit
        /// to the payload text must break verification.
        /// </summary>
        private string Sign(ImageCatalogue catalogue, string keyId = "test-key")
        {
            byte[] payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(catalogue));
            byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new JObject { ["keyId"] = keyId, ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(signature) }.ToString();
        }

        /// <summary>
        /// The bundled copy has version "bundled" and a generation time between those of the
        /// "older" and "cached" catalogues, so the fallback test can tell which source LoadAsync
        /// returned.
        /// </summary>
        private string Configuration()
        {
            string folder = Served.Folder();
            File.WriteAllText(Path.Combine(folder, "catalogue-config.json"), JsonConvert.SerializeObject(settings));
            File.WriteAllText(Path.Combine(folder, "catalogue-bundled.json"), Sign(Catalogue("bundled", "2026-07-01T00:00:00Z")));
            return folder;
        }

        [Fact]
        public void ShippedCatalogueVerifiesWithTheShippedConfiguration()
        {
            // Reads the configuration folder copied beside the test binaries, so the shipped key
            // and catalogue are checked here instead of the test key.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration");
            var shipped = JsonData.Parse(File.ReadAllText(Path.Combine(folder, "catalogue-config.json"))).ToObject<CatalogueConfiguration>();
            Assert.Null(shipped.TelemetryUrl);
            ImageCatalogue catalogue = SignedCatalogue.Verify(File.ReadAllText(Path.Combine(folder, "catalogue-bundled.json")), shipped);
            Assert.Equal(new[] { "amd64-torrivel_apu", "amd64-torrivel_iris", "amd64-torrivel_slim" },
                catalogue.Images.Where(image => image.Product == "pc").Select(image => image.Board).OrderBy(board => board));
            Assert.Equal(new[] { "edge2-torrivel", "rpi4-torrivel", "rpi5-torrivel" },
                catalogue.Images.Where(image => image.Product == "sbc").Select(image => image.Board).OrderBy(board => board));
            var device = new DeviceProfile { Manufacturer = "Microsoft Corporation", Model = "Surface Pro 7" };
            // The shipped catalogue's device rules must pick an image with product "you" for this
            // manufacturer and model.
            Assert.Equal("you", Recommender.ForDevice(device, catalogue).Image.Product);
        }

        [Fact]
        public async Task ServedCatalogueIsReturnedAndCached()
        {
            string folder = Configuration(), cache = Path.Combine(Served.Folder(), "catalogue", "latest.json");
            string served = Sign(Catalogue("served", "2026-08-01T00:00:00Z"));
            // Every request is answered with OK and the signed text. The error callback rethrows,
            // so any error LoadAsync reports fails the test.
            using (var http = new SecureHttp(new Served(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(served) })))
            {
                var catalogue = await SignedCatalogue.LoadAsync(folder, cache, http, (_, error) => throw error, CancellationToken.None);
                Assert.Equal("served", catalogue.CatalogueVersion);
            }
            // The exact served text, signature included, must reach the cache path, even though
            // only the folder above "catalogue" existed beforehand.
            Assert.Equal(served, File.ReadAllText(cache));
        }

        [Fact]
        public async Task FailingServerFallsBackToTheCacheThenTheBundledCopy()
        {
            string folder = Configuration(), cache = Path.Combine(Served.Folder(), "latest.json");
            File.WriteAllText(cache, Sign(Catalogue("cached", "2026-07-20T00:00:00Z")));
            var logged = new List<string>();
            using (var http = new SecureHttp(new Served(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError))))
            {
                // With the server failing, a cache generated after the bundled copy is chosen.
                Assert.Equal("cached", (await SignedCatalogue.LoadAsync(folder, cache, http, (stage, _) => logged.Add(stage), CancellationToken.None)).CatalogueVersion);
                // A cache generated before the bundled copy loses to it, and a missing cache does
                // too, so the choice follows generation time and not the order of sources.
                File.WriteAllText(cache, Sign(Catalogue("older", "2026-06-01T00:00:00Z")));
                Assert.Equal("bundled", (await SignedCatalogue.LoadAsync(folder, cache, http, (stage, _) => logged.Add(stage), CancellationToken.None)).CatalogueVersion);
                File.Delete(cache);
                Assert.Equal("bundled", (await SignedCatalogue.LoadAsync(folder, cache, http, (stage, _) => logged.Add(stage), CancellationToken.None)).CatalogueVersion);
            }
            // Each of the three loads reports only its failed download, under
            // "catalogue-download". Neither the stale cache nor the missing cache is reported.
            Assert.Equal(new[] { "catalogue-download", "catalogue-download", "catalogue-download" }, logged);
        }

        [Fact]
        public void ChangedUnknownOrUnsafeCataloguesAreRefused()
        {
            var signed = JObject.Parse(Sign(Catalogue("1", "2026-07-01T00:00:00Z")));
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)signed["payload"]));
            // Changing the version inside the payload without signing it again must be refused.
            signed["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("\"1\"", "\"2\"")));
            Assert.ThrowsAny<Exception>(() => SignedCatalogue.Verify(signed.ToString(), settings));
            // A correct signature under a key id that is absent from the configuration is refused
            // as well.
            Assert.ThrowsAny<Exception>(() => SignedCatalogue.Verify(Sign(Catalogue("1", "2026-07-01T00:00:00Z"), "other-key"), settings));
            var insecure = Served.Image("pc-intel-modern", new byte[] { 1 });
            // A properly signed catalogue is still refused when an image download URL uses plain
            // HTTP.
            insecure.DownloadUrl = "http://www.vendor.example/download/pc-intel-modern.img";
            Assert.ThrowsAny<Exception>(() => SignedCatalogue.Verify(Sign(Catalogue("1", "2026-07-01T00:00:00Z", insecure)), settings));
        }
    }
}
