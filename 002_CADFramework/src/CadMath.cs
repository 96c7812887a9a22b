using Gssoft.Gscad.Geometry;
using System;


namespace CADFramework
{
    /// <summary>
    /// 数学相关(弧度和角度的转换)
    /// </summary>
    public static class CadMath
    {
        /// <summary> 
        /// 弧度换角度
        /// </summary> 
        /// <param name="radian">弧度</param> 
        /// <returns>角度</returns> 
        public static double R_TO_D(double radian)
        {
            // Example: pi/2 radians gives 90 degrees.
            return radian * 180.0 / Math.PI;
        }

        /// <summary> 
        /// 角度换弧度
        /// </summary> 
        /// <param name="degree">角度</param> 
        /// <returns>弧度</returns> 
        public static double D_TO_R(double degree)
        {
            // Example: 180 degrees gives pi radians.
            return degree * Math.PI / 180.0;
        }
    }
}
