// Stands in for the TorriVel Imager writer helper: it writes to files instead of drives.
// The drives are the files in the folder named by TORRIVEL_IMAGER_DRIVES, each named after its drive id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Compressors.Xz;

namespace TorriVel.Imager.Helper {
    static class Program {
        const int Block = 1048576;
        static volatile bool cancelled;

        sealed class Failure : Exception { public readonly string Code; public Failure(string code) { Code = code; } }

        static int Main(string[] args) {
            string command = args.Length > 0 ? args[0] : "";
            Dictionary<string, string> options;
            long size;
            if (command == "list-targets" && args.Length == 1)
                return Query(ListTargets, "list_failed");
            if (command == "inspect-image" && (options = Options(args, "--image")) != null)
                return Query(() => Inspect(options["--image"]), "invalid_image");
            if (command == "flash" && (options = Options(args, "--target-id", "--image", "--expected-size", "--sha256")) != null &&
                long.TryParse(options["--expected-size"], NumberStyles.None, CultureInfo.InvariantCulture, out size) && size > 0)
                return Flash(options["--target-id"], options["--image"], size, options["--sha256"]);
            Console.Error.WriteLine(new JObject { ["error"] = "invalid_arguments" }.ToString(Formatting.None));
            return 1;
        }

        static Dictionary<string, string> Options(string[] args, params string[] names) {
            var options = new Dictionary<string, string>();
            for (int index = 1; index + 1 < args.Length; index += 2) options[args[index]] = args[index + 1];
            return args.Length == 1 + names.Length * 2 && names.All(options.ContainsKey) ? options : null;
        }

        static int Query(Func<JToken> query, string code) {
            try { Console.Out.WriteLine(query().ToString(Formatting.None)); return 0; }
            catch (Exception) { Console.Error.WriteLine(new JObject { ["error"] = code }.ToString(Formatting.None)); return 1; }
        }

        static FileInfo[] Drives() {
            string folder = Environment.GetEnvironmentVariable("TORRIVEL_IMAGER_DRIVES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new FileInfo[0];
            return new DirectoryInfo(folder).GetFiles().Where(file => Regex.IsMatch(file.Name, @"^physical-drive-[0-9]{1,10}-[a-f0-9]{16}\z"))
                .OrderBy(file => file.Name, StringComparer.Ordinal).ToArray();
        }

        static JToken ListTargets() {
            return new JArray(Drives().Select(file => new JObject {
                ["id"] = file.Name, ["name"] = "Stand-in USB drive " + file.Name.Split('-')[2], ["capacity"] = file.Length,
                ["busType"] = "usb", ["removable"] = true, ["system"] = false
            }));
        }

        static JToken Inspect(string path) {
            string compression = Compression(path);
            long expanded = 0;
            var block = new byte[Block];
            Expand(path, compression, source => { int read; while ((read = source.Read(block, 0, Block)) > 0) expanded += read; });
            if (expanded == 0) throw new InvalidDataException("The image is empty.");
            if (compression == "gz") {
                // GZipStream ends quietly on a cut-off stream: compare the gzip trailer's length with what came out.
                using (var file = File.OpenRead(path)) { file.Seek(-4, SeekOrigin.End); Fill(file, block, 4); }
                if (BitConverter.ToUInt32(block, 0) != (uint)expanded) throw new InvalidDataException("The gzip stream is truncated.");
            }
            return new JObject { ["compression"] = compression, ["sha256"] = Sha256(path), ["compressedSize"] = new FileInfo(path).Length, ["expandedSize"] = expanded };
        }

        static int Flash(string id, string image, long total, string sha256) {
            Emit(new JObject { ["stage"] = "preparing", ["completed"] = 0, ["total"] = 0 });
            new Thread(() => {
                string line;
                while ((line = Console.In.ReadLine()) != null) if (line.Trim() == "cancel") cancelled = true;
            }) { IsBackground = true }.Start();
            try {
                string hash;
                try { hash = Sha256(image); } catch (Exception) { throw new Failure("source_hash_mismatch"); }
                if (hash != sha256.ToLowerInvariant()) throw new Failure("source_hash_mismatch");
                FileInfo drive = Drives().FirstOrDefault(file => file.Name == id);
                if (drive == null) throw new Failure("target_not_eligible");
                if (drive.Length < total) throw new Failure("target_too_small");
                string compression = Compression(image);
                using (var target = new FileStream(drive.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough)) {
                    Expand(image, compression, source => {
                        Blocks("writing", "expanded_size_mismatch", source, total, (block, count) => target.Write(block, 0, count));
                        if (source.ReadByte() >= 0) throw new Failure("expanded_size_mismatch");
                    });
                    target.Flush(true);
                    target.Position = 0;
                    var check = new byte[Block];
                    Expand(image, compression, source => Blocks("verifying", "verify_failed", source, total, (block, count) => {
                        if (Fill(target, check, count) != count) throw new Failure("verify_failed");
                        for (int index = 0; index < count; index++) if (block[index] != check[index]) throw new Failure("verify_failed");
                    }));
                }
                Emit(new JObject { ["stage"] = "done" });
                return 0;
            }
            catch (OperationCanceledException) { Emit(new JObject { ["stage"] = "cancelled" }); }
            catch (Failure failure) { Emit(new JObject { ["error"] = failure.Code }); }
            catch (Exception) { Emit(new JObject { ["error"] = "write_failed" }); }
            return 1;
        }

        static void Blocks(string stage, string shortfall, Stream source, long total, Action<byte[], int> step) {
            var block = new byte[Block];
            for (long done = 0; done < total;) {
                if (cancelled) throw new OperationCanceledException();
                int count = (int)Math.Min(Block, total - done);
                if (Fill(source, block, count) != count) throw new Failure(shortfall);
                step(block, count);
                done += count;
                Emit(new JObject { ["stage"] = stage, ["completed"] = done, ["total"] = total });
            }
        }

        static void Emit(JObject record) {
            Console.Out.WriteLine(record.ToString(Formatting.None));
            Console.Out.Flush();
        }

        static string Compression(string path) {
            var head = new byte[6];
            int read;
            using (var file = File.OpenRead(path)) read = Fill(file, head, head.Length);
            bool Starts(params byte[] magic) { return read >= magic.Length && magic.Select((value, index) => head[index] == value).All(same => same); }
            return Starts(0x1F, 0x8B) ? "gz" : Starts(0x50, 0x4B, 0x03, 0x04) ? "zip" : Starts(0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00) ? "xz" : "none";
        }

        static void Expand(string path, string compression, Action<Stream> use) {
            using (var file = File.OpenRead(path)) {
                if (compression == "zip") {
                    using (var zip = new ZipArchive(file, ZipArchiveMode.Read)) {
                        var entries = zip.Entries.Where(entry => entry.Name.Length > 0).ToArray();
                        if (entries.Length != 1) throw new InvalidDataException("The zip must hold exactly one file.");
                        using (var entry = entries[0].Open()) use(entry);
                    }
                }
                else if (compression == "gz") { using (var gz = new GZipStream(file, CompressionMode.Decompress)) use(gz); }
                else if (compression == "xz") { using (var xz = new XZStream(file)) use(xz); }
                else use(file);
            }
        }

        static string Sha256(string path) {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        static int Fill(Stream stream, byte[] buffer, int count) {
            int filled = 0, read;
            while (filled < count && (read = stream.Read(buffer, filled, count - filled)) > 0) filled += read;
            return filled;
        }
    }
}
