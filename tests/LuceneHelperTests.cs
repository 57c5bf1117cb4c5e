/*
 * Checks how LuceneHelper hands out indexers and reads model types. It covers one cached indexer
 * per type, failures for an unusable storage path or a missing index, creating and clearing an
 * index, which properties become fields, and the property hash built from attributes. Each private
 * nested class is a small model made to hit one rule.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Lucene.Exceptions;
using QuaraNo.Cms.Lucene.Extensions;
using QuaraNo.Common.Lucene;
using Xunit;

namespace QuaraNo.Cms.Lucene.Tests;

public class LuceneHelperTests : IndexTest
{
    /// <summary>
    /// Has no LuceneIndex attribute, so its property hash is expected to be null.
    /// </summary>
    private class Unmarked
    {
        public string? Name { get; set; }
    }

    private class Ignored
    {
        [LuceneIndex]
        public string? Name { get; set; }

        /// <summary>
        /// Carries both attributes; the test expects LuceneIgnore to win and only Name to be
        /// indexed.
        /// </summary>
        [LuceneIndex, LuceneIgnore]
        public string? Secret { get; set; }

        public string? Plain { get; set; }
    }

    private class WithArray
    {
        [LuceneIndex]
        public string[]? Names { get; set; }
    }

    /// <summary>
    /// Hashed and HashedHigh differ only in Weight, so equal hashes would mean Weight is left out
    /// of the hash.
    /// </summary>
    private class Hashed
    {
        [LuceneIndex(Weight = FieldWeight.Low)]
        public string? Name { get; set; }
    }

    private class HashedHigh
    {
        [LuceneIndex(Weight = FieldWeight.High)]
        public string? Name { get; set; }
    }

    [Fact]
    public void Get_HandsOutOneIndexerPerType()
    {
        Assert.Null(Helper.GetExistingIndexer(typeof(Product)));

        var first = Helper.Get<Product>();

        Assert.Same(first, Helper.Get<Product>());
        Assert.Same(first, Helper.GetExistingIndexer(typeof(Product)));
        Assert.Equal([typeof(Product)], Helper.RegisteredTypes);
        // Get is expected to create the lucene folder under the storage path.
        Assert.True(Directory.Exists(Path.Combine(Folder, "lucene")));
    }

    [Fact]
    public void Get_FailsWithoutUsableStoragePath()
    {
        // Without a PrivateStoragePath the path is null, and any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => new LuceneHelper(new CmsApplicationInfo()).Get<Product>());

        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, "file");
        File.WriteAllText(file, "");
        // An existing file where a folder is expected must give a plain Exception carrying this
        // message.
        var error = Assert.Throws<Exception>(() => new LuceneHelper(new CmsApplicationInfo { PrivateStoragePath = file }).Get<Product>());
        Assert.Contains("Failed to get or create storage path", error.Message);
    }

    [Fact]
    public void QueryIndex_BeforeAnyIndex_Throws()
    {
        Assert.Throws<IndexDoesNotExistException<Product>>(() => Helper.Get<Product>()!.QueryIndex("laptop"));
    }

    [Fact]
    public void CreateIndex_ThenDeleteAll()
    {
        var indexer = Indexed();

        Assert.True(indexer.IndexExists);
        Assert.Equal(3, indexer.Count);

        indexer.DeleteAll();

        Assert.Equal(0, indexer.Count);
        Assert.Empty(indexer.ReadIndex());
    }

    [Fact]
    public void Create_IndexesOnlyMarkedProperties()
    {
        var indexer = Helper.Get<Ignored>()!;

        Assert.Equal(["Name"], indexer.ModelProperties.Select(p => p.IndexName));
        // An array property is expected to make Get throw NotImplementedException, unlike the
        // List<string> Tags on Product.
        Assert.Throws<NotImplementedException>(() => Helper.Get<WithArray>());
    }

    [Fact]
    public void CreatePropertyHash_FollowsAttributes()
    {
        var hash = typeof(Hashed).CreatePropertyHash();

        Assert.NotNull(hash);
        Assert.Equal(hash, typeof(Hashed).CreatePropertyHash());
        Assert.NotEqual(hash, typeof(HashedHigh).CreatePropertyHash());
        Assert.Null(typeof(Unmarked).CreatePropertyHash());
    }
}
