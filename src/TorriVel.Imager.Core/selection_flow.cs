using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorriVel.Imager.Core
{
    public enum SelectionNext { Recommendation, ManualList, LocalImage }

    // The Questions page's answers turned into a recommendation, a trial recommendation or the next way to choose.
    public sealed class SelectionFlow
    {
        public Recommendation Match { get; private set; } = new Recommendation();
        public ImageVariant Image { get; private set; }
        public string Reason { get; private set; } = "unknown";
        public bool NeedsTrial { get; private set; }
        public SelectionNext Next { get; private set; } = SelectionNext.LocalImage;

        /// <summary>
        /// The Questions page says "integrated" where Recommender says "intel". ForHardware maps it
        /// back using the CPU name.
        /// </summary>
        public static string DefaultGraphics(DeviceProfile profile)
        {
            string detected = Recommender.Graphics(profile);
            return detected == "intel" ? "integrated" : detected == "amd" || detected == "nvidia" ? detected : "unknown";
        }

        public static SelectionFlow ForHardware(DeviceProfile profile, bool other, string cpu, string graphics, ImageCatalogue catalogue)
        {
            var flow = new SelectionFlow();
            if (catalogue == null) return flow;
            // Graphics count as hybrid only when the user answered unknown on a machine reporting
            // several GPU ids.
            bool hybrid = !other && graphics == "unknown" && profile.GpuPciIds.Length > 1;
            // Device rules are consulted only while both answers equal the detected defaults. Any
            // edited answer goes straight to FromAnswers.
            Recommendation match = !other && cpu == profile.Cpu && graphics == DefaultGraphics(profile)
                ? Recommender.ForDevice(profile, catalogue) : null;
            if (match == null || (hybrid && match.Reason != "exact-device" && match.Reason != "confirm-device"))
            {
                string answer = graphics == "integrated"
                    ? (Regex.IsMatch(cpu, @"\b(AMD|RYZEN|ATHLON)\b", RegexOptions.IgnoreCase) ? "amd" : "intel")
                    : hybrid ? "hybrid" : graphics;
                match = Recommender.FromAnswers(cpu, answer, catalogue,
                    !other && profile.GpuNames.Length == 1 ? profile.GpuNames[0] : "");
            }
            flow.Match = match;
            flow.Image = match.Image;
            flow.Reason = match.Reason;
            // These reasons leave the image as Candidate, so it is offered with NeedsTrial
            // instead.
            string trial = match.Reason == "confirm-amd-model" ? "try-amd"
                : match.Reason == "confirm-intel-graphics" ? "try-intel-unknown"
                : match.Reason == "confirm-amd-graphics" ? "try-amd-unknown" : null;
            if (trial != null)
            {
                flow.Image = match.Candidate;
                flow.Reason = trial;
                flow.NeedsTrial = true;
            }
            else if (match.Image != null && !other && graphics == "integrated" &&
                profile.GpuPciIds.Any(id => id.StartsWith("10de", StringComparison.OrdinalIgnoreCase)))
            {
                flow.Reason = "try-integrated-only";
                flow.NeedsTrial = true;
            }
            flow.Next = flow.Image != null ? SelectionNext.Recommendation
                : catalogue.Images.Any(image => !image.Retired) ? SelectionNext.ManualList : SelectionNext.LocalImage;
            return flow;
        }
    }
}
