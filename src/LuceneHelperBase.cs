/*
 * Keeps one indexer per model type under StoragePath and builds it on the first request for that
 * type. Get, GetExistingIndexer and RegisteredTypes all lock the LuceneHelperBase type object, so
 * every instance shares one lock while each instance keeps its own dictionary.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaraNo.Cms.Lucene;

public abstract class LuceneHelperBase
{
    /// <summary>
    /// Where to store index sub folders
    /// </summary>
    public virtual string? StoragePath { get; protected set; }

    /// <summary>
    /// Gets or create lucene indexer for model
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public LuceneModelIndexer<T>? Get<T>() where T : class, new()
    {
        // A null or empty path fails before the lock, so no indexer is built without a folder.
        if (string.IsNullOrEmpty(this.StoragePath))
        {
            throw new Exception("Lucene storage path not set");
        }

        LuceneIndexer? indexer = null;

        lock (typeof(LuceneHelperBase))
        {
            if (!this.Indexers.ContainsKey(typeof(T)))
            {
                // Create reads the model's properties once; later calls for the same T return this
                // same indexer.
                var newIndexer = LuceneModelIndexer<T>.Create(this.StoragePath);
                this.Indexers.Add(typeof(T), newIndexer);
                indexer = newIndexer;
            }
            else
            {
                indexer = this.Indexers[typeof(T)];
            }
        }

        // The cast holds because the key typeof(T) is only ever added with a
        // LuceneModelIndexer<T>.
        return (LuceneModelIndexer<T>?)indexer;
    }


    /// <summary>
    /// Copies the keys under the lock that Get registers with.
    /// </summary>
    public List<Type> RegisteredTypes { get { lock (typeof(LuceneHelperBase)) return Indexers.Keys.ToList(); } }
        
    /// <summary>
    /// Returns null for a type that Get has not built yet, and never builds one itself.
    /// </summary>
    public LuceneIndexer? GetExistingIndexer(Type modelType)
    { 
        lock (typeof(LuceneHelperBase))
        {
            if (!this.Indexers.ContainsKey(modelType))
            {
                return null;
            }

            return this.Indexers[modelType];
        }
    }
        
    private Dictionary<Type, LuceneIndexer> Indexers { get; set; } = new Dictionary<Type, LuceneIndexer>();

}
