/*
 * Names the basic color index values together with the ByBlock (0) and ByLayer (256) markers, and
 * checks that a color index falls in that range.
 */
using Gssoft.Gscad.Colors;

namespace CADFramework
{
    /// <summary>
    /// 颜色列表
    /// </summary>
    public static class ColorIndex
    {
        public const int Red = 1;
        public const int Yellow = 2;
        public const int Green = 3;
        public const int Cyan= 4;
        public const int Blue = 5;
        public const int Purple = 6;
        public const int White = 7;

        public const int ByLayer = 256;
        public const int ByBlock = 0;

        /// <summary>
        /// 指定的colIndex是否有效
        /// </summary>
        /// <param name="nColor"></param>
        /// <returns></returns>
        public static bool IsValid(int nColor)
        {
            // The valid range is 0 to 256 inclusive; 256 passes, while -1 and 257 fail.
            if (nColor < ByBlock ||
                nColor > ByLayer)
            {
                return false;
            }

            return true;
        }
    }
   
   
   
}
