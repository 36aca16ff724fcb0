/*
 * Checks how SelectionFlow turns a device profile, a processor name and a graphics answer into an
 * image, a reason code, a trial flag and the next screen. Every test uses a fixed catalogue of
 * four images and one exact-device rule. ThisPc uses the profile's own processor with the second
 * argument false. The theory instead passes true with a typed processor and a profile that does
 * not fit it. ProcessorNames is checked on its own for search, near matches and canonical names.
 */
using System.Linq;
using TorriVel.Imager.Core;
using Xunit;

namespace TorriVel.Imager.Tests
{
    public class SelectionFlowTests
    {
        /// <summary>
        /// This is a raw processor string as a machine reports it, with trademark marks and a clock
        /// speed. The first test relies on SelectionFlow still recognising the processor from it.
        /// </summary>
        private const string Laptop = "Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz";

        /// <summary>
        /// The four images differ by board, and the last one has product "you" instead of the
        /// default "pc". The single rule, with priority 100 and confidence "exact", selects that
        /// last image when the model equals the given string.
        /// </summary>
        private static readonly ImageCatalogue Catalogue = new ImageCatalogue
        {
            SchemaVersion = 1,
            Images = new[]
            {
                Served.Image("pc-intel-modern", new byte[] { 1 }, "amd64-torrivel_iris"),
                Served.Image("pc-intel-slim", new byte[] { 2 }, "amd64-torrivel_slim"),
                Served.Image("pc-amd-graphics", new byte[] { 3 }, "amd64-torrivel_apu"),
                Served.Image("you-surface-pro-7", new byte[] { 4 }, "surface_pro7-torrivel", "you")
            },
            Rules = new[]
            {
                new HardwareRule
                {
                    ImageId = "you-surface-pro-7", Confidence = "exact", Priority = 100,
                    All = new[] { new MatchCondition { Field = "model", Operator = "equals", Value = "Surface Pro 7" } }
                }
            }
        };

        /// <summary>
        /// Builds a flow for the machine itself, with false as the second argument and the CPU
        /// taken from the profile, so between calls only the profile and the graphics answer vary.
        /// </summary>
        private static SelectionFlow ThisPc(DeviceProfile profile, string graphics) =>
            SelectionFlow.ForHardware(profile, false, profile.Cpu, graphics, Catalogue);

        [Fact]
        public void ThisPcIsRecommendedFromItsHardwareAndDeviceRules()
        {
            var profile = new DeviceProfile { Cpu = Laptop, GpuPciIds = new[] { "8086:5917" }, GpuNames = new[] { "Intel(R) UHD Graphics 620" } };
            var flow = ThisPc(profile, SelectionFlow.DefaultGraphics(profile));
            // A single GPU entry yields a default graphics answer that leads straight to a
            // recommendation with reason "modern-intel" and no trial.
            Assert.Equal(("pc-intel-modern", "modern-intel", false, SelectionNext.Recommendation), (flow.Image?.Id, flow.Reason, flow.NeedsTrial, flow.Next));
            // Setting Model on the same profile lets the catalogue's exact-device rule win over
            // the processor-based choice, which gives reason "exact-device".
            profile.Model = "Surface Pro 7";
            flow = ThisPc(profile, "integrated");
            Assert.Equal(("you-surface-pro-7", "exact-device"), (flow.Image?.Id, flow.Reason));
            var desktop = new DeviceProfile { Cpu = "AMD Ryzen 7 5800X 8-Core Processor", GpuPciIds = new[] { "1002:73bf" }, GpuNames = new[] { "AMD Radeon RX 6800 XT" } };
            flow = ThisPc(desktop, SelectionFlow.DefaultGraphics(desktop));
            Assert.Equal(("pc-amd-graphics", "amd-graphics", SelectionNext.Recommendation), (flow.Image?.Id, flow.Reason, flow.Next));
        }

        [Fact]
        public void IntegratedAnswerOnAPcWithNvidiaNeedsATrialAndNotSureLeavesAChoice()
        {
            // With two GPUs in one profile, DefaultGraphics returns "unknown" instead of picking
            // one of them.
            var profile = new DeviceProfile { Cpu = Laptop, GpuPciIds = new[] { "8086:3ea0", "10de:1d13" }, GpuNames = new[] { "Intel(R) UHD Graphics 620", "NVIDIA GeForce MX250" } };
            Assert.Equal("unknown", SelectionFlow.DefaultGraphics(profile));
            // The answer "integrated" still recommends the same image but marks it as needing a
            // trial. The answer "unknown" recommends nothing and sends the user to the manual list
            // with reason "hybrid-graphics".
            var flow = ThisPc(profile, "integrated");
            Assert.Equal(("pc-intel-modern", "try-integrated-only", true), (flow.Image?.Id, flow.Reason, flow.NeedsTrial));
            flow = ThisPc(profile, "unknown");
            Assert.Equal((null, "hybrid-graphics", SelectionNext.ManualList), (flow.Image?.Id, flow.Reason, flow.Next));
        }

        [Theory]
        [InlineData("Intel Core i5-8250U", "unknown", "pc-intel-modern", "try-intel-unknown", true)]
        [InlineData("AMD Ryzen 5 5600G", "unknown", "pc-amd-graphics", "try-amd-unknown", true)]
        [InlineData("AMD Ryzen 5 5600G", "amd", "pc-amd-graphics", "try-amd", true)]
        [InlineData("AMD Ryzen 5 5600G", "integrated", "pc-amd-graphics", "try-amd", true)]
        [InlineData("Intel Celeron N4020", "integrated", "pc-intel-slim", "efficient-intel", false)]
        [InlineData("Intel Core i5-7Y54", "integrated", "pc-intel-modern", "modern-intel", false)]
        [InlineData("Intel Core i5-8250U", "nvidia", null, "nvidia", false)]
        [InlineData("Intel Core i7-9700F", "integrated", null, "discrete-graphics-required", false)]
        [InlineData("Intel Core i5-4200U", "integrated", null, "legacy-intel", false)]
        [InlineData("", "unknown", null, "unknown", false)]
        public void AnotherDeviceIsRecommendedFromTheAnswers(string cpu, string graphics, string image, string reason, bool trial)
        {
            // The profile holds a different processor and one GPU, and the second argument is
            // true, so each row shows that only the typed processor and the graphics answer decide
            // the result.
            var flow = SelectionFlow.ForHardware(new DeviceProfile { Cpu = Laptop, GpuPciIds = new[] { "10de:1d13" } }, true, cpu, graphics, Catalogue);
            Assert.Equal((image, reason, trial), (flow.Image?.Id, flow.Reason, flow.NeedsTrial));
            // A row without an image must lead to the manual list, and a row with one must lead to
            // a recommendation.
            Assert.Equal(image == null ? SelectionNext.ManualList : SelectionNext.Recommendation, flow.Next);
        }

        [Fact]
        public void WithoutImagesOnlyALocalImageIsLeft()
        {
            // With no images, even a fully answered flow can only offer a local image. A null
            // catalogue with a blank processor gives the same result and still reports reason
            // "unknown" through Match.
            var empty = new ImageCatalogue { SchemaVersion = 1 };
            Assert.Equal(SelectionNext.LocalImage, SelectionFlow.ForHardware(new DeviceProfile(), true, "Intel Core i5-8250U", "integrated", empty).Next);
            var none = SelectionFlow.ForHardware(new DeviceProfile(), false, "", "unknown", null);
            Assert.Equal((SelectionNext.LocalImage, "unknown"), (none.Next, none.Match.Reason));
        }

        [Fact]
        public void ProcessorNamesSuggestAndCanonicalise()
        {
            // Search puts the full name first for a fragment, and Similar offers it for a
            // different model suffix. CanonicalName drops the trailing graphics note, the
            // generation prefix and the trademark marks.
            Assert.Equal("Intel Core i5-8250U", ProcessorNames.Search("8250u").First());
            Assert.Contains("Intel Core i5-8250U", ProcessorNames.Similar("i5-8250Y"));
            Assert.Equal("AMD Ryzen 5 5600G", ProcessorNames.CanonicalName("AMD Ryzen 5 5600G with Radeon Graphics"));
            Assert.Equal("Intel Core i5-12400", ProcessorNames.CanonicalName("12th Gen Intel(R) Core(TM) i5-12400"));
        }
    }
}
