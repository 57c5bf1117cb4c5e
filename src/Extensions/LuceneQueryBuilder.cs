/*
 * Turns models or field-value dictionaries into Lucene queries over a LuceneModelIndexer and runs
 * them. The Query overloads fill in defaults: all model properties, no filter and MUST. They end
 * in one method that builds an optional filter and a search query, searches with the indexer's
 * searcher, then releases that searcher to the SearcherManager. CreateQuery matches each
 * dictionary key to an indexer field by IndexName. AddFieldToQuery and AddValueToBooleanQuery then
 * turn each value into clauses chosen by the property's type code, using the LuceneQueryExtensions
 * methods. Every member is virtual, so a subclass can replace any single step.
 */
using System.Collections;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using QuaraNo.Cms.Common;
using QuaraNo.Common;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.Formatting;

namespace QuaraNo.Cms.Lucene.Extensions;

public class LuceneQueryBuilder
{
	public virtual List<T> Query<T>(LuceneModelIndexer<T> indexer, Dictionary<string, object> searchFieldValues)
		where T : class, new()
	{
		return Query(indexer, indexer.ModelProperties, searchFieldValues, null);
	}

	public virtual List<T> Query<T>(LuceneModelIndexer<T> indexer, Dictionary<string, object> searchFieldValues,
		Dictionary<string, object>? filterFieldValues)
		where T : class, new()
	{
		return Query(indexer, indexer.ModelProperties, searchFieldValues, filterFieldValues);
	}

	public virtual List<T> Query<T>(LuceneModelIndexer<T> indexer, List<LuceneModelIndexerField> properties,
		Dictionary<string, object> searchFieldValues, Dictionary<string, object>? filterFieldValues)
		where T : class, new()
	{
		return Query(indexer, properties, searchFieldValues, filterFieldValues, Occur.MUST);
	}

	/// <summary>
	/// Filter fields are combined with SHOULD, so a document passes the filter if it matches any
	/// one filter field, while search fields are combined with the given occur. The search query is
	/// built against indexer.ModelProperties, and either part may stay null and is passed to
	/// indexer.Search as it is.
	/// </summary>
	public virtual List<T> Query<T>(LuceneModelIndexer<T> indexer, List<LuceneModelIndexerField> properties,
		Dictionary<string, object> searchFieldValues, Dictionary<string, object>? filterFieldValues, Occur occur)
		where T : class, new()
	{
		Filter? filter = null;
		Query? searchQuery = null;

		if (filterFieldValues != null)
		{
			// CreateQuery returns null when no filter entry maps to a known field with a usable
			// value, so the filter is left null instead of wrapping nothing.
			var query = CreateQuery(indexer, properties, filterFieldValues, Occur.SHOULD);
			// The searcher taken below is released in finally, so it goes back to the
			// SearcherManager even when Search throws.
			if (query != null) filter = new QueryWrapperFilter(query);
		}

		if (searchFieldValues != null)
			searchQuery = CreateQuery(indexer, indexer.ModelProperties, searchFieldValues, occur);

		var searcher = indexer.IndexSearcher;
		try { return indexer.Search(searcher, searchQuery, filter, null); }
		finally { indexer.SearcherManager.Release(searcher); }
	}

	/// <summary>
	/// Only non-null property values are added, so unset properties do not narrow the search; the
	/// dictionary is keyed by Property.Name and then matched against IndexName.
	/// </summary>
	public virtual Query CreateQuery<T>(LuceneModelIndexer<T> indexer, T model) where T : class, new()
	{
		ArgumentNullException.ThrowIfNull(model);

		var queryFields = new Dictionary<string, object>();

		foreach (var indexerField in indexer.ModelProperties)
		{
			// get Property value
			object? value = indexerField.Property.GetValue(model, null);
			if (value != null)
				// add to query
				queryFields.Add(indexerField.Property.Name, value);
		}

		return CreateQuery(indexer, queryFields);
	}

	public virtual Query CreateQuery<T>(LuceneModelIndexer<T> indexer, Dictionary<string, object> queryFields)
		where T : class, new()
	{
		return CreateQuery(indexer, indexer.ModelProperties, queryFields);
	}

	public virtual Query CreateQuery<T>(LuceneModelIndexer<T> indexer, List<LuceneModelIndexerField> modelIndexerFields,
		Dictionary<string, object> queryFields) where T : class, new()
	{
		return CreateQuery(indexer, modelIndexerFields, queryFields, Occur.MUST);
	}

	/// <summary>
	/// Keys that match no IndexName, and null or DBNull values, are skipped without error; when
	/// nothing is added the result is null, not an empty query.
	/// </summary>
	public virtual Query CreateQuery<T>(LuceneModelIndexer<T> indexer, List<LuceneModelIndexerField> modelIndexerFields,
		Dictionary<string, object> queryFields, Occur occur) where T : class, new()
	{
		BooleanQuery? fieldMatches = null;

		foreach (var field in queryFields)
			// Don't add null or DBNull values
			if (field.Value != null && field.Value != DBNull.Value)
			{
				var modelIndexerField =
					modelIndexerFields.FirstOrDefault(m => m.IndexName == field.Key);

				// Create Query for Field
				if (modelIndexerField != null)
				{
					// Each field gets its own inner query with MUST value clauses, and that inner
					// query joins the result with occur, so occur decides whether the fields are
					// ANDed or ORed.
					var query = new BooleanQuery();

					AddFieldToQuery(query, indexer, modelIndexerField, field.Value, Occur.MUST);

					// Created only on the first matching field, which is what lets the method
					// return null.
					fieldMatches ??= [];
					fieldMatches.Add(query, occur);
				}
			}

		return fieldMatches;
	}

	protected virtual void AddFieldToQuery(BooleanQuery booleanQuery, LuceneModelIndexerAnalyzers analyzers,
		LuceneModelIndexerField field, object? searchValue, Occur? occur)
	{
		if (searchValue is null || searchValue == DBNull.Value)
			return;

		// Can match multiple values
		var isMultipleValues = Type.GetTypeCode(searchValue.GetType()) == TypeCode.Object && searchValue is IEnumerable;

		var propertyTypeCode = Type.GetTypeCode(field.PropertyType.NormalizeFieldType());
		// Strings have TypeCode.String, so they take the single-value path even though they are
		// IEnumerable. For a List<int> {1, 2} on an Int32 field, two exact range clauses go into
		// an inner query with MUST by default, so both must match, and that inner query is added
		// once.
		if (isMultipleValues)
		{
			var multipleValueFieldMatches = new BooleanQuery();
			var parts = 0;

			// Loop though values
			foreach (var value in (IEnumerable)searchValue)
			{
				// The flag is true when the field is not analyzed or needs an exact match; a null
				// result means this value adds no clause.
				var normalizedValues =
					LuceneModelIndexerBase.NormalizeSearchValue(value, !field.Analyze || field.ExactMatch);
				if (normalizedValues != null)
				{
					AddValueToBooleanQuery(propertyTypeCode, analyzers, field, normalizedValues,
						multipleValueFieldMatches, occur ?? Occur.MUST);
					parts++;
				}
			}

			// An enumerable that is empty, or whose values all normalize to null, adds nothing
			// rather than an empty clause.
			if (parts > 0)
				booleanQuery.Add(multipleValueFieldMatches, occur ?? Occur.MUST);
		}
		else
		{
			var normalizedValue =
				LuceneModelIndexerBase.NormalizeSearchValue(searchValue, !field.Analyze || field.ExactMatch);
			if (normalizedValue != null)
				AddValueToBooleanQuery(propertyTypeCode, analyzers, field, normalizedValue, booleanQuery,
					occur ?? Occur.MUST);
		}
	}

	/// <summary>
	/// Boolean and the small integer types become Int32 ranges, while Int64, UInt32, UInt64 and
	/// DateTime become Int64 ranges. Single, Double and Decimal become Double ranges, and strings
	/// and chars go through the analyzed text path. Any other type code adds no clause.
	/// </summary>
	protected virtual void AddValueToBooleanQuery(TypeCode propertyTypeCode, LuceneModelIndexerAnalyzers analyzers,
		LuceneModelIndexerField field, object searchValue, BooleanQuery booleanQuery, Occur occur)
	{
		var fieldName = field.IndexName;
		switch (propertyTypeCode)
		{
			case TypeCode.Boolean:
			case TypeCode.Byte:
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
			case TypeCode.UInt16:
				booleanQuery.AppendQuery(analyzers.DefaultAnalyzer, fieldName, ConvertValue.To<int>(searchValue),
					occur);
				break;
			case TypeCode.String:
			case TypeCode.Char:
				// Text uses the search field name and the field's languages; the cast expects the
				// normalized value of a text field to be a string.
				booleanQuery.AppendQuery(analyzers, fieldName.SearchFieldName(), field.Languages!,
					(string)searchValue, field.ExactMatch, field.Wildcard.GetValueOrDefault(), occur);
				break;

			case TypeCode.Int64:
			case TypeCode.DateTime:
			case TypeCode.UInt64:
			case TypeCode.UInt32:
				booleanQuery.AppendQuery(analyzers.DefaultAnalyzer, fieldName, ConvertValue.To<long>(searchValue),
					occur);
				break;

			case TypeCode.Single:
			case TypeCode.Double:
			case TypeCode.Decimal:
				booleanQuery.AppendQuery(analyzers.DefaultAnalyzer, fieldName, ConvertValue.To<double>(searchValue),
					occur);
				break;
		}
	}
}
