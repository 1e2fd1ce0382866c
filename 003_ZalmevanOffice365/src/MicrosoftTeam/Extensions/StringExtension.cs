/*
 * Extension methods on strings: enum conversion with fallbacks, counting pattern matches and
 * whitespace-separated words, a non-empty check, and character masking. ToEnum uses Enum.Parse
 * itself, while EnumParser and intEnumParser pass a caller-supplied default to EnumUtil.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.MicrosoftTeam.Extensions;

public static class StringExtension
{
    public static T ToEnum<T>(this string source, bool ignoreCase) where T : struct
    {
        T value;
        try
        {
            value= (T)Enum.Parse(typeof(T), source,ignoreCase);
        }
        catch (Exception e)
        {
            Log.Info("missing value=" + source + " in enum type: " + typeof(T).FullName);
            Log.Info("returning first value " + typeof(T).Name + "." + Enum.GetNames(typeof(T))[0]);
            Log.Exception(e);
            // Falls back to the first name from Enum.GetNames; an enum with no members makes this
            // indexing throw inside the catch.
            value= (T)Enum.Parse(typeof(T), Enum.GetNames(typeof(T))[0]);
        }

        return value;        
    }

    public static int intEnumParser<T>(this string data,
        T defaultUnknownValue, bool printException = true) where T : struct
    {
        // Convert.ToInt32 converts the enum's underlying value, so one outside int range throws
        // OverflowException.
        return Convert.ToInt32(EnumParser(data, defaultUnknownValue, printException));
    }

    public static T EnumParser<T>(this string data,
        T defaultUnknownValue, bool printException = true) where T : struct
    {
        return Zalmevan.Common.Utils.EnumUtil.EnumParser(data, defaultUnknownValue, printException);
    }

    public static int CheckOccurrences(this string source, string pattern)
    {
        // An empty pattern would match at every cursor without advancing, so it returns 0 instead.
        if (pattern == string.Empty)
            return 0;
        var occurences = 0;
        var cursor = 0;
        while ((cursor = source.IndexOf(pattern, cursor)) != -1)
        {
            // Skipping past each match keeps counts non-overlapping: "aaaa" with "aa" gives 2.
            cursor = cursor + pattern.Length;
            occurences++;
        }
        
        return occurences;
    }
    public static long GetWordCount(this string source)
    {
        if (source == null)
            return 0;
        int word = 0;
        // Starts at 1 and adds one per space, newline or tab, so "a b" gives 2, an empty string
        // gives 1, and each repeated separator counts.
        long numberOfWords = 1;
        while (word <= source.Length - 1)
        {
            if (source[word] == ' ' || source[word] == '\n' || source[word] == '\t')
            {
                numberOfWords++;
            }
            word++;
        }

        return numberOfWords;
    }

    public static bool IsNotNullOrNonEmpty(this string str)
    {
        return !String.IsNullOrEmpty(str);
    }

    public static string simpleWordMask(string word)
    {
        if (string.IsNullOrWhiteSpace(word))
            return word;
        var maskedWord = new char[word.Length];
        for (int i = 0; i < word.Length; i++)
        {
            // Masks indices 0, 3, 6 and so on: "secret" becomes "*ec*et".
            if (i % 3 == 0)
                maskedWord[i] = '*';
            else
                maskedWord[i] = word[i];
        }
        return new string(maskedWord);
    }

}
