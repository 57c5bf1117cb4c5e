using System.Text.RegularExpressions;

namespace QuaraNo.Common.Formatting;

public static class Normalize
{
    /// <summary>
    /// Lowercase words split at anything that is not a letter or digit, joined by single spaces;
    /// null stays null.
    /// </summary>
    public static string? BreakIntoWordsLowercase(this string? text)
    {
        if (text == null)
            return null;

        return string.Join(" ", Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0));
    }
}
