using System.Collections;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Search;

namespace QuaraNo.Cms.Lucene;

public interface LuceneIndexer
{
	/// <summary>
	///     Performs a simple query on the index.
	/// </summary>
	/// <param name="query">String containing query</param>
	ICollection Query(string query);

	/// <summary>
	///     Convert model into a dictionary keyed by search fields.
	///     The search field names must be the same as the index field names
	/// </summary>
	Dictionary<string, object> ModelToSearchFields(object model);

	/// <summary>
	/// Adds clauses for the given field values to a query supplied by the caller.
	/// </summary>
	void PopulateQuery(BooleanQuery booleanQuery, Dictionary<string, object> searchFieldValue);

	bool IsLuceneScoreModel { get; }

	/// <summary>
	///     Matches a document a models and optionally, filters
	/// </summary>
	bool MatchDocumentWithModel(Document doc);

	/// <summary>
	///     Create Model Instance from Lucene Document
	/// </summary>
	object? DocumentToModel(Document document);

	/// <summary>
	/// SearcherManager and IndexSearcher are what QueryBuilder passes to Search.
	/// </summary>
	public SearcherManager SearcherManager { get; }

	public IndexSearcher IndexSearcher { get; }

	/// <summary>
	///     The properties of model used within the index
	/// </summary>
	List<LuceneModelIndexerField> ModelProperties { get; }
}

/// <summary>
///     Handles the indexing of a model, search value containers and documents.
/// </summary>
public interface LuceneIndexer<T> : LuceneIndexer
{
	/// <summary>
	///     Search through the latest index and find results
	/// </summary>
	/// <param name="searchString">The search term</param>
	List<T> QueryIndex(string searchString);

	/// <summary>
	///     Search through the latest index and find the maximum number of results
	/// </summary>
	/// <param name="searchString">The search term</param>
	/// <param name="maxResult">Maximum Results to return</param>
	List<T> QueryIndex(string searchString, int maxResult);

	/// <summary>
	///     Search through the latest index and find results
	/// </summary>
	List<T> QueryIndex(T model);

	/// <summary>
	///     Search through the latest index and find the maximum number of results
	/// </summary>
	/// <param name="maxResult">Maximum Results to return</param>
	List<T> QueryIndex(T model, int maxResult);

	/// <summary>
	///     Search through the latest index and find results
	/// </summary>
	List<T> QueryIndex(Dictionary<string, object> searchFieldValue);

	/// <summary>
	///     Search through the latest index and find the maximum number of results
	/// </summary>
	List<T> QueryIndex(Dictionary<string, object> searchFieldValue, int maxResult);

	/// <summary>
	/// Filter values narrow the results without changing the search clauses. Null means no filter.
	/// </summary>
	List<T> QueryIndex(Dictionary<string, object> searchFieldValues, Dictionary<string, object>? filterFieldValues);
	List<T> QueryIndex(Dictionary<string, object> searchFieldValues, Dictionary<string, object>? filterFieldValues, int maxResult);
	/// <summary>
	/// startRow is the number of results to skip before maxResult are returned.
	/// </summary>
	List<T> QueryIndex(Dictionary<string, object> searchFieldValues, Dictionary<string, object>? filterFieldValues, int startRow, int maxResult);
}

/// <summary>
/// The nl, en and de analyzers are chosen by a field's Languages. DefaultAnalyzer serves numeric
/// fields and fields with no language set.
/// </summary>
public interface LuceneModelIndexerAnalyzers
{
	Analyzer DefaultAnalyzer { get; }
	Analyzer DefaultAnalyzerEN { get; }
	Analyzer DefaultAnalyzerNL { get; }
	Analyzer DefaultAnalyzerDE { get; }
}
