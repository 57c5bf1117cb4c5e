/*
 * Shared base for the Lucene tests. Each test instance gets its own temporary folder, a
 * LuceneHelper rooted there, a fixed set of three products and a shortcut that indexes them. xUnit
 * builds a new instance for every test and calls Dispose after it. Dispose disposes each indexer
 * the helper registered, then deletes the folder that holds their index files.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Lucene;
using QuaraNo.Common.Lucene;

namespace QuaraNo.Cms.Lucene.Tests;

public enum Kind { Bag, Computer, Book }

/// <summary>
/// Implementing LuceneScoreModel makes search hits carry their relative Score, which the text
/// search test checks.
/// </summary>
public class Product : LuceneScoreModel
{
    [LuceneIndex(UniqueInResult = true, ExactMatch = true, Weight = FieldWeight.High)]
    public string? Sku { get; set; }

    [LuceneIndex]
    public string? Name { get; set; }

    [LuceneIndex(Analyze = false, Weight = FieldWeight.Low)]
    public int Stock { get; set; }

    /// <summary>
    /// Only B-1 sets Grade, so the other two products index the default char.
    /// </summary>
    [LuceneIndex(ExactMatch = true)]
    public char Grade { get; set; }

    [LuceneIndex(Analyze = false)]
    public double Price { get; set; }

    [LuceneIndex(Analyze = false)]
    public DateTime Added { get; set; }

    [LuceneIndex(Filter = true, Analyze = false)]
    public bool Active { get; set; }

    [LuceneIndex(Analyze = false)]
    public Kind Kind { get; set; }

    [LuceneIndex]
    public List<string>? Tags { get; set; }

    public float Score { get; set; }
}

/// <summary>
/// Gives each test its own storage folder and a helper on it, as a CMS hands it in.
/// </summary>
public abstract class IndexTest : IDisposable
{
    /// <summary>
    /// The Guid makes the folder unique to each test instance, so no two tests share an index.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "lucene-test-" + Guid.NewGuid());
    protected readonly LuceneHelper Helper;

    protected IndexTest()
    {
        Helper = new LuceneHelper(new CmsApplicationInfo { PrivateStoragePath = Folder });
    }

    /// <summary>
    /// A new list is built on every call, so a test can change an item without touching what
    /// Indexed stored. The list is in Sku order, which ReadTests relies on when it zips it with
    /// results sorted by Sku.
    /// </summary>
    protected static List<Product> Products() =>
    [
        new() { Sku = "A-1", Name = "Red laptop bag", Stock = 5, Price = 19.5, Added = new DateTime(2024, 3, 15, 9, 30, 7), Active = true, Kind = Kind.Bag, Tags = ["sale", "red"] },
        new() { Sku = "A-2", Name = "Blue laptop", Stock = 2, Price = 899, Added = new DateTime(2023, 12, 1, 18, 0, 59), Active = true, Kind = Kind.Computer, Tags = ["new", "bag"] },
        new() { Sku = "B-1", Name = "Cooking book", Stock = 0, Price = 12.25, Added = new DateTime(2022, 1, 2, 3, 4, 5), Active = false, Kind = Kind.Book, Tags = ["sale"], Grade = 'B' },
    ];

    protected LuceneModelIndexer<Product> Indexed()
    {
        var indexer = Helper.Get<Product>()!;
        indexer.CreateIndex(Products());
        return indexer;
    }

    public void Dispose()
    {
        // GetExistingIndexer may give null or an indexer that isn't IDisposable; the as cast with
        // ?. skips both.
        foreach (var type in Helper.RegisteredTypes)
            (Helper.GetExistingIndexer(type) as IDisposable)?.Dispose();
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }
}
