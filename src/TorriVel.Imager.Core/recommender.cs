/*
 * Chooses a catalogue image for a machine from its hardware profile or from the user's answers.
 * ForDevice first tries the catalogue's rules. When they decide nothing, it reduces the GPU PCI
 * ids to a vendor and passes the CPU string to FromAnswers, which routes by vendor and processor
 * patterns to a board; Board then picks the newest non-retired x86_64 "pc" image for that board.
 * Results that need the user to confirm carry the image in Candidate and leave Image null, and
 * Reason names the outcome.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorriVel.Imager.Core
{
    /// <summary>
    /// Image is set only for a pick that needs no confirmation; Candidate holds an image the user
    /// must confirm first.
    /// </summary>
    public sealed class Recommendation
    {
        public ImageVariant Image { get; set; }
        public string Processor { get; set; } = "";
        public string Reason { get; set; } = "unknown";
        public ImageVariant Candidate { get; set; }
    }

    public static class Recommender
    {
        /// <summary>
        /// These model numbers are matched as whole words and route to the amd64-torrivel_slim
        /// board. ProcessorBoard also accepts them without an inventory lookup.
        /// </summary>
        private static readonly string[] Slim = {
            "N3000", "N3050", "N3150", "N3160", "N3350", "N3450", "N3700", "N3710",
            "N4000", "N4020", "N4100", "N4120", "N4200", "N5000", "N5030"
        };

        private static bool Match(string text, string pattern)
        {
            // Matching ignores case and culture. A match that runs longer than 100 ms throws
            // RegexMatchTimeoutException.
            return Regex.IsMatch(text, pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }

        public static string Graphics(DeviceProfile profile)
        {
            // No ids, or more than one distinct id, yields "unknown", so a machine with two
            // different GPUs is unknown. The vendor is the first four characters, so an id
            // starting "10de" maps to nvidia; ids shorter than four characters are dropped.
            if (profile.GpuPciIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) return "unknown";
            string[] ids = profile.GpuPciIds
                .Where(x => x.Length >= 4)
                .Select(x => x.Substring(0, 4).ToLowerInvariant())
                .Distinct()
                .ToArray();
            if (ids.Length != 1) return "unknown";
            if (ids[0] == "8086") return "intel";
            if (ids[0] == "1002") return "amd";
            return ids[0] == "10de" ? "nvidia" : "unknown";
        }

        public static Recommendation FromAnswers(string cpu, string graphics, ImageCatalogue catalogue, string graphicsModel = "")
        {
            // An nvidia answer gets no image. A hybrid answer reruns as "unknown" graphics without
            // the GPU model, keeps whatever image or candidate that finds, and overwrites its
            // Reason.
            if (graphics == "nvidia") return new Recommendation { Reason = "nvidia" };
            if (graphics == "hybrid")
            {
                Recommendation result = FromAnswers(cpu, "unknown", catalogue);
                result.Reason = "hybrid-graphics";
                return result;
            }
            if (cpu.Length > 160) return new Recommendation();
            string raw;
            try { raw = cpu.Normalize(NormalizationForm.FormKC); }
            catch (ArgumentException) { return new Recommendation(); }
            // Dash variants become ASCII hyphens so that patterns such as I5-8250U match input
            // copied from system tools.
            string text = Regex.Replace(raw.ToUpperInvariant(), @"\(R\)|\(TM\)|[®™]", "")
                .Replace('‐', '-').Replace('‑', '-').Replace('–', '-').Replace('−', '-');
            if (Match(text, @"\b(SNAPDRAGON|QUALCOMM|APPLE\s+M\d|ROCKCHIP|RK35\d\d)\b"))
                return new Recommendation { Reason = "arm-device" };

            // With AMD graphics the apu board is offered. It is demoted to a candidate when
            // MatchAmd returns null for the GPU model, or else when the original cpu string is
            // neither in the inventory nor a Slim model.
            if (graphics == "amd")
            {
                Recommendation common = Board("amd64-torrivel_apu", "amd-graphics", catalogue);
                if (common.Image != null && GraphicsModels.MatchAmd(graphicsModel) == null)
                {
                    common.Candidate = common.Image;
                    common.Image = null;
                    common.Reason = "confirm-amd-model";
                }
                else if (common.Image != null && !ProcessorNames.ContainsModel(cpu) && !Slim.Any(model => Match(text, "\\b" + model + "\\b")))
                {
                    common.Candidate = common.Image;
                    common.Image = null;
                    common.Reason = "confirm-processor";
                }
                return common;
            }
            // Any other graphics value, such as an empty one, ends with an empty recommendation.
            if (graphics != "intel" && graphics != "unknown") return new Recommendation();
            // Matches forms such as "RYZEN 5 5500U" or "R7 5800H". With Intel graphics the answers
            // conflict, so the user is asked to check them. With unknown graphics the apu image is
            // offered only as a candidate, and a missing image leaves Reason as
            // "image-unavailable".
            Match amd = Regex.Match(text, @"\b(?:RYZEN\s*|R)([3579])\s*-?\s*(?:PRO\s+)?\d{4}[A-Z]{0,3}\d?[A-Z]?\b");
            if (amd.Success)
            {
                if (graphics == "intel") return new Recommendation { Reason = "check-graphics" };
                Recommendation result = Board("amd64-torrivel_apu", "confirm-amd-graphics", catalogue);
                result.Processor = amd.Value;
                result.Candidate = result.Image;
                result.Image = null;
                return result;
            }

            // With unknown graphics an Intel pick is demoted to a candidate that needs the
            // graphics confirmed.
            Recommendation intel = IntelProcessor(text, catalogue);
            if (graphics == "unknown" && intel.Image != null)
            {
                intel.Candidate = intel.Image;
                intel.Image = null;
                intel.Reason = "confirm-intel-graphics";
            }
            return intel;
        }

        private static Recommendation IntelProcessor(string text, ImageCatalogue catalogue)
        {
            // An AMD brand word rules out the Intel path entirely.
            if (Match(text, @"\b(AMD|RYZEN|ATHLON)\b")) return new Recommendation();
            foreach (string model in Slim)
            {
                if (Match(text, "\\b" + model + "\\b"))
                    return ProcessorBoard(model, "amd64-torrivel_slim", "efficient-intel", catalogue);
            }

            // Covers names such as "CORE ULTRA 7 155H" and the standalone N100, 4205U and 4415U
            // models.
            Match ultra = Regex.Match(text, @"\b(?:CORE\s+)?ULTRA\s+[579]\s+1\d{2}[HU]\b|\b(?:N100|4205U|4415U)\b");
            if (ultra.Success)
                return ProcessorBoard(ultra.Value, "amd64-torrivel_iris", "modern-intel", catalogue);

            int generation = 0;
            string processor = "";
            // "I7-8650U": digits 8650 and prefix 86 give generation 8. "I7-12700H": five digits
            // give 12. "I5-1135G7": prefix 11 falls in 10–15, so it is generation 11, and the
            // processor becomes "i5-1135G7".
            Match core = Regex.Match(text, @"\b(I[3579])\s*-?\s*(\d{4,5})([A-Z]{1,3}\d?)?\b");
            if (core.Success)
            {
                string digits = core.Groups[2].Value;
                int twoDigit = int.Parse(digits.Substring(0, 2));
                generation = digits.Length == 5 || (twoDigit >= 10 && twoDigit <= 15)
                    ? twoDigit : int.Parse(digits.Substring(0, 1));
                processor = core.Groups[1].Value.ToLowerInvariant() + "-" + digits + core.Groups[3].Value;
                // These suffixes mark chips without usable integrated graphics, so no image is
                // offered.
                if (new[] { "F", "KF", "X", "XE" }.Contains(core.Groups[3].Value))
                    return new Recommendation { Processor = processor, Reason = "discrete-graphics-required" };
            }
            else
            {
                // Covers Y-series names such as "CORE M3-7Y30", which gives generation 7.
                Match mCore = Regex.Match(text, @"\b(?:CORE\s+)?(?:M[357]|I[57])\s*-?\s*([67])Y\d{2}\b");
                if (mCore.Success)
                {
                    generation = int.Parse(mCore.Groups[1].Value);
                    processor = mCore.Value;
                }
            }
            // Generations 6 to 14 go to the iris board, and 2 to 5 are reported as legacy.
            // Anything else, including 15 or no match, is unknown.
            if (generation >= 6 && generation <= 14)
                return ProcessorBoard(processor, "amd64-torrivel_iris", "modern-intel", catalogue);
            return new Recommendation { Processor = processor, Reason = generation >= 2 && generation <= 5 ? "legacy-intel" : "unknown" };
        }

        public static Recommendation ForDevice(DeviceProfile profile, ImageCatalogue catalogue)
        {
            // Keeps only rules whose every condition matches, highest Priority first. If the
            // top-priority rules point to more than one distinct image, the result is empty and
            // there is no fallback. An image that is missing, retired or arm64 falls through to
            // the answer path.
            HardwareRule[] rules = catalogue.Rules
                .Where(rule => rule.All.All(condition => Condition(profile, condition)))
                .OrderByDescending(rule => rule.Priority)
                .ToArray();
            if (rules.Length > 0)
            {
                string[] best = rules.Where(x => x.Priority == rules[0].Priority)
                    .Select(x => x.ImageId).Distinct().ToArray();
                if (best.Length != 1) return new Recommendation();
                var image = catalogue.Images.FirstOrDefault(x => x.Id == best[0] && !x.Retired && x.Architecture != "arm64");
                if (image != null)
                {
                    if (rules.Where(x => x.Priority == rules[0].Priority).All(x => x.Confidence == "exact"))
                        return new Recommendation { Image = image, Reason = "exact-device" };
                    return new Recommendation { Candidate = image, Reason = "confirm-device" };
                }
            }

            string graphics = Graphics(profile);
            // A GPU name is passed only when the profile has exactly one; otherwise the model
            // check sees an empty string.
            return FromAnswers(profile.Cpu, graphics, catalogue,
                profile.GpuNames.Length == 1 ? profile.GpuNames[0] : "");
        }

        private static Recommendation ProcessorBoard(string processor, string board, string reason, ImageCatalogue catalogue)
        {
            // A processor that is neither a Slim model nor in the inventory gets no image, but its
            // name is kept for display.
            if (!Slim.Contains(processor) && !ProcessorNames.ContainsModel(processor))
                return new Recommendation { Processor = processor, Reason = "unknown" };
            Recommendation result = Board(board, reason, catalogue);
            result.Processor = processor;
            return result;
        }

        private static Recommendation Board(string board, string reason, ImageCatalogue catalogue)
        {
            // ReleaseDate is compared as a string, which puts yyyy-MM-dd dates newest first. No
            // match gives Reason "image-unavailable".
            ImageVariant image = catalogue.Images
                .Where(x => x.Board == board && x.Product == "pc" && x.Architecture == "x86_64" && !x.Retired)
                .OrderByDescending(x => x.ReleaseDate)
                .FirstOrDefault();
            return new Recommendation { Image = image, Reason = image == null ? "image-unavailable" : reason };
        }

        private static bool Condition(DeviceProfile profile, MatchCondition condition)
        {
            // gpuPciIds checks every id; the other fields supply one value, and an unknown field
            // supplies "".
            string[] values = condition.Field == "gpuPciIds" ? profile.GpuPciIds :
                new[] { condition.Field == "manufacturer" ? profile.Manufacturer :
                        condition.Field == "model" ? profile.Model :
                        condition.Field == "board" ? profile.Board :
                        condition.Field == "cpu" ? profile.Cpu : "" };
            // "equals" trims both sides and ignores case, "contains" ignores case, and "matches"
            // uses the timed regex. Any other operator never matches.
            return values.Any(value => condition.Operator == "equals"
                ? value.Trim().Equals(condition.Value.Trim(), StringComparison.OrdinalIgnoreCase)
                : condition.Operator == "contains"
                    ? value.IndexOf(condition.Value, StringComparison.OrdinalIgnoreCase) >= 0
                    : condition.Operator == "matches" && Match(value, condition.Value));
        }
    }
}
