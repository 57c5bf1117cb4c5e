/*
 * Extension methods that add clauses to a Lucene BooleanQuery: parsed text groups, exact or
 * analyzed string matches, and exact numeric matches written as single-value ranges.
 * LuceneQueryBuilder picks an AppendQuery overload by the .NET type it converted the search value
 * to. Non-exact text is slimmed, split into lowercase words, escaped, and parsed term by term with
 * the analyzer chosen for each configured language. StripReservedWords separately drops words
 * found in LuceneModelIndexerBase.RemoveWords.
 */
using System.Text;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using QuaraNo.Cms.Common;
using QuaraNo.Common.Extensions;
using Version = Lucene.Net.Util.LuceneVersion;

namespace QuaraNo.Cms.Lucene.Extensions;

public static class LuceneQueryExtensions
{
	/// <summary>
	/// Each string becomes a MUST clause inside one group, and the group is added as SHOULD, so the
	/// strings are ANDed together and the whole group is one alternative. Slimming and escaping
	/// first make query syntax in the text match literally.
	/// </summary>
	public static void AppendToQueryCombinedMust(this BooleanQuery booleanQuery, Analyzer analyzer,
		LuceneModelIndexerField field, List<string> queryString)
	{
		if (queryString.IsEmpty())
			return;

		var queryParser = new QueryParser(Version.LUCENE_48, field.IndexName.SearchFieldName(), analyzer);
		var queryResult = new BooleanQuery();

		queryString.ForEach(s =>
			queryResult.Add(queryParser.Parse(s.Slim().EscapeSpecialCharacters()), Occur.MUST));

		booleanQuery.Add(queryResult, Occur.SHOULD);
	}

	public static void AppendQuery(this BooleanQuery booleanQuery, LuceneModelIndexerAnalyzers analyzers, string fieldName, AvailableCultures[] languages,
		string queryString, bool exactMatch, bool wildcard, Occur occur)
	{
		// Remove leading and trailing spaces and double spaces
		queryString = queryString.Slim();

		if (string.IsNullOrEmpty(queryString)) return;

		// An exact match is a PhraseQuery holding the whole lowercased string as one unanalyzed
		// term, so it only hits an indexed term equal to the full value.
		if (exactMatch)
		{
			var phraseQuery = new PhraseQuery
				{ new Term(fieldName, queryString.UnicodeToLatinLowercase()) };

			booleanQuery.Add(phraseQuery, occur);
		}
		else
		{
			queryString = QuaraNo.Common.Formatting.Normalize.BreakIntoWordsLowercase(queryString) ?? string.Empty;
			queryString = QueryParserBase.Escape(queryString);

			// Escaping runs before the split, so each term reaches the parser with its special
			// characters already escaped.
			var terms = queryString.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

			// Every language adds its clauses to the same query as MUST, so a document must match
			// the terms as analyzed for each listed language. For example, "red car" with nl and
			// en and wildcard on gives 2 × (2 fuzzy + 2 wildcard) = 8 MUST clauses.
			if (!languages.IsEmpty())
			{
				foreach (var language in languages)
				{
					QueryParser queryParser = null;

					switch (language)
					{
						case AvailableCultures.nl:
							queryParser = new QueryParser(Version.LUCENE_48,
								fieldName, analyzers.DefaultAnalyzerNL);
							break;
						case AvailableCultures.en:
							queryParser = new QueryParser(Version.LUCENE_48,
								fieldName, analyzers.DefaultAnalyzerEN);
							break;
						case AvailableCultures.de:
							queryParser = new QueryParser(Version.LUCENE_48,
								fieldName, analyzers.DefaultAnalyzerDE);
							break;
						default:
							queryParser = new QueryParser(Version.LUCENE_48,
								fieldName, analyzers.DefaultAnalyzer);
							break;
					}

					booleanQuery.ParseTermsToQueryFuzzy(queryParser, terms);
					if (wildcard) booleanQuery.ParseTermsToQueryWildcard(queryParser, terms);
				}
			}
			else
			{
				var queryParser = new QueryParser(Version.LUCENE_48,
					fieldName, analyzers.DefaultAnalyzer);
				booleanQuery.ParseTermsToQueryFuzzy(queryParser, terms);
				if (wildcard) booleanQuery.ParseTermsToQueryWildcard(queryParser, terms);
			}
		}
	}

	/// <summary>
	/// Each term is a MUST fuzzy clause, so every word has to match at least approximately.
	/// </summary>
	private static void ParseTermsToQueryFuzzy(this BooleanQuery booleanQuery, QueryParser parser, string[] terms)
	{
		foreach (var term in terms)
			// Append ~ to the end for a fuzzy query
			booleanQuery.Add(parser.Parse($"{term}~"), Occur.MUST);
	}

	private static void ParseTermsToQueryWildcard(this BooleanQuery booleanQuery, QueryParser parser, string[] terms)
	{
		foreach (var term in terms)
			// Append * to the end for a wildcard query
			booleanQuery.Add(parser.Parse($"{term}*"), Occur.MUST);
	}

#pragma warning disable IDE0060
	/// <summary>
	/// The analyzer is not used here; a range from number to number, inclusive at both ends,
	/// matches exactly that value in a numeric field.
	/// </summary>
	public static void AppendQuery(this BooleanQuery booleanQuery, Analyzer analyzer,
		string fieldName, int number, Occur occur)
#pragma warning restore IDE0060
	{
		booleanQuery.Add(NumericRangeQuery.NewInt32Range(fieldName, number, number, true, true), occur);
	}

#pragma warning disable IDE0060
	public static void AppendQuery(this BooleanQuery booleanQuery, Analyzer analyzer,
		string fieldName, double number, Occur occur)
#pragma warning restore IDE0060
	{
		booleanQuery.Add(NumericRangeQuery.NewDoubleRange(fieldName, number, number, true, true), occur);
	}

#pragma warning disable IDE0060
	public static void AppendQuery(this BooleanQuery booleanQuery, Analyzer analyzer,
		string fieldName, long number, Occur occur)
#pragma warning restore IDE0060
	{
		booleanQuery.Add(NumericRangeQuery.NewInt64Range(fieldName, number, number, true, true), occur);
	}

	/// <summary>
	/// Only input of two or more words is changed, so a single word comes back as given even if it
	/// is reserved. Words are compared lowercased, so "The" is dropped if RemoveWords holds "the",
	/// and input made only of reserved words becomes empty.
	/// </summary>
	public static string StripReservedWords(this string queryString)
	{
		var terms = queryString.SplitInWords();

		if (terms.Count > 1)
		{
			var resultString = new StringBuilder();

			foreach (var term in terms)
				if (!LuceneModelIndexerBase.RemoveWords.Contains(term.ToLower()))
				{
					if (resultString.Length > 0) resultString.Append(" ");
					resultString.Append(term);
				}

			queryString = resultString.ToString();
		}

		return queryString;
	}
}
