/*
 * Reads over a whole index and fingerprints an indexed model type. DistinctValue walks every live
 * document with ForEach, decodes one field through GetValue and releases its searcher afterwards.
 * CreatePropertyHash reduces a type's Lucene attribute settings to a SHA-256 string, so any change
 * in those settings gives a different hash.
 */
using Lucene.Net.Index;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using QuaraNo.Common.Encryption;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.Formatting;
using QuaraNo.Common.Lucene;

namespace QuaraNo.Cms.Lucene.Extensions
{
    public static class LuceneIndexExtensions
    {
        /// <summary>
        /// The field is looked up first, so an unknown name throws before a searcher is acquired.
        /// Non-null values go into a HashSet so duplicates collapse, and the list follows the set's
        /// order, not the index's. The searcher is released even if decoding throws.
        /// </summary>
        public static List<TV?> DistinctValue<TV>(this LuceneIndexer indexer, string fieldName)
        {
            var foundSet = new HashSet<TV?>();

            var property = indexer.ModelProperties.FirstOrDefault(m => m.IndexName == fieldName)
                                ?? throw new Exception($"Field {fieldName} not found");
            var searcher = indexer.IndexSearcher;
            var indexReader = searcher.IndexReader;

            try
            {
                indexReader.ForEach(document =>
                {
                    var value = document.GetValue<TV>(property);
                    if (value != null)
                        foundSet.Add(value);
                });
            }
            finally
            {
                indexer.SearcherManager.Release(searcher);
            }

            return foundSet.ToList();
        }

        /// <summary>
        /// With a null action the null-conditional call skips loading documents. The same reader is
        /// returned so calls can chain.
        /// </summary>
        public static IndexReader ForEach(this IndexReader indexReader, Action<global::Lucene.Net.Documents.Document> action)
        {
            // Deleted documents keep their ids until a merge, so all ids below MaxDoc are visited
            // and those that are not live are skipped.
            var liveDocs = MultiFields.GetLiveDocs(indexReader);
            for (int i = 0; i < indexReader.MaxDoc; i++)
            {
                if (liveDocs == null || liveDocs.Get(i))
                    action?.Invoke(indexReader.Document(i));
            }
            return indexReader;
        }
        /// <summary>
        /// Casts the untyped result, so TV must match the decoded type (the list type for list
        /// fields), or the cast throws InvalidCastException.
        /// </summary>
        public static TV? GetValue<TV>(this global::Lucene.Net.Documents.Document document, LuceneModelIndexerField modelProperty)
        {
            return (TV?)document.GetValue(modelProperty);
        }
    }

    public static class LuceneModelExtensions
    {
        #region Hash
        /// <summary>
        /// Depends only on T, not on the indexer instance.
        /// </summary>
        public static string? IndexerHash<T>(this LuceneModelIndexer<T> indexer) where T : class, new()
        {
            return CreatePropertyHash(typeof(T));
        }

        /// <summary>
        /// Builds a text from each public, writable instance property carrying
        /// LuceneIndexAttribute, in name order. Each entry is the type's full name and the property
        /// name, then ";Name=Value" for each public attribute property, also in name order. Returns
        /// null if no property qualifies.
        /// </summary>
        public static string? CreatePropertyHash(this Type indexType)
        {
            var builder = new StringBuilder();
            foreach (var prop in indexType.GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.Name))
            {
                if (prop.CanWrite == false) continue;

                var attr = prop.GetCustomAttributes(typeof(LuceneIndexAttribute), true).FirstOrDefault() as LuceneIndexAttribute;
                if (attr == null) continue;

                builder.Append($"{indexType.FullName}.{prop.Name}");
                foreach (var attrProp in typeof(LuceneIndexAttribute).GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.Name))
                    builder.Append($";{attrProp.Name}={attrProp.GetValue(attr)}");
            }

            if (builder.Length == 0) return null;

            return Hashing.SHA256Hash(builder.ToString());

        }
        #endregion
    }

}
