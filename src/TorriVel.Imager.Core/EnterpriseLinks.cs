/*
 * Builds the regional enterprise free-trial link and decides when it shows: always on Home, and on
 * Done only for non-local images whose Product is pc, you or sbc.
 */
namespace TorriVel.Imager.Core;
public static class EnterpriseLinks {
    public static string Trial(bool chinese) => $"https://vendor.{(chinese?"cn":"intl")}.example/enterprise-solution/free-trial/";
    public static bool Show(WorkflowPage page, ImageVariant image, bool localImage)
        => page==WorkflowPage.Home || (page==WorkflowPage.Done && !localImage && image is not null && (image.Product=="pc" || image.Product=="you" || image.Product=="sbc"));
}
