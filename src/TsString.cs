/*
 * Small string helpers that split text around the first occurrence of a separator and read
 * comma-separated key=value pairs into a dictionary.
 */
using System;
using System.Collections.Generic;



/// <summary>
/// 字串處理集
/// </summary>
public static class TsString
{

    /// <summary>
    /// When the separator is missing, StrLeft returns the whole source and StrRight returns "",
    /// unless retDef asks for def; e.g. for "a=b" with "=", StrLeft gives "a" and StrRight gives
    /// "b".
    /// </summary>
    public static string StrLeft(string src, string separator, string def = "", bool retDef = false)
    {
        int index = src.IndexOf(separator, StringComparison.Ordinal);
        if (index == -1)
        {
            return retDef ? def : src;
        }
        return src.Substring(0, index);
    }
    public static string StrRight(string src, string separator, string def = "", bool retDef = false)
    {
        int index = src.IndexOf(separator, StringComparison.Ordinal);
        if (index == -1)
        {
            return retDef ? def : "";
        }
        return src.Substring(index + separator.Length);
    }

    //      'CC=Coconut, SB=Stubby, BL=Belle
    public static Dictionary<string, string> ParseToDictionary(string input)
    {
        var dict = new Dictionary<string, string>();

        var pairs = input.Split(',');

        foreach (var pair in pairs)
        {
            var index = pair.IndexOf('=');
            // Pairs with no '=', or with '=' first or last, are skipped; a repeated key keeps its
            // last value; only the first '=' splits, so "K=a=b" maps K to "a=b".
            if (index > 0 && index < pair.Length - 1)
            {
                var key = pair.Substring(0, index).Trim();
                var value = pair.Substring(index + 1).Trim();
                dict[key] = value;
            }
        }
        return dict;
    }

}
