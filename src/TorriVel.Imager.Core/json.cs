/*
 * Parses JSON text under size, depth and duplicate-key limits, and checks image metadata and drive
 * lists against fixed patterns and ranges, throwing InvalidOperationException on any violation.
 * Targets runs Parse on the text, rejects the list if any entry's system flag is not a literal
 * false, then binds the entries and rechecks each TargetDevice.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace TorriVel.Imager.Core
{
    public static class JsonData
    {
        /// <summary>
        /// The limit counts string characters, not bytes; the default is 3 MiB. MaxDepth makes the
        /// reader throw on nesting deeper than 32, and DateParseHandling.None keeps date-like
        /// values as plain strings.
        /// </summary>
        public static JToken Parse(string text, int limit = 3145728)
        {
            if (text.Length > limit) throw new InvalidOperationException("JSON response is too large.");
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { MaxDepth = 32, DateParseHandling = DateParseHandling.None })
            {
                JToken result = JToken.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // After one complete token has loaded, any further token makes Read return true,
                // so input such as "{}{}" is rejected.
                if (reader.Read()) throw new InvalidOperationException("Trailing JSON content.");
                return result;
            }
        }

        /// <summary>
        /// Sizes must lie between 1 and 137438953472 bytes (128 GiB), and Compression must be one
        /// of the four listed names; a null Compression is not in the list and fails.
        /// </summary>
        public static void ValidateImage(ImageVariant image)
        {
            if (!Regex.IsMatch(image.Id ?? "", "^[a-z0-9][a-z0-9-]{0,63}$") ||
                String.IsNullOrEmpty(image.Name) || image.Name.Length > 160 ||
                String.IsNullOrEmpty(image.Version) || image.Version.Length > 40 ||
                !Regex.IsMatch(image.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                image.CompressedSize <= 0 || image.CompressedSize > 137438953472 ||
                image.ExpandedSize <= 0 || image.ExpandedSize > 137438953472 ||
                !new[] { "none", "zip", "xz", "gz" }.Contains(image.Compression))
                throw new InvalidOperationException("Invalid image metadata.");
            SecureHttp.HttpsUri(image.DownloadUrl);
            // Platform and ChangelogPath are optional, but a present Platform must be 2 or 3
            // digits, a dash and 4 to 6 digits, with \A and \z anchoring the whole string.
            if ((image.Platform != null && !Regex.IsMatch(image.Platform, @"\A[0-9]{2,3}-[0-9]{4,6}\z")) ||
                (image.ChangelogPath != null && !ReleaseDetails.SafeChangelogPath(image.ChangelogPath)))
                throw new InvalidOperationException("Invalid release metadata.");
            if (!String.IsNullOrEmpty(image.FileName) && !Regex.IsMatch(image.FileName, "^[A-Za-z0-9][A-Za-z0-9._ -]{0,220}$"))
                throw new InvalidOperationException("Invalid image filename.");
        }

        public static TargetDevice[] Targets(string text)
        {
            // Drive lists get a smaller 1 MiB limit and must be a JSON array of at most 128
            // entries.
            JArray entries = Parse(text, 1048576) as JArray;
            if (entries == null || entries.Count > 128) throw new InvalidOperationException("Invalid drive list.");
            foreach (JToken item in entries)
            {
                // This runs on the raw tokens before binding because a bound bool cannot tell a
                // missing "system" from false; a missing, non-boolean or true value rejects the
                // whole list.
                JToken system = item["system"];
                if (system == null || system.Type != JTokenType.Boolean || system.Value<bool>())
                    throw new InvalidOperationException("A protected drive was returned.");
            }
            TargetDevice[] devices = entries.ToObject<TargetDevice[]>();
            var seen = new System.Collections.Generic.HashSet<string>();
            foreach (TargetDevice device in devices)
            {
                uint disk;
                // An Id such as "physical-drive-7-0123456789abcdef" gives disk 7. TryParse rejects
                // ten-digit numbers above the uint range, so the uint.Parse in DiskNumber later
                // succeeds. Repeated Ids fail through seen.Add, and BusType must be exactly "usb",
                // "sd" or "mmc" in lowercase.
                if (!Regex.IsMatch(device.Id ?? "", "^physical-drive-[0-9]{1,10}-[a-f0-9]{16}$") ||
                    !uint.TryParse(device.Id.Split('-')[2], out disk) || disk == uint.MaxValue ||
                    !seen.Add(device.Id) || device.Capacity <= 0 || device.System ||
                    String.IsNullOrEmpty(device.Name) || device.Name.Length > 256 ||
                    !new[] { "usb", "sd", "mmc" }.Contains(device.BusType))
                    throw new InvalidOperationException("Invalid or unsafe drive metadata.");
            }
            return devices;
        }
    }
}
