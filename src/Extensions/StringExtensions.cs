/*
 * String helpers that prepare user input for Lucene query syntax by building quoted prefix terms,
 * cleaning one line of input, and escaping or removing the characters the parser treats as syntax.
 */
using System.Text;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Cms.Lucene.Extensions;

public static class StringExtensions
{
	/// <summary>
	/// For "foo bar" this returns "foo*" "bar*" as quoted terms joined by spaces, with any double
	/// quote inside a word escaped.
	/// </summary>
	public static string StringPartsToBooleanQuery(this string search)
	{
		var output = new StringBuilder();
		foreach (var item in search.Slim().Split(' '))
		{
			if (output.Length > 0)
				output.Append(" ");

			output.AppendFormat("\"{0}*\"", item.Replace("\"", "\\\""));
		}

		return output.ToString();
	}

	/// <summary>
	/// Keeps letters and digits, escapes colons and quotes, and drops everything else. A run of
	/// whitespace becomes one space, written only before the next letter or digit, so leading
	/// whitespace gives a leading space. For example, "a , b:c" gives "a b\:c".
	/// </summary>
	public static string FilterSpecialCharacters(this string search)
	{
		var output = new StringBuilder();
		var spacing = false;
		foreach (var item in search)
			switch (item)
			{
				case '\n':
				case '\r':
					// Stop at the first line break
					return output.ToString();
				default:

					//Ignore control characters other than whitespace such as a tab
					if (char.IsControl(item) && !char.IsWhiteSpace(item))
					{
						//ignore
						spacing = false;
						break;
					}

					if (char.IsWhiteSpace(item))
					{
						spacing = true;
						break;
					}

					if (char.IsLetterOrDigit(item))
					{
						if (spacing)
							output.Append(" ");

						output.Append(item);
						spacing = false;
						break;
					}

					switch (item)
					{
						case ':':
							output.Append(@"\:");
							break;
						case '"':
							output.Append("\\\"");
							break;
						case '\'':
							output.Append("\\'");
							break;
					}

					break;
			}

		return output.ToString();
	}

	/// <summary>
	/// The backslash is listed first so the backslashes added for later entries are not escaped
	/// again.
	/// </summary>
	private static readonly string[] specialLuceneCharacters = ["\\", "+", "-", "&&", "||", "!", "(", ")", "{", "}", "[", "]", "^", "\"", "~", "*", "?", ":", "/"];

	public static string EscapeSpecialCharacters(this string txt)
	{
		var result = new StringBuilder(txt);
		// For example "a+b" becomes "a\+b", and "&&" gets one backslash before the pair.
		foreach (var character in specialLuceneCharacters) result.Replace(character, @"\" + character);

		return result.ToString();
	}

	public static string StripSpecialCharacters(this string txt)
	{
		var result = new StringBuilder(txt);
		// A single & or | is kept, because only the doubled forms are listed.
		foreach (var character in specialLuceneCharacters) result.Replace(character, "");

		return result.ToString();
	}
}
