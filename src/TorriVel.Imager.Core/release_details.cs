/*
 * Builds the display text for an image's release: a changelog link, a release date and labelled
 * detail rows. Each method gives Chinese or English text according to the chinese flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorriVel.Imager.Core
{
    public static class ReleaseDetails
    {
        /// <summary>
        /// "/release/v2.1/" passes. A path must start with /release/ or /blog/ and end with a
        /// slash, and any "." or ".." segment, such as "/blog/../x/", fails.
        /// </summary>
        public static bool SafeChangelogPath(string path) =>
            path.Length <= 300 &&
            Regex.IsMatch(path, @"\A/(release|blog)/[A-Za-z0-9_./-]+/\z") &&
            !path.Contains("//") && !path.Split('/').Any(part => part == "." || part == "..");

        public static string ChangelogUrl(ImageVariant image, bool chinese)
        {
            // A missing or failing path gives null. Otherwise the site root for the chosen
            // language is joined to the path.
            return image.ChangelogPath == null || !SafeChangelogPath(image.ChangelogPath)
                ? null
                : (chinese ? "https://cn.vendor.example" : "https://www.vendor.example") + image.ChangelogPath;
        }

        public static string Date(ImageVariant image, bool chinese)
        {
            // The date is shown only in the exact yyyy-MM-dd form; a one-digit month or day fails
            // and shows the localised "not provided" text.
            return DateTime.TryParseExact(image.ReleaseDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                ? image.ReleaseDate
                : chinese ? "未提供" : "Not provided";
        }

        /// <summary>
        /// Key stays in English whatever the language, while Label is localised; Board is shown as
        /// the release codename.
        /// </summary>
        public static IEnumerable<(string Key, string Label, string Value)> Rows(ImageVariant image, bool chinese)
        {
            string missing = chinese ? "未提供" : "Not provided";
            yield return ("Version", chinese ? "版本号" : "Version", image.Version);
            yield return ("Date", chinese ? "发布日期" : "Release date", Date(image, chinese));
            yield return ("Platform", chinese ? "平台" : "Platform", image.Platform ?? missing);
            yield return ("Codename", chinese ? "代号" : "Release codename", string.IsNullOrEmpty(image.Board) ? missing : image.Board);
        }
    }
}
