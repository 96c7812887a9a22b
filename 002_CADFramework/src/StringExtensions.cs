/*
 * Gives strings case-insensitive comparison, clamped substring cuts, removal of a single prefix or
 * suffix, and path joining and folder creation. Left, Right and Mid clamp out-of-range counts or
 * return an empty string instead of throwing. TrimLeftOne and TrimRightOne build on Left, Right
 * and EqualNoCase.
 */
using System;

namespace CADFramework;

public static class StringExtensions
{
    /// <summary>
    /// 判断string对象是否为空字符串或者是长度为0
    /// </summary>
    /// <param name="src"></param>
    /// <returns></returns>
    public static bool IsEmpty(this string src)
    {
        return string.IsNullOrEmpty(src);
    }

    public static int CompareNoCase(this string src, string target)
    {
        // The comparison ignores case under the current culture, while FindNoCase uses ordinal
        // rules, so the two can disagree on some characters.
        return System.String.Compare(src, target, true);
    }

    public static bool EqualNoCase(this string src, string target)
    {
        return src.CompareNoCase(target) == 0;
    }

    public static string Left(this string src, int len)
    {
        // "abcdef".Left(3) gives "abc", Left(10) gives the whole string, and a count of zero or
        // less gives an empty string.
        if (len > 0 && len <= src.Length)
        {
            return src.Substring(0, len);
        }
        else if (len > src.Length)
        {
            return src;
        }

        return "";
    }

    public static string Right(this string src, int len)
    {
        if (len > 0 && len <= src.Length)
        {
            // "abcdef".Right(2) keeps the last two characters, "ef".
            return src.Substring(src.Length - len);
        }
        else if (len > src.Length)
        {
            return src;
        }

        return "";
    }


    public static string Mid(this string src, int iFirst, int nCount)
    {
        // A start at or past the end gives an empty string before any clamping. After that, a
        // negative start becomes 0, a negative count becomes 0, and a count that runs past the end
        // is cut short: "abcdef".Mid(4, 5) takes 2 characters, "ef".
        if (iFirst >= src.Length)
        {
            return "";
        }

        if (iFirst < 0)
        {
            iFirst = 0;
        }

        if (nCount < 0)
        {
            nCount = 0;
        }

        if (iFirst + nCount > src.Length)
        {
            nCount = src.Length - iFirst;
        }

        return src.Substring(iFirst, nCount);
    }


    public static int Find(this string src, string str)
    {
        return src.IndexOf(str);
    }

    public static int FindNoCase(this string src, string str)
    {
        return src.IndexOf(str, StringComparison.OrdinalIgnoreCase);
    }

    public static int ReverseFind(this string src, char str)
    {
        return src.LastIndexOf(str);
    }

    public static string TrimLeftOne(this string src, string strTrim, bool bIgnoreCase = false)
    {
        if (strTrim.Length > src.Length)
        {
            return src;
        }

        // Only one copy of the prefix is removed, so "abab".TrimLeftOne("ab") gives "ab". A prefix
        // equal to the whole of src leaves an empty string.
        string szTemp = src.Left(strTrim.Length);
        bool bTest = false;
        if (bIgnoreCase)
        {
            bTest = szTemp.EqualNoCase(strTrim);
        }
        else
        {
            bTest = szTemp == strTrim;
        }

        if (false == bTest)
        {
            return src;
        }

        return Right(src, src.Length - strTrim.Length);
    }

    public static string TrimRightOne(this string src, string strTrim, bool bIgnoreCase = false)
    {
        if (strTrim.Length > src.Length)
        {
            return src;
        }

        // The suffix is checked the same way as the prefix in TrimLeftOne, and a single trailing
        // copy is removed through Left.
        string szTemp = Right(src, strTrim.Length);
        bool bTest = false;
        if (bIgnoreCase)
        {
            bTest = szTemp.EqualNoCase(strTrim);
        }
        else
        {
            bTest = szTemp == strTrim;
        }

        if (false == bTest)
        {
            return src;
        }

        return Left(src, src.Length - strTrim.Length);
    }

    public static string ConnectPath(this string src, string szConnectWith)
    {
        // All separators at the join are trimmed so exactly one is left. For example, "C:\a\"
        // joined with "\b" gives "C:\a\b".
        string szTemp = src.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        string szRight = szConnectWith.TrimStart(System.IO.Path.DirectorySeparatorChar);
        return szTemp + System.IO.Path.DirectorySeparatorChar + szRight;
    }

    public static string EnsurePathExist(this string src, bool bFile = true)
    {
        // Empty parts from doubled or trailing separators are skipped. With bFile, a non-empty
        // last part is dropped as a file name, so C:\a\b.txt gives C:\a\ and each kept part ends
        // with a separator.
        string[] parts = src.Split(System.IO.Path.DirectorySeparatorChar, StringSplitOptions.None);
        // A path from the root of a Unix file system keeps its leading separator.
        string strTemp = src.StartsWith("/") ? "/" : "";
        for (int i = 0; i < parts.Length; ++i)
        {
            string szPart = parts[i];
            if (szPart.Length > 0)
            {
                if (bFile && i == parts.Length - 1)
                {
                    break;
                }

                strTemp += szPart + System.IO.Path.DirectorySeparatorChar;
            }
        }

        if (!System.IO.Directory.Exists(strTemp))
        {
            try
            {
                // If the folder cannot be created, an empty string is returned instead of an
                // exception.
                System.IO.Directory.CreateDirectory(strTemp);
            }
            catch (Exception)
            {
                return "";
            }
        }

        return strTemp;
    }
}
