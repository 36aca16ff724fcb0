/*
 * Chooses the installation-guide category for an image and builds help, troubleshooting and video
 * links, each with a regional variant selected by the chinese flag. Local images and a missing
 * image map to Other, Product pc maps to Pc, and every other catalogue image maps to Device.
 */
namespace TorriVel.Imager.Core;
public static class InstallationGuides {
    public static InstallationKind Kind(ImageVariant? image,bool localImage) => localImage||image is null?InstallationKind.Other:image.Product=="pc"?InstallationKind.Pc:InstallationKind.Device;
    private static string Help(bool chinese)=>$"https://vendor.{(chinese?"cn":"intl")}.example/help/knowledge-base/";
    public static string PC(bool chinese)=>Help(chinese)+"installation-guides/os-for-pc/install-os-for-pc/";
    public static string Troubleshooting(bool chinese)=>Help(chinese)+"installation-guides/troubleshooting/installation-error-solutions/";
    /// <summary>
    /// Two boards share one guide page; unknown boards and a null image fall back to the
    /// knowledge-base root.
    /// </summary>
    public static string ForDevice(ImageVariant? image,bool chinese)=>image?.Board switch {
        "rpi4-torrivel" or "rpi5-torrivel" => Help(chinese)+"installation-guides/os-for-sbc/raspberry-pi/",
        "edge2-torrivel" => Help(chinese)+"installation-guides/os-for-sbc/khadas-edge2/",
        _ => Help(chinese)
    };
    public static string OfficialVideo(bool chinese)=>chinese?"https://www.bilibili.com/video/BV1EXAMPLE01":"https://www.youtube.com/watch?v=EXAMPLE0001";
    public static string CommunityVideo(bool chinese)=>chinese?"https://www.bilibili.com/video/BV1EXAMPLE02":"https://www.youtube.com/watch?v=EXAMPLE0002";
}
