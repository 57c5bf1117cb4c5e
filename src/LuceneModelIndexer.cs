using System.Collections;
using System.Reflection;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Lucene.Exceptions;
using QuaraNo.Cms.Lucene.Extensions;
using QuaraNo.Common;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.Lucene;
using Directory = Lucene.Net.Store.Directory;

namespace QuaraNo.Cms.Lucene;

/// <summary>
/// Helper for lucene
/// </summary>
/// <typeparam name="T"></typeparam>
public class LuceneModelIndexer<T> : LuceneModelIndexerBase, LuceneIndexer<T>, LuceneIndexer where T : class, new()
{

    /// <summary>
    /// Max rows if not defined in method
    /// </summary>
    public static int MaxResultsFallback = 9999;

    /// <summary>
    /// Holds query builder
    /// </summary>
    protected virtual LuceneQueryBuilder QueryBuilder => new LuceneQueryBuilder();

    /// <summary>
    /// Number of results if created indirectly
    /// </summary>
    public int MaxResults { get; } = 100;

    /// <summary>
    /// The score flag is computed once per indexer, so GetResult can test a bool instead of
    /// reflecting on every hit.
    /// </summary>
    protected LuceneModelIndexer()
    {
        IsLuceneScoreModel = typeof(T).GetInterfaces().Contains(typeof(LuceneScoreModel));
    }

    /// <summary>
    /// Does this model implemenet <see cref="LuceneScoreModel"/>?
    /// </summary>
    public bool IsLuceneScoreModel { get; protected set; }

    /// <summary>
    /// Holds directory information
    /// </summary>
    public Directory _fsDirectory { get; protected set; }

    /// <summary>
    /// Free resources from _fsDirectory
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        _fsDirectory?.Dispose();
    }

    /// <summary>
    /// File system directory of the model, opened on first use
    /// </summary>
    protected override Directory Directory
    {
        get
        {
            // Double-checked open: the inner test stops two threads that both saw null from
            // opening the folder twice. The folder name is the model's short type name, so two
            // models with the same name in different namespaces share one index.
            if (_fsDirectory == null)
            {
                lock (typeof(T))
                {
                    if (_fsDirectory == null)
                    {
                        _fsDirectory = FSDirectory.Open(Path.Combine(StoragePath, typeof(T).Name));
                    }
                }
            }

            return _fsDirectory;
        }
    }

    public virtual List<LuceneModelIndexerField> GetModelProperties()
    {
        return this.ModelProperties;
    }

    /// <summary>
    /// Read from disk and return list of models
    /// </summary>
    /// <returns></returns>
    public virtual List<T> ReadIndex()
            
    {
        var searcher = this.IndexSearcher;
        var result = new List<T>();
                
        try { searcher.IndexReader.ForEach(doc => result.Add((T)DocumentToModel(doc))); }
        finally { this.SearcherManager.Release(searcher); }

        return result;
    }
        

    /// <summary>
    /// Fields are collected once at creation; properties added to the model later are not indexed
    /// until a new indexer is created.
    /// </summary>
    public static LuceneModelIndexer<T> Create(string storagePath)
    {

        var index = new LuceneModelIndexer<T> { StoragePath = storagePath };
                
        RecursiveAddProperty(index, typeof(T), null);

        return index;

    }
        
    public static void RecursiveAddProperty(LuceneModelIndexer<T> index, Type objectType, string pathPrefix)
    {
        foreach (var prop in objectType.GetProperties())
        {

            // LuceneIgnore wins over LuceneIndex when a property has both; a property with neither
            // is never indexed.
            if (prop.GetCustomAttribute(typeof(LuceneIgnoreAttribute)) != null)
            {
                continue;
            }

            var luceneIndex = prop.GetCustomAttribute<LuceneIndexAttribute>();

            if (luceneIndex == null)
            {
                continue;
            }

            var propertyType = prop.PropertyType;

            TypeCode typeCode = Type.GetTypeCode(prop.PropertyType.NormalizeFieldType());

            switch (typeCode)
            {

                case TypeCode.Empty:
                    break;

                case TypeCode.Object:

                    // Only List<> is supported among object types; arrays and other classes throw,
                    // so marking such a property with LuceneIndex fails indexer creation.
                    if (propertyType.IsArray)
                {
                    throw new NotImplementedException();
                }
                else if (propertyType.GetTypeInfo().IsGenericType &&
                         propertyType.GetGenericTypeDefinition() == typeof(List<>)
                        )
                {
                    index.AddListProperty(pathPrefix, prop, propertyType.GetGenericArguments()[0], luceneIndex);
                }
                else
                {
                    throw new NotImplementedException();
                }

                break;

                default:

                    index.AddProperty(pathPrefix, prop, propertyType, luceneIndex, false);

                    break;
            }


            
        }
    }

    protected virtual LuceneModelIndexer<T> AddListProperty(string? pathPrefix, PropertyInfo propertyInfo, Type propertyType, LuceneIndexAttribute attribute)
    {
        TypeCode typeCode = Type.GetTypeCode(propertyType.NormalizeFieldType());
        switch (typeCode)
        {
            // A list whose element type normalizes to Empty adds no field and raises no error.
            case TypeCode.Empty:
                break;
            case TypeCode.Object:
                throw new Exception("Objects in lists are not implemented");
            default:
                this.AddProperty(pathPrefix, propertyInfo, propertyType, attribute, true);
                break;
        }
        return this;
    }
        
    private LuceneModelIndexer<T> AddProperty(string? pathPrefix, PropertyInfo propertyInfo, Type normalizedPropertyType, LuceneIndexAttribute attribute, bool isList)
    {
            
        bool isString = false;
            
        // Removing analyze on string that exact match is what we want.
        switch (Type.GetTypeCode(normalizedPropertyType))
        {
            case TypeCode.String:
            case TypeCode.Char:
                isString = true;
                break;
        }

        this.ModelProperties.Add(new LuceneModelIndexerField
        {
            Property = propertyInfo, IndexName = (pathPrefix??"")+propertyInfo.Name, 
            Analyze = attribute.UniqueInResult || (!(attribute.ExactMatch && isString) && attribute.Analyze),
            AddToResult = attribute.AddToResult,
            ExactMatch = attribute.ExactMatch,
            Must = attribute.UniqueInResult || attribute.Must, 
            UniqueInResult = attribute.UniqueInResult,
            Weight = attribute.Weight,
            IsList = isList,
            IsEnum = TypeExtension.IsEnum(normalizedPropertyType.NormalizeFieldType()),
            PropertyType = normalizedPropertyType,
            Filter = attribute.Filter,
            Languages = attribute.Languages?.Select(l => l!.To<AvailableCultures?>()).Where(l => l != null).Select(l => l!.Value).Distinct().ToArray(),
            Wildcard = attribute.Wildcard,

        });

        return this;
    }

    /// <summary>
    /// Method to check if index have been indexed
    /// </summary>
    /// <returns></returns>
    public virtual bool IndexExists => DirectoryReader.IndexExists(this.Directory);

        
    /// <summary>
    /// This method will delete all indexed objects
    /// </summary>
    public virtual void DeleteAll()
    {
        // Flush and Commit make the empty index visible on disk at once instead of at the next
        // commit.
        this.IndexWriter.DeleteAll();
        this.IndexWriter.Flush(true, true);
        this.IndexWriter.Commit();
    }
        
    /// <summary>
    /// Create a Document of the model
    /// </summary>
    /// <returns></returns>
    public virtual Document CreateDocumentFromModel(T model)
    {
        return CreateDocumentFromModel(model, false);
    }

    /// <summary>
    /// Create a Document of the model
    /// </summary>
    /// <returns></returns>
    public virtual Document CreateDocumentFromModel(T model, bool skipBoost)
    {

        Document doc = new Document();

        foreach (var field in ModelProperties)
        {
            var propValue = field.Property.GetValue(model);
                    
            // Null properties add no field, so they cannot be searched and read back as the model
            // default.
            if (propValue != null)
            {
                if (field.IsList)
                {
                    // Each list element becomes a separate value under the same field name;
                    // elements that normalize to null are skipped.
                    foreach (var value in ((IList)propValue))
                    {
                        // Some formattings needs to be added.

                        var newPropertyValue = NormalizeIndexValue(field, value);

                        if (newPropertyValue != null)
                        {
                            doc.AddField(field, newPropertyValue, skipBoost); 
                        }

                    }
                }
                else
                {
                    // Some formattings needs to be added.
                    var newPropertyValue = NormalizeIndexValue(field, propValue);

                    if (newPropertyValue != null)
                    {
                        doc.AddField(field, newPropertyValue, skipBoost); 
                    }

                }
            }

        }


        return doc;

    }

    /// <summary>
    /// Populate query for search
    /// </summary>
    public virtual void PopulateQuery(BooleanQuery booleanQuery, Dictionary<string, object> searchFieldValue)
    {
        booleanQuery.Add(this.QueryBuilder.CreateQuery<T>(this, searchFieldValue), Occur.SHOULD);
    }

        
        
        
        
        
        
    /// <summary>
    /// Create index of supplied models
    /// </summary>
    /// <param name="models"></param>
    public virtual bool CreateIndex(IEnumerable<T> models)
    {

        // Rebuilds from scratch: old documents are dropped first and nothing is visible to readers
        // until the commit below. Documents are added with skipBoost true, unlike the public
        // overload.
        this.IndexWriter.DeleteAll();

        foreach (var model in models)
        {
            this.IndexWriter.AddDocument(CreateDocumentFromModel(model, true));
        }

        this.IndexWriter.Flush(true, true);
        this.IndexWriter.Commit();

        return true;
    }
        
    /// <summary>
    /// Get fields in model that are unique in results
    /// </summary>
    /// <param name="model"></param>
    /// <returns>Dictionary</returns>
    public virtual Dictionary<string, object?> GetUniqueInResultProperties(T model)
    {

        var list = new Dictionary<string, object?>();

        // The keys are index names, so the resulting dictionary can be passed straight to the
        // query builder to find earlier copies of the model.
        foreach (var field in ModelProperties.Where(p => p.UniqueInResult))
        {
            // Check value against supplied model
            list.Add(field.IndexName, NormalizeSearchValue(field, field.Property.GetValue(model)));
        }

        return list;

    }

        
    /// <summary>
    /// Holds the logic to delete given model from lucene index
    /// </summary>
    /// <param name="model"></param>
    public virtual void DeleteFromIndex(T model)
    {
        var searchFieldValues = GetUniqueInResultProperties(model);

        // A model without UniqueInResult fields cannot be matched, so nothing is deleted. The
        // delete is committed at once, as in AddOrUpdateDocument.
        if (searchFieldValues.IsEmpty() == false)
        {
            Query query = this.QueryBuilder.CreateQuery<T>(this, ModelProperties, searchFieldValues);

            this.IndexWriter.DeleteDocuments(query);
            this.IndexWriter.Commit();

        }

    }
        
    /// <summary>
    /// Add or update document. If unique in result value is found in index, the entry will be deleted and a new one added
    /// </summary>
    public virtual void AddOrUpdateDocument(T model)
    {

        if (model == null)
        {
            return;
        }

        var searchFieldValue = GetUniqueInResultProperties(model);

        if (searchFieldValue.IsEmpty() == false)
        {

            // Deleting by the unique fields first keeps one entry per unique value; the delete and
            // the add become visible in the same commit.
            var query = this.QueryBuilder.CreateQuery<T>(this, ModelProperties, searchFieldValue);

            if (query != null)
            {
                this.IndexWriter.DeleteDocuments(query);
            }
                    
        }

        
        this.IndexWriter.AddDocument(CreateDocumentFromModel(model, true));
        this.IndexWriter.Commit();

    }

    /// <summary>
    /// Query with index
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    public virtual ICollection Query(string query)
    {
        return QueryIndex(query);
    }

    /// <summary>
    /// Query with index
    /// </summary>
    /// <param name="searchString"></param>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(string searchString)
    {
        return QueryIndex(searchString, this.MaxResults);
    }
        
    /// <summary>
    /// Query index
    /// </summary>
    /// <param name="searchString"></param>
    /// <param name="maxResult"></param>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(string searchString, int maxResult)
    {
        var search = new Dictionary<string, object>();

        // The same trimmed search text is put on every analyzed field; if Slim leaves it empty the
        // dictionary is empty and the overload called below returns null.
        foreach (var prop in ModelProperties.Where(p => p.Analyze))
        {
            var slim = searchString.Slim();

            if (string.IsNullOrEmpty(slim) == false)
            {
                search.Add(prop.IndexName, slim);
            }
        }
            
        return QueryIndex(search, maxResult);


    }

    /// <summary>
    /// Query the index
    /// </summary>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(T model)
    {
        return QueryIndex(model, this.MaxResults);
    }
        
    /// <summary>
    /// Query index
    /// </summary>
    /// <param name="model"></param>
    /// <param name="maxResult"></param>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(T model, int maxResult)
    {
        Dictionary<string, object> searchFieldValue = ModelToSearchFields(model);
            
        return QueryIndex(searchFieldValue, maxResult);
    }

    /// <summary>
    /// Query the index
    /// </summary>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(Dictionary<string, object?> searchFieldValue)
    {
        return QueryIndex(searchFieldValue, this.MaxResults);
    }
        

    /// <summary>
    /// Query the index
    /// </summary>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(Dictionary<string, object?> searchFieldValue, int maxResult)
    {

        if (!IndexExists)
        {
                throw new IndexDoesNotExistException<T>();
        }
            
        // Returns null, not an empty list, when there is nothing to search for.
        if (searchFieldValue.IsEmpty())
        {
            return null;
        }

        // Get query part
        var queryPart = CreateAndPopulateQuery(this, ModelProperties.Where(p => !p.Filter).ToList(), searchFieldValue);
        Filter? filter = null;

        // Get filter part
        var filterProperties = ModelProperties.Where(p => p.Filter).ToList();
        if (filterProperties.IsEmpty() == false)
        {
            var filterQuery = CreateAndPopulateQuery(this, filterProperties, searchFieldValue);

            // A filter query with no clauses would match nothing, so it is left out and all scored
            // hits are kept.
            if (filterQuery != null && filterQuery.Any())
            {
                filter = new QueryWrapperFilter(filterQuery);
            }

        }

        

        var searcher = IndexSearcher;
        try { return Search(searcher, queryPart, filter, maxResult); }
        finally { SearcherManager.Release(searcher); }

    }

    /// <summary>
    /// Search with defined search and filter values
    /// </summary>
    /// <param name="searchFieldValues"></param>
    /// <param name="filterFieldValues"></param>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(Dictionary<string, object>? searchFieldValues,  Dictionary<string, object> filterFieldValues)
    {
        return QueryIndex(searchFieldValues, filterFieldValues, this.MaxResults);
    }
        
    /// <summary>
    /// Search with defined search and filter values
    /// </summary>
    /// <param name="searchFieldValues"></param>
    /// <param name="filterFieldValues"></param>
    /// <param name="maxResult"></param>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(Dictionary<string, object>? searchFieldValues, Dictionary<string, object> filterFieldValues, int maxResult)
    {
        return QueryIndex(searchFieldValues, filterFieldValues, 0, maxResult);
    }

    /// <summary>
    /// Query the index
    /// </summary>
    /// <param name="searchFieldValues"></param>
    /// <param name="filterFieldValues"></param>
    /// <param name="startRow"></param>
    /// <param name="maxResult"></param>
    /// <returns></returns>
    public virtual List<T>? QueryIndex(Dictionary<string, object>? searchFieldValues, Dictionary<string, object> filterFieldValues, int startRow, int maxResult)
    {

        if (!IndexExists)
        {
            throw new IndexDoesNotExistException<T>();
        }
            
        // With no search values all documents match, so filters alone can list the index.
        Query query = searchFieldValues.IsEmpty() == false ? CreateAndPopulateQuery(this, ModelProperties, searchFieldValues) : new MatchAllDocsQuery();

        Filter? queryFilter = null;
        if (filterFieldValues.IsEmpty() == false)
        {
            // MUST makes every filter value narrow the results, while search values left to the
            // default SHOULD only rank them.
            var filterQuery = CreateAndPopulateQuery(this, ModelProperties.ToList(), filterFieldValues, Occur.MUST);
            if (filterQuery.Count() > 0)
            {
                queryFilter = new QueryWrapperFilter(filterQuery);
            }
        }

        var searcher = IndexSearcher;
        try { return Search(searcher, query, queryFilter, startRow, maxResult); }
        finally { SearcherManager.Release(searcher); }

    }


    public virtual BooleanQuery? CreateAndPopulateQuery(Dictionary<string, object> searchFieldValue)
    {
        return CreateAndPopulateQuery(this, ModelProperties, searchFieldValue);
    }
        
    public virtual BooleanQuery? CreateAndPopulateQuery(LuceneModelIndexerAnalyzers analyzers, List<LuceneModelIndexerField> properties, Dictionary<string, object> searchFieldValue)
    {
        return CreateAndPopulateQuery(analyzers, properties, searchFieldValue, null);
    }

    public virtual BooleanQuery? CreateAndPopulateQuery(LuceneModelIndexerAnalyzers analyzers, List<LuceneModelIndexerField> properties, Dictionary<string, object> searchFieldValue, Occur? occur)
    {

        return  this.QueryBuilder.CreateQuery<T>(this, properties, searchFieldValue, occur ?? Occur.SHOULD) as BooleanQuery;
    }


    /// <summary>
    /// Holds the logic to search the index
    /// </summary>
    /// <param name="indexSearcher"></param>
    /// <param name="query"></param>
    /// <param name="maxResults"></param>
    /// <returns></returns>
    public virtual List<T>? Search(IndexSearcher indexSearcher, Query query, Filter queryFilter, int? maxResults)
    {
        return Search(indexSearcher, query, queryFilter, null, maxResults);
    }

    /// <summary>
    /// Holds the logic to search the index
    /// </summary>
    /// <param name="indexSearcher"></param>
    /// <param name="query"></param>
    /// <param name="startRow"></param>
    /// <param name="maxResults"></param>
    /// <returns></returns>
    public virtual List<T>? Search(IndexSearcher indexSearcher, Query query, Filter queryFilter, int? startRow, int? maxResults)
    {

        startRow ??= 0;
        var resultSize = maxResults ?? MaxResultsFallback;

        // Lucene returns the top hits from the first one, so paging asks for startRow + size and
        // skips later; for example startRow 20 and size 10 fetches 30 hits and keeps hits 21 to
        // 30.
        TopDocs resultDocs = indexSearcher.Search(query ?? new MatchAllDocsQuery(), queryFilter, startRow.Value + resultSize);

        var uniqueFields = ModelProperties.Where(f => f.UniqueInResult).ToList();

        return GetResult(indexSearcher, uniqueFields, resultDocs, startRow.Value, resultSize);
    }

    /// <summary>
    /// Take input data and create list of resulting models
    /// </summary>
    /// <param name="indexSearcher"></param>
    /// <param name="uniqueFields"></param>
    /// <param name="resultDocs"></param>
    /// <param name="startRow"></param>
    /// <param name="maxRows"></param>
    /// <returns></returns>
    protected virtual List<T>? GetResult(IndexSearcher indexSearcher, List<LuceneModelIndexerField> uniqueFields, TopDocs resultDocs, int startRow, int maxRows)
    {

        List<T>? result = new();

        foreach (var res in resultDocs.ScoreDocs.Skip(startRow).Take(maxRows))
        {

            var doc = indexSearcher.Doc(res.Doc);

            var iResult = (T)DocumentToModel(doc);

            // Scores are scaled by the best score of the whole search, so the top hit gets 1 and
            // the rest a fraction of it; for example 2.4 over a maximum of 3.2 gives 0.75. The
            // best score comes from all hits, not just this page.
            if (this.IsLuceneScoreModel)
            {
                ((LuceneScoreModel)iResult).Score = res.Score / resultDocs.MaxScore;
            }

            if (result.Count == 0 || uniqueFields.IsEmpty())
            {
                result.Add(iResult);
                continue;
            }

            // isDuplicate is set when an earlier result has the same value in any one unique field,
            // and such a hit is then skipped; the first hit for a value is kept, so the higher
            // score wins. Removing repeats happens after paging, so a page can hold fewer than
            // maxRows models.
            bool isDuplicate = false;
            foreach (var existingResult in result)
            {
                foreach (var uniqueField in uniqueFields)
                {
                    if (Equals(uniqueField.Property.GetValue(existingResult), uniqueField.Property.GetValue(iResult)))
                    {
                        isDuplicate = true;
                        break;
                    }
                }
            }

            if (!isDuplicate)
            {
                result.Add(iResult);
            }

        }

        return result;
    }

    /// <summary>
    /// Search for matching properties in models an document
    /// </summary>
    /// <param name="doc"></param>
    /// <returns></returns>
    public virtual bool MatchDocumentWithModel(Document doc)
    {

        foreach (var field in doc.Fields)
        {
            // The document matches only when every one of its fields is a known index name or its
            // search copy; a field missing from the document does not cause a mismatch.
            if (ModelProperties.FirstOrDefault(p => p.IndexName == field.Name || p.IndexName.SearchFieldName() == field.Name) == null)
            {
                // If field not exists, it means that the document does not depicts the model and should not be used
                return false;
            }
        }

        return true;

    }

    /// <summary>
    /// Get model from document
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    public virtual object DocumentToModel(Document document)
    {
        T model = new T();

        // Updates properties

        foreach (var field in ModelProperties)
        {
            // Fields not marked AddToResult keep the value set by new T(), so the model returned
            // is only partly filled.
            if (field.AddToResult == false)
            {
                continue;
            }

            var value = document.GetValue(field);

            if (value != null)
            {
                field.Property.SetValue(model, value);
            }
        }

        return model;
    }

}
