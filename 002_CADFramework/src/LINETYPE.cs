/*
 * Numbers linetype choices from BYLAYER at 0 to ISO12W100 at 14, with INVALID at -1 and LAST at
 * 15.
 */
namespace CADFramework
{
    public enum LINETYPE
    {
        INVALID = -1,
        BYLAYER = 0,
        BYBLOCK = 1,
        CONTINUOUS = 2,
        BORDER = 3,
        CENTER = 4,
        DASHDOT = 5,
        DASHED = 6,
        DIVIDE = 7,
        DOT = 8,
        HIDDEN = 9,
        PHANTOM = 10,
        ISO02W100 = 11,
        ISO03W100 = 12,
        ISO10W100 = 13,
        ISO12W100 = 14,
        LAST = 15
    };
}
