using System.Reflection;

namespace CADFramework;

public static class AssemblyExtensions
{
    /// <summary>
    /// 获取程序集路径（不含程序集名称）
    /// </summary>
    /// <param name="assembly"></param>
    /// <returns></returns>
    public static string LocationWithoutName(this Assembly assembly)
    {
        try
        {
            if (assembly == null)
            {
                return string.Empty;
            }

            var dllPath = assembly.Location;

            // Location is empty for assemblies loaded from bytes.
            if (dllPath.IsEmpty())
            {
                return string.Empty;
            }

            // The trailing separator is kept, so "C:\a\b.dll" gives "C:\a\". A path with no
            // separator gives "" because LastIndexOf returns -1 and Remove(0) clears everything.
            return dllPath.Remove(dllPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
        }
        catch (System.Exception)
        {
            return string.Empty;
        }
    }
}
