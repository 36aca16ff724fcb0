/*
 * Runs HelperClient end to end. TORRIVEL_IMAGER_DRIVES points the helper at a temporary folder
 * where files named with drive ids act as drives. The tests list targets, inspect a gzip image,
 * write and verify it, cancel a write, and refuse a drive that is too small. WriterProtocol is
 * then checked alone, on the JSON records a writer reports and on its exit code. Each test gets a
 * fresh folder, which Dispose removes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorriVel.Imager.Core;
using TorriVel.Imager.Windows;
using Xunit;

namespace TorriVel.Imager.Tests
{
    // Runs HelperClient against the stand-in writer helper in helper/ of the test output, with drive files made here.
    public class WriterTests : IDisposable
    {
        /// <summary>
        /// The listing test requires this id to come back as disk number 3 with bus type "usb".
        /// </summary>
        private const string Drive = "physical-drive-3-0123456789abcdef";
        private readonly string drives = Served.Folder();
        private readonly HelperClient helper = new HelperClient();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test points the variable at its own
        /// folder before any helper call.
        /// </summary>
        public WriterTests() { Environment.SetEnvironmentVariable("TORRIVEL_IMAGER_DRIVES", drives); }
        public void Dispose() { Directory.Delete(drives, true); }

        private string MakeDrive(string id, long capacity)
        {
            string path = Path.Combine(drives, id);
            // SetLength gives the file its capacity without writing any data, and the listing
            // reports that length as the drive's capacity.
            using (var file = File.Create(path)) file.SetLength(capacity);
            return path;
        }

        /// <summary>
        /// Compresses the bytes into a new gzip file and returns the helper's inspection of it,
        /// together with the path and the original bytes for later comparison.
        /// </summary>
        private async Task<(ImageVariant Image, string Path, byte[] Bytes)> CompressedImage(int length, bool zeros = false)
        {
            byte[] bytes = zeros ? new byte[length] : Served.Bytes(length);
            string path = Path.Combine(Served.Folder(), "torrivel.img.gz");
            using (var file = File.Create(path))
            using (var gzip = new GZipStream(file, CompressionMode.Compress)) gzip.Write(bytes, 0, bytes.Length);
            return (await helper.InspectAsync(path, CancellationToken.None), path, bytes);
        }

        [Fact]
        public async Task DrivesAreListedAndALocalImageIsInspected()
        {
            MakeDrive(Drive, 8 * 1024 * 1024);
            // A file whose name is not a drive id is left out, so Single still finds exactly one
            // drive.
            File.WriteAllText(Path.Combine(drives, "notes.txt"), "not a drive");
            var drive = (await helper.ListTargetsAsync(CancellationToken.None)).Single();
            Assert.Equal((Drive, 8L * 1024 * 1024, "usb", 3u), (drive.Id, drive.Capacity, drive.BusType, drive.DiskNumber));
            var (image, path, bytes) = await CompressedImage(300000);
            Assert.Equal(("local-image", "torrivel.img.gz", "gz"), (image.Id, image.Name, image.Compression));
            // Sha256 and CompressedSize describe the gzip file as stored, while ExpandedSize is
            // the uncompressed length, 300000 here.
            Assert.Equal((Served.Sha256(File.ReadAllBytes(path)), new FileInfo(path).Length, (long)bytes.Length), (image.Sha256, image.CompressedSize, image.ExpandedSize));
            // An emptied file must be refused with code invalid_image.
            File.WriteAllText(path, "");
            Assert.Equal("invalid_image", (await Assert.ThrowsAsync<ImageOperationException>(() => helper.InspectAsync(path, CancellationToken.None))).Code);
        }

        [Fact]
        public async Task ImageIsWrittenThenVerified()
        {
            string drivePath = MakeDrive(Drive, 4 * 1024 * 1024);
            // The image of 2 MiB plus 123 bytes goes onto a 4 MiB drive. The drive file must keep
            // its full length, with the image bytes at its start.
            var (image, path, bytes) = await CompressedImage(2 * 1024 * 1024 + 123);
            var target = (await helper.ListTargetsAsync(CancellationToken.None)).Single();
            var progress = new Recorded<TransferProgress>();
            await helper.FlashAsync(image, path, target, progress, CancellationToken.None);
            byte[] written = File.ReadAllBytes(drivePath);
            Assert.Equal(4 * 1024 * 1024, written.Length);
            Assert.Equal(bytes, written.Take(bytes.Length));
            // Any "preparing" reports are ignored, and the remaining stages must be writing and
            // then verifying, with no others.
            var stages = progress.Reports.Select(next => next.Stage).Distinct().Where(stage => stage != "preparing");
            Assert.Equal(new[] { "writing", "verifying" }, stages);
            // The last report's Completed must equal the uncompressed length, 2097152 + 123 =
            // 2097275 bytes.
            Assert.Equal(bytes.Length, progress.Reports.Last().Completed);
        }

        [Fact]
        public async Task CancellingDuringWritingStopsTheWriter()
        {
            MakeDrive(Drive, 128L * 1024 * 1024);
            // Compresses 128 MiB of zeros, and the first "writing" report cancels, so the run must
            // end with OperationCanceledException before any "verifying" report.
            var (image, path, _) = await CompressedImage(128 * 1024 * 1024, zeros: true);
            var target = (await helper.ListTargetsAsync(CancellationToken.None)).Single();
            using (var cancel = new CancellationTokenSource())
            {
                var progress = new Recorded<TransferProgress>(next => { if (next.Stage == "writing") cancel.Cancel(); });
                await Assert.ThrowsAsync<OperationCanceledException>(() => helper.FlashAsync(image, path, target, progress, cancel.Token));
                Assert.DoesNotContain(progress.Reports, next => next.Stage == "verifying");
            }
        }

        [Fact]
        public async Task ADriveSmallerThanTheImageIsRefused()
        {
            MakeDrive(Drive, 1024 * 1024);
            // The image is one byte larger than the 1 MiB drive, and the refusal comes as code
            // target_not_eligible.
            var (image, path, _) = await CompressedImage(1024 * 1024 + 1);
            var target = (await helper.ListTargetsAsync(CancellationToken.None)).Single();
            var error = await Assert.ThrowsAsync<ImageOperationException>(() => helper.FlashAsync(image, path, target, new Recorded<TransferProgress>(), CancellationToken.None));
            Assert.Equal("target_not_eligible", error.Code);
        }

        [Fact]
        public void WriterRecordsAreChecked()
        {
            // The constructor argument is the expected total, 100. Incomplete JSON, a completed
            // count above the total and a verifying record with total 50 are each refused with
            // IOException.
            var protocol = new WriterProtocol(100);
            Assert.Throws<IOException>(() => protocol.Accept("{\"stage\":\"writing\""));
            Assert.Throws<IOException>(() => protocol.Accept("{\"stage\":\"writing\",\"completed\":101,\"total\":100}"));
            Assert.Throws<IOException>(() => protocol.Accept("{\"stage\":\"verifying\",\"completed\":10,\"total\":50}"));
            // A valid writing record comes back as progress, while an error record returns null.
            // CheckExit(1) then raises that record's code as the exception.
            Assert.Equal(50, protocol.Accept("{\"stage\":\"writing\",\"completed\":50,\"total\":100}").Completed);
            Assert.Null(protocol.Accept("{\"error\":\"verify_failed\"}"));
            Assert.Equal("verify_failed", Assert.Throws<ImageOperationException>(() => protocol.CheckExit(1)).Code);
            // Exit code 0 still fails with write_failed when the writer reached "done" without any
            // verifying record.
            var unverified = new WriterProtocol(100);
            unverified.Accept("{\"stage\":\"writing\",\"completed\":100,\"total\":100}");
            unverified.Accept("{\"stage\":\"done\"}");
            Assert.Equal("write_failed", Assert.Throws<ImageOperationException>(() => unverified.CheckExit(0)).Code);
        }
    }
}
