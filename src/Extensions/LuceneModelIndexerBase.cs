/*
 * Maps model properties to Lucene documents and back, and holds the shared Lucene state an indexer
 * needs. DocumentExtensions.AddField turns one LuceneModelIndexerField and its value into stored
 * fields, picking the field kind from the value's type code, and GetValue reads stored values back
 * into the property's type. LuceneModelIndexerBase builds the analyzers, the IndexWriter and a
 * SearcherManager on first access to any of them, and offers a coarse cross-thread lock through
 * WaitForLock and Unlock. NormalizeIndexValue and NormalizeSearchValue shape values so query terms
 * take the same form AddField wrote. Searchers taken from IndexSearcher must be handed back with
 * SearcherManager.Release.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.De;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Nl;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using QuaraNo.Common;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.Formatting;
using QuaraNo.Common.Lucene;
using QuaraNo.Orm;
using QuaraNo.Cms.Lucene.Extensions;

namespace QuaraNo.Cms.Lucene.Extensions
{
    public static class DocumentExtensions
    {
        /// <summary>
        /// Prefixes the name with "_txt_", so "Title" becomes "_txt_Title"; AddField keeps the
        /// lowercased search copy of a string under this name, apart from the raw value under the
        /// plain name.
        /// </summary>
        public static string SearchFieldName(this string name)
        {
            return $"_txt_{name}";
        }
        /// <summary>
        /// Lowercases to Latin letters, then splits into lowercase words, and the ?? turns a null
        /// result into an empty string. NormalizeSearchValue runs the same steps for analyzed,
        /// non-exact queries, so query text matches what was indexed.
        /// </summary>
        public static string PrepareStringValueAsField(string value)
        {
            return value.UnicodeToLatinLowercase().BreakIntoWordsLowercase() ?? string.Empty;
        }
        /// <summary>
        /// Adds the field with its weight boost applied.
        /// </summary>
        public static void AddField(this global::Lucene.Net.Documents.Document doc, LuceneModelIndexerField field, object value)
        {
            AddField(doc, field, value, false);
        }
        /// <summary>
        /// Converts the value to the field kind chosen by the type code of PropertyType after
        /// NormalizeFieldType. Type codes not listed in the switch, and values that convert to
        /// null, add nothing. Pass skipBoost to keep the default boost whatever the Weight.
        /// </summary>
        public static void AddField(this global::Lucene.Net.Documents.Document doc, LuceneModelIndexerField field, object value, bool skipBoost)
        {
            var name = field.IndexName;
            var propertyType = field.PropertyType;
            var exactMatch = field.ExactMatch;
            var analyze = field.Analyze;
            var weight = field.Weight;

            global::Lucene.Net.Documents.Field? indexField = null;
            string? stringValue;
            switch (Type.GetTypeCode(propertyType.NormalizeFieldType()))
            {
                case TypeCode.Char:
                case TypeCode.String:
                    {
                        // If the slimmed string is null or empty, nothing is added at all, not
                        // even the raw StringField.
                        if (!String.IsNullOrEmpty(stringValue = ((string)value).Slim()))
                        {
                            // The raw value is indexed and stored under the plain name for exact
                            // term lookups and reading back, and a second lowercased copy is
                            // stored under the prefixed search name.
                            doc.Add(new global::Lucene.Net.Documents.StringField(name, stringValue, global::Lucene.Net.Documents.Field.Store.YES));
                            // Unanalyzed or exact-match fields keep the whole lowercased value as
                            // one untokenized term; otherwise the value is split into words and
                            // stored as an analyzed TextField.
                            if (!analyze || exactMatch)
                                indexField = new global::Lucene.Net.Documents.StringField(name.SearchFieldName(), stringValue.UnicodeToLatinLowercase(), global::Lucene.Net.Documents.Field.Store.YES);
                            else
                                indexField = new global::Lucene.Net.Documents.TextField(name.SearchFieldName(), PrepareStringValueAsField(stringValue), global::Lucene.Net.Documents.Field.Store.YES);
                        }
                        break;
                    }
                // Booleans and integer types up to 32 bits all become Int32Field; on the search
                // side NormalizeSearchValue turns a boolean into 1 or 0.
                case TypeCode.Boolean:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    {
                        var intValue = ConvertValue.To<int?>(value);
                        if (intValue != null)
                            indexField = new global::Lucene.Net.Documents.Int32Field(name, intValue.Value, global::Lucene.Net.Documents.Field.Store.YES);
                        break;
                    }
                // UInt32 needs 64 bits, so it goes with Int64 and UInt64; DateTime is also stored
                // as a long, which GetValue decodes back digit by digit.
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.DateTime:
                    {
                        var longValue = ConvertValue.To<long?>(value);
                        if (longValue != null)
                            indexField = new global::Lucene.Net.Documents.Int64Field(name, longValue.Value, global::Lucene.Net.Documents.Field.Store.YES);
                        break;
                    }
                // Single, Double and Decimal are all stored as doubles.
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    {
                        var doubleValue = ConvertValue.To<double?>(value);
                        if (doubleValue != null)
                        {
                            indexField = new global::Lucene.Net.Documents.DoubleField(name, doubleValue.Value, global::Lucene.Net.Documents.Field.Store.YES);
                        }
                        break;
                    }
            }

            // Reached for unlisted type codes, null conversions and empty strings.
            if (indexField == null)
                return;

            // Medium weight and any other value keep the default boost of 1; boost applies only to
            // the final field, never to the plain StringField added earlier, and only where the
            // field keeps norms, as Lucene refuses a boost on numeric and untokenized fields.
            if (!skipBoost && !indexField.IndexableFieldType.OmitNorms)
            {
                switch (weight)
                {
                    case FieldWeight.Low: indexField.Boost = 0.5f; break;
                    case FieldWeight.High: indexField.Boost = 4; break;
                }
            }

            doc.Add(indexField);
        }

        /// <summary>
        /// Reads the stored values under the plain IndexName, which for strings is the raw value,
        /// not the lowercased search copy. It converts them to the property's type and returns null
        /// when the document has no such field.
        /// </summary>
        public static object? GetValue(this global::Lucene.Net.Documents.Document document, LuceneModelIndexerField modelProperty)
        {
            var docValue = document.GetValues(modelProperty.IndexName);

            if (docValue == null || docValue.Length == 0)
                return null;

            // The list is created from the declared property type through Activator, so that type
            // needs a public parameterless constructor. Each stored value is converted to
            // PropertyType, the element type. If the created object is not an IList, value is
            // null, nothing is added and null is returned.
            if (modelProperty.IsList)
            {
                var value = Activator.CreateInstance(modelProperty.Property.PropertyType) as System.Collections.IList;
                foreach (var listValue in docValue)
                {
                    // Enum values were stored as numbers, so they pass through int? before
                    // ConvertTo builds the enum.
                    if (modelProperty.IsEnum)
                    {
                        value?.Add(ConvertValue.ConvertTo(modelProperty.PropertyType, ConvertValue.To<int?>(listValue)));
                    }
                    else
                    {
                        value?.Add(ConvertValue.ConvertTo(modelProperty.PropertyType, listValue));
                    }
                }
                return value;
            }

            // Single-valued properties use only the first stored value; any further values are
            // ignored.
            if (modelProperty.IsEnum)
            {
                return ConvertValue.ConvertTo(modelProperty.PropertyType, ConvertValue.To<int?>(docValue[0]));
            }
            else if (modelProperty.PropertyType.NormalizeFieldType() == typeof(DateTime))
            {
                // A stored value that does not convert to a long gives null rather than a date.
                var total = ConvertValue.To<long?>(docValue[0]);
                if (total == null) return null;

                // The long is read as the decimal digits yyyyMMddHHmmss: % drops the digits above
                // a unit and / drops those below it. The year is the four digits above the lowest
                // ten, and the second is the last two. A digit group out of range, such as a month
                // of 13, makes the DateTime constructor throw ArgumentOutOfRangeException.
                int year = (int)(total % 100000000000000 / 10000000000);
                int month = (int)(total % 10000000000 / 100000000);
                int day = (int)(total % 100000000 / 1000000);
                int hour = (int)(total % 1000000 / 10000);
                int minute = (int)(total % 10000 / 100);
                int second = (int)(total % 100);

                return new DateTime(year, month, day, hour, minute, second);
            }
            else
            {
                return ConvertValue.ConvertTo(modelProperty.PropertyType, docValue[0]);
            }
        }
    }
}

namespace QuaraNo.Cms.Lucene
{
    /// <summary>
    /// Describes how one model property is indexed and searched. AddField and NormalizeSearchValue
    /// read Analyze and ExactMatch, and Weight sets the boost.
    /// </summary>
    public class LuceneModelIndexerField
    {
        public FieldWeight Weight { get; set; } = FieldWeight.Medium;
        public bool? Wildcard { get; set; } = true;

        /// <summary>
        /// Left out of data-contract serialization; it is the reflection handle that
        /// ModelToSearchFields matches against.
        /// </summary>
        [IgnoreDataMember]
        public PropertyInfo Property { get; set; }
        public string IndexName { get; set; }
        public bool AddToResult { get; set; }
        public bool UniqueInResult { get; set; }
        public bool Analyze { get; set; }
        public bool ExactMatch { get; set; }
        public bool Must { get; set; }
        /// <summary>
        /// For lists this is the element type GetValue converts each stored value to, while
        /// Property.PropertyType is the list type itself.
        /// </summary>
        public Type PropertyType { get; set; }
        public bool IsList { get; set; }
        public bool IsEnum { get; set; }
        public bool Filter { get; set; }
        public Common.AvailableCultures[]? Languages { get; set; }
        public WhereCondition ListCondition { get; set; }
    }


    public abstract partial class LuceneModelIndexerBase : IDisposable, LuceneModelIndexerAnalyzers
    {
        /// <summary>
        /// All analyzers and the writer config are created against Lucene 4.8.
        /// </summary>
        public const LuceneVersion Version = LuceneVersion.LUCENE_48;

        #region Dispose
        /// <summary>
        /// The searcher manager is closed before the writer it was opened from, and the analyzers
        /// last, because the writer was configured with the default one.
        /// </summary>
        public virtual void Dispose()
        {
            _searcherManager?.Dispose();
            _indexWriter?.Dispose();
            _defaultAnalyzer?.Dispose();
            _defaultAnalyzerEN?.Dispose();
            _defaultAnalyzerNL?.Dispose();
            _defaultAnalyzerDE?.Dispose();
        }
        #endregion


        #region Analyzers
        private Analyzer? _defaultAnalyzer;
        /// <summary>
        /// Each analyzer getter runs Init first, so reading any analyzer also opens the writer and
        /// the searcher manager.
        /// </summary>
        public virtual Analyzer DefaultAnalyzer
        {
            get
            {
                Init();
                return _defaultAnalyzer!;
            }
        }

        private Analyzer? _defaultAnalyzerEN;
        public virtual Analyzer DefaultAnalyzerEN
        {
            get
            {
                Init();
                return _defaultAnalyzerEN!;
            }
        }

        private Analyzer? _defaultAnalyzerNL;
        public virtual Analyzer DefaultAnalyzerNL
        {
            get
            {
                Init();
                return _defaultAnalyzerNL!;
            }
        }

        private Analyzer? _defaultAnalyzerDE;
        public virtual Analyzer DefaultAnalyzerDE
        {
            get
            {
                Init();
                return _defaultAnalyzerDE!;
            }
        }
        #endregion


        #region Common stopwords
        /// <summary>
        /// Characters and operators that carry meaning in Lucene's classic query syntax.
        /// </summary>
        public static readonly string[] SpecialLuceneCharacters = ["\\",
                                                                   "+", "-", "&&", "||", "!",
                                                                   "(", ")", "{", "}", "[", "]",
                                                                   "^", "\"", "~", "*", "?", ":"];
        public static readonly string[] RemoveWords = ["the", "of", "in", "en"];
        #endregion

        #region Storage
        public string? StoragePath { get; set; }

        /// <summary>
        /// The folder the index is written to; the model indexer opens it on first use.
        /// </summary>
        protected abstract global::Lucene.Net.Store.Directory Directory { get; }

        /// <summary>
        /// 0 when free and 1 when held by WaitForLock; it changes only through Interlocked.
        /// </summary>
        private int locked = 0;
        private IndexWriter? _indexWriter; // Protected with an monitor (lock ...)
        private SearcherManager? _searcherManager; // Protected with an monitor (lock ...)

        /// <summary>
        /// The first test skips the lock once the writer exists; the second stops a thread that
        /// waited on the lock from creating a second writer. The lock is on the runtime type, so
        /// all instances of one concrete indexer class initialize one at a time. Analyzers come
        /// first because the writer config needs the default one.
        /// </summary>
        private void Init()
        {
            if (_indexWriter != null)
                return;

            lock (this.GetType())
            {
                if (_indexWriter != null)
                    return;

                _defaultAnalyzer = new StandardAnalyzer(LuceneModelIndexerBase.Version);
                _defaultAnalyzerEN = new EnglishAnalyzer(LuceneModelIndexerBase.Version);
                _defaultAnalyzerNL = new DutchAnalyzer(LuceneModelIndexerBase.Version);
                _defaultAnalyzerDE = new GermanAnalyzer(LuceneModelIndexerBase.Version);

                // CREATE_OR_APPEND opens an existing index in Directory, or creates one if none is
                // there.
                var indexConfig = new IndexWriterConfig(LuceneModelIndexerBase.Version, _defaultAnalyzer) { OpenMode = OpenMode.CREATE_OR_APPEND };
                _indexWriter = new IndexWriter(Directory, indexConfig);
                // With true, refreshed searchers apply pending deletes, so deleted documents stop
                // matching; null selects the default searcher factory.
                _searcherManager = new SearcherManager(_indexWriter, true, null);
            }
        }
        public virtual SearcherManager SearcherManager { get { Init(); return _searcherManager!; } }
        /// <summary>
        /// Blocks until the searcher reflects the writer's latest changes, then hands out a
        /// reference-counted searcher. Every caller must give it back with SearcherManager.Release,
        /// as Count does.
        /// </summary>
        public virtual IndexSearcher IndexSearcher
        {
            get
            {
                SearcherManager.MaybeRefreshBlocking();
                return SearcherManager.Acquire();
            }
        }

        public virtual int Count
        {
            get
            {
                var searcher = IndexSearcher;
                // NumDocs counts live documents only, so deleted ones not yet merged away are left
                // out.
                try { return searcher.IndexReader.NumDocs; }
                finally { SearcherManager.Release(searcher); }
            }
        }

        protected virtual IndexWriter IndexWriter
        {
            get
            {
                Init();
                return _indexWriter!;
            }
        }

        /// <summary>
        /// Starts signaled, so the first caller of WaitForLock does not block; it is reset while
        /// the lock is held.
        /// </summary>
        private ManualResetEvent waitForUnlock = new ManualResetEvent(true);
        /// <summary>
        /// Tries an atomic swap of locked from 0 to 1. A thread that loses waits on the event for
        /// up to 500 ms before trying again, so a missed signal costs at most that delay. The lock
        /// is not reentrant: a holder that calls again waits until another thread calls Unlock.
        /// </summary>
        protected virtual void WaitForLock()
        {
            while (true)
            {
                if (Interlocked.Exchange(ref locked, 1) == 0)
                {
                    waitForUnlock.Reset();
                    break;
                }
                waitForUnlock.WaitOne(500);
            }
        }

        /// <summary>
        /// Clears the flag before signalling, so woken waiters find it free; it does not check
        /// which thread took the lock.
        /// </summary>
        protected virtual void Unlock()
        {
            Interlocked.Exchange(ref locked, 0);
            waitForUnlock.Set();
        }

        #endregion

        #region Model-to-Index
        public virtual List<LuceneModelIndexerField> ModelProperties { get; } = [];

        /// <summary>
        /// Maps IndexName to the model's current value for each public property that has an entry
        /// in ModelProperties, leaving out null and DBNull. Two entries sharing an IndexName make
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        public virtual Dictionary<string, object> ModelToSearchFields(object model)
        {
            if (model == null)
                throw new NullReferenceException();

            var result = new Dictionary<string, object>();

            foreach (var property in model.GetType().GetProperties())
            {
                var indexProperty = ModelProperties.FirstOrDefault(p => p.Property == property);
                if (indexProperty != null)
                {
                    var value = property.GetValue(model);
                    if (value != null && value != DBNull.Value)
                    {
                        result.Add(indexProperty.IndexName, value);
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Enums with ExactMatch become their int. Otherwise Type.GetTypeCode of an enum gives its
        /// underlying type's code, so the enum value takes a numeric case and is returned
        /// unchanged.
        /// </summary>
        public static object? NormalizeIndexValue(LuceneModelIndexerField field, object? value)
        {
            if (value == null) return null;

            var propType = value.GetType().NormalizeFieldType();
            if (propType.IsEnum && field.ExactMatch)
                return (int)value;

            return NormalizeIndexValue(Type.GetTypeCode(propType), value);
        }
        /// <summary>
        /// Returns the value in the form stored in the index: strings as text, booleans as 1 or 0,
        /// DateTime as the long from ToTimestamp, numbers unchanged and anything else null.
        /// </summary>
        public static object? NormalizeIndexValue(TypeCode typecode, object? value)
        {
            if (value == null) return null;

            switch (typecode)
            {
                case TypeCode.Char:
                case TypeCode.String:
                    return value.ToString();
                case TypeCode.Boolean:
                    return (bool)value ? 1 : 0;
                case TypeCode.DateTime:
                    return ConvertValue.To<DateTime>(value).ToTimestamp();
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return value;
                case TypeCode.Object:
                case TypeCode.Empty:
                case TypeCode.DBNull:
                default:
                    return null;
            }
        }
        /// <summary>
        /// Same as NormalizeIndexValue except for strings, which are lowercased or word-split to
        /// match AddField. exactMatch is true when the field is unanalyzed or marked ExactMatch,
        /// the same test AddField uses.
        /// </summary>
        public static object? NormalizeSearchValue(LuceneModelIndexerField field, object? value)
        {
            if (value == null) return null;

            var propType = value.GetType().NormalizeFieldType();
            if (propType.IsEnum && field.ExactMatch)
                return (int)value;

            return NormalizeSearchValue(Type.GetTypeCode(propType), value, !field.Analyze || field.ExactMatch);
        }
        /// <summary>
        /// For callers without a field description, who decide exactMatch themselves.
        /// </summary>
        public static object? NormalizeSearchValue(object? value, bool exactMatch)
        {
            if (value == null) return null;
            return NormalizeSearchValue(Type.GetTypeCode(value.GetType().NormalizeFieldType()), value, exactMatch);

        }
        public static object? NormalizeSearchValue(TypeCode typecode, object? value, bool exactMatch)
        {
            if (value == null) return null;

            switch (typecode)
            {
                case TypeCode.Char:
                case TypeCode.String:
                    {
                        // Exact matches lowercase the whole string to compare with the single
                        // StringField term; otherwise the text is word-split as
                        // PrepareStringValueAsField did at index time.
                        return exactMatch ?
                            value.ToString()!.UnicodeToLatinLowercase() :
                            DocumentExtensions.PrepareStringValueAsField(value.ToString()!);
                    }
                case TypeCode.Boolean:
                    return (bool)value ? 1 : 0;
                case TypeCode.DateTime:
                    return ConvertValue.To<DateTime>(value).ToTimestamp();
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return value;
                case TypeCode.Object:
                case TypeCode.Empty:
                case TypeCode.DBNull:
                default:
                    return null;
            }

        }
        #endregion
    }

    /// <summary>
    /// The true argument turns any use of this class into a compile error.
    /// </summary>
    [Obsolete("MultipleModelSearcher is not current usable with the LuceneQueryBuilder", true)]
    public class MultipleModelSearcher
    {
    }

    /// <summary>
    /// Dispose closes only indexReader; indexSearcher is left as is.
    /// </summary>
    public class LucenePortableSearcherModel : IDisposable
    {
        public IndexReader? indexReader { get; set; }
        public IndexSearcher? indexSearcher { get; set; }
        public void Dispose()
        {
            if (indexReader != null)
                indexReader.Dispose();
        }
    }

}
