using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaraNo.Common.Extensions;

/// <summary>
/// String, collection, date and type helpers the indexer calls as extensions.
/// </summary>
public static class CommonExtensions
{
    /// <summary>
    /// Trims and folds runs of white space to one space; null stays null.
    /// </summary>
    public static string? Slim(this string? text)
    {
        return text == null ? null : Regex.Replace(text.Trim(), @"\s+", " ");
    }

    /// <summary>
    /// True for null or a collection without items.
    /// </summary>
    public static bool IsEmpty(this IEnumerable? items)
    {
        return items == null || !items.GetEnumerator().MoveNext();
    }

    /// <summary>
    /// Drops diacritics, so é becomes e, and lowercases.
    /// </summary>
    public static string UnicodeToLatinLowercase(this string text)
    {
        var latin = new StringBuilder();
        foreach (var character in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                latin.Append(character);
        }

        return latin.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    public static List<string> SplitInWords(this string text)
    {
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// The digits yyyyMMddHHmmss as one number, e.g. 20240315093007.
    /// </summary>
    public static long ToTimestamp(this DateTime date)
    {
        return long.Parse(date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    public static T To<T>(this object? value)
    {
        return ConvertValue.To<T>(value);
    }

    /// <summary>
    /// Unwraps Nullable&lt;X&gt; to X; other types stay as they are.
    /// </summary>
    public static Type NormalizeFieldType(this Type type)
    {
        return Nullable.GetUnderlyingType(type) ?? type;
    }
}
