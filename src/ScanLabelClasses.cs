/*
 * Converts integer scan node types to label classes, then label classes to prefab class numbers,
 * so node type 1 ends as danger class 2 and node type 2 as scrap class 0.
 */
namespace SYVADEX;
internal static class ScanLabelClasses
{
    private const int PrefabScrapClass = 0;
    private const int PrefabOtherClass = 1;
    private const int PrefabDangerClass = 2;

    internal static ScanLabelClass FromNodeType(int nodeType)
    {
        switch (nodeType)
        {
            case 1:
                return ScanLabelClass.Enemy;
            case 2:
                return ScanLabelClass.Scrap;
            // Every other node type, including 0 or negatives, becomes Location.
            default:
                return ScanLabelClass.Location;
        }
    }

    internal static int ToPrefabClass(ScanLabelClass labelClass)
    {
        switch (labelClass)
        {
            case ScanLabelClass.Enemy:
                return PrefabDangerClass;
            case ScanLabelClass.Scrap:
                return PrefabScrapClass;
            // Location and any other value fall to other class 1.
            default:
                return PrefabOtherClass;
        }
    }
}
