/*
 * Settable data classes for device profiles, match conditions and catalogue image entries; strings
 * and arrays default to empty, so unset fields are not null. Label is computed from other fields
 * and marked JsonIgnore, so Newtonsoft.Json skips it.
 */
using System;
using Newtonsoft.Json;

namespace TorriVel.Imager.Core;
public sealed class DeviceProfile { public string Manufacturer {get;set;}=""; public string Model {get;set;}=""; public string Board {get;set;}=""; public string Cpu {get;set;}=""; public string[] GpuPciIds {get;set;}=[]; public string[] GpuNames {get;set;}=[]; }
public sealed class MatchCondition { public string Field {get;set;}=""; public string Operator {get;set;}=""; public string Value {get;set;}=""; }
/// <summary>Represents a downloadable image catalogue entry.</summary>
public sealed class ImageVariant {
    public string Id {get;set;}=""; public string Name {get;set;}=""; public string Version {get;set;}=""; public string ReleaseDate {get;set;}=""; public string DownloadUrl {get;set;}=""; public string Compression {get;set;}=""; public string Sha256 {get;set;}=""; public string Product {get;set;}=""; public string Board {get;set;}=""; public string Architecture {get;set;}=""; public string Device {get;set;}=""; public string Description {get;set;}=""; public string FileName {get;set;}="";
    public string? Platform {get;set;} public string? ChangelogPath {get;set;}
    public long CompressedSize {get;set;} public long ExpandedSize {get;set;}
    public bool Retired {get;set;}
    /// <summary>
    /// For pc images, three known Board values map to short display text and any other Board is
    /// shown as is, so Name N with Board b gives N - b. Other images append Device unless it is
    /// empty or already appears in Name, compared case-insensitively.
    /// </summary>
    [JsonIgnore]
    public string Label => Product=="pc"?Name+" - "+(Board=="amd64-torrivel_iris"?"Intel Modern":Board=="amd64-torrivel_slim"?"Intel Slim":Board=="amd64-torrivel_apu"?"AMD Graphics":Board):
        string.IsNullOrEmpty(Device)||Name.IndexOf(Device, StringComparison.OrdinalIgnoreCase)>=0 ? Name : Name+" - "+Device;
}
