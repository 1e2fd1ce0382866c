/*
 * Small conversions for integers, strings and dates: hex formatting with padding, lenient base64
 * decoding to UTF-8 text, JSON deserialization that returns default on failure, and a check for an
 * unset DateTime.
 */
using System.Text;

using Newtonsoft.Json;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

public static class IntegerExternsion
{
    public static string ToHex(this int num)
    {
        var res = num.ToString("X");
        return res;
    }

    /// <summary>
    /// Padding only lengthens: 300 gives "12C", which becomes "00012C" at width 6, while longer hex
    /// is kept whole.
    /// </summary>
    public static string ToHexWithPadding(this int num, int padWidth, char padChar, bool left = true)
    {
        if (left)
            return num.ToHex().PadLeft(padWidth, padChar);
        return num.ToHex().PadRight(padWidth, padChar);
    }

    public static string ToSpodHexConversion(this int num)
    {
        return num.ToHexWithPadding(6, '0');
    }

    public static string DecodeBase64(this string base64)
    {
        if (base64 == null) return null;
        var mod4 = base64.Length % 4;
        // Missing '=' padding is restored, so a 6-character input gets "==". A length leaving
        // remainder 1 still fails to decode.
        if (mod4 > 0) base64 += new string('=', 4 - mod4);
        var bytes = Convert.FromBase64String(base64);
        return Encoding.UTF8.GetString(bytes);
    }

    public static T DeserializeJson<T>(this string data)
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(data);
        }
        catch (Exception ex)
        {
            return default;
        }
    }

    public static bool IsSet(this DateTime date)
    {
        if (date.Equals(DateTime.MinValue)) return false;
        return true;
    }
}
