/*
 * Data shapes for the image catalogue, its hardware rules, the catalogue configuration and a
 * writable drive. JsonData.Targets fills TargetDevice from a JSON drive list, and Recommender
 * reads the catalogue's Images and Rules to pick an image.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorriVel.Imager.Core
{
    /// <summary>
    /// Recommender.ForDevice keeps a rule only if every condition in All matches the device, so an
    /// empty All matches any device. Among kept rules the highest Priority wins, and the pick is
    /// direct only when every top-priority rule has Confidence "exact".
    /// </summary>
    public sealed class HardwareRule
    {
        public string Id { get; set; } = "";
        public string ImageId { get; set; } = "";
        public string Confidence { get; set; } = "";
        public int Priority { get; set; }
        public MatchCondition[] All { get; set; } = Array.Empty<MatchCondition>();
    }

    public sealed class ImageCatalogue
    {
        public int SchemaVersion { get; set; }
        public string CatalogueVersion { get; set; } = "";
        public DateTimeOffset GeneratedAt { get; set; }
        public ImageVariant[] Images { get; set; } = Array.Empty<ImageVariant>();
        public HardwareRule[] Rules { get; set; } = Array.Empty<HardwareRule>();
    }

    public sealed class CatalogueConfiguration
    {
        public string Url { get; set; } = "";
        public Dictionary<string, string> PublicKeys { get; set; } = new Dictionary<string, string>();
        public string TelemetryUrl { get; set; }
    }

    public sealed class TargetDevice
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public long Capacity { get; set; }
        public string BusType { get; set; } = "";
        public bool Removable { get; set; }
        public bool System { get; set; }

        /// <summary>
        /// Takes the third dash-separated part of Id, so "physical-drive-3-0123456789abcdef" gives
        /// 3. JsonIgnore keeps it out of serialised JSON.
        /// </summary>
        [JsonIgnore]
        public uint DiskNumber => uint.Parse(Id.Split('-')[2], CultureInfo.InvariantCulture);

        public override string ToString()
        {
            // Capacity is shown in decimal gigabytes: 64000000000 bytes prints as "64.0 GB".
            return "Disk " + DiskNumber + "  |  " + Name + "  |  " +
                (Capacity / 1000000000d).ToString("0.0") + " GB  |  " + BusType.ToUpperInvariant();
        }
    }
}
