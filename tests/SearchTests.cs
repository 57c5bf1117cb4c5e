/*
 * Checks searching an index of the three shared products in several ways. It covers free text, a
 * model, field dictionaries with and without a filter, paging, de-duplication by the unique field,
 * a field with a language, the query builder, and adding clauses to a caller's BooleanQuery. It
 * also checks that every read releases the searcher it took, and that adds and deletes reach the
 * committed index.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using QuaraNo.Cms.Lucene.Extensions;
using QuaraNo.Common.Lucene;
using Xunit;

namespace QuaraNo.Cms.Lucene.Tests;

public class SearchTests : IndexTest
{
    /// <summary>
    /// Title lists the language "en", so searching it goes through the analyzer for that culture.
    /// </summary>
    private class Article
    {
        [LuceneIndex(UniqueInResult = true, ExactMatch = true)]
        public string? Code { get; set; }

        [LuceneIndex(Languages = ["en"])]
        public string? Title { get; set; }
    }

    /// <summary>
    /// The null-forgiving operator lets a null result fail the test with an exception instead of
    /// passing silently.
    /// </summary>
    private static List<string?> Skus(IEnumerable<Product>? products) => products!.Select(p => p.Sku).ToList();

    [Fact]
    public void QueryIndex_Text_FindsByAnyAnalysedFieldBestFirst()
    {
        var indexer = Indexed();

        var found = indexer.QueryIndex("bag")!;

        Assert.Equal(["A-1", "A-2"], Skus(found).Order());
        // Scores are relative: the best hit has exactly 1 and the others less. A-1 has bag in its
        // Name, while A-2 has it only as a tag.
        Assert.Equal(1, found[0].Score);
        Assert.True(found[1].Score < 1);
        // A-2's Name has laptop but not red, and only A-1 comes back, so every word has to match.
        Assert.Equal(["A-1"], Skus(indexer.QueryIndex("red laptop")));
        // Blank text gives null rather than an empty list.
        Assert.Null(indexer.QueryIndex("  "));
    }

    [Fact]
    public void QueryIndex_Model_RanksByItsValuesWithinItsFilter()
    {
        // B-1 drops out through the Active filter. Default values in the model, such as Stock 0,
        // do not exclude A-1 or A-2.
        var found = Indexed().QueryIndex(new Product { Name = "laptop", Active = true });

        Assert.Equal(["A-1", "A-2"], Skus(found).Order());
    }

    [Fact]
    public void QueryIndex_Dictionary_MatchesEachKindOfField()
    {
        var indexer = Indexed();
        var products = Products();

        // One lookup for each kind of field: int, double, enum, char, DateTime and a list of
        // strings.
        Assert.Equal(["A-2"], Skus(indexer.QueryIndex(new Dictionary<string, object?> { ["Stock"] = 2 })));
        Assert.Equal(["B-1"], Skus(indexer.QueryIndex(new Dictionary<string, object?> { ["Price"] = 12.25 })));
        Assert.Equal(["B-1"], Skus(indexer.QueryIndex(new Dictionary<string, object?> { ["Kind"] = Kind.Book })));
        Assert.Equal(["B-1"], Skus(indexer.QueryIndex(new Dictionary<string, object?> { ["Grade"] = 'B' })));
        Assert.Equal(["A-1"], Skus(indexer.QueryIndex(new Dictionary<string, object?> { ["Added"] = products[0].Added })));
        Assert.Equal(["A-1", "B-1"], Skus(indexer.QueryIndex(new Dictionary<string, object?> { ["Tags"] = "sale" })).Order());
        // Adding Active true removes B-1, which also has the sale tag.
        Assert.Equal(["A-1"], Skus(indexer.QueryIndex(new Dictionary<string, object?> { ["Tags"] = "sale", ["Active"] = true })));
    }

    [Fact]
    public void QueryIndex_SearchAndFilter_Pages()
    {
        var indexer = Indexed();
        var filter = new Dictionary<string, object> { ["Active"] = true };

        // An empty search with a filter is read in two one-item pages. Together the pages must
        // hold both active products, in whatever order they rank.
        var first = indexer.QueryIndex(new Dictionary<string, object>(), filter, 0, 1);
        var second = indexer.QueryIndex(new Dictionary<string, object>(), filter, 1, 1);

        Assert.Equal(["A-1", "A-2"], Skus(first!.Concat(second!)).Order());
        Assert.Equal(["A-1"], Skus(indexer.QueryIndex(new Dictionary<string, object> { ["Tags"] = "sale" }, filter, 0, 10)));
    }

    [Fact]
    public void QueryIndex_DropsRepeatsOfUniqueField()
    {
        var indexer = Helper.Get<Product>()!;
        // Both items share Sku A-1, which is UniqueInResult, so only one of the two hits is kept.
        indexer.CreateIndex([new Product { Sku = "A-1", Name = "Red laptop bag" }, new Product { Sku = "A-1", Name = "Red laptop" }]);

        Assert.Single(indexer.QueryIndex("laptop")!);
    }

    [Fact]
    public void QueryIndex_FieldWithLanguage()
    {
        var indexer = Helper.Get<Article>()!;
        indexer.CreateIndex([new Article { Code = "1", Title = "Cooking for beginners" }, new Article { Code = "2", Title = "Gardening" }]);

        Assert.Equal(["1"], indexer.QueryIndex("cooking")!.Select(a => a.Code));
    }

    [Fact]
    public void QueryBuilder_BuildsSearchFilterAndModelQueries()
    {
        var indexer = Indexed();
        var builder = new LuceneQueryBuilder();

        // The filter on Kind.Computer leaves A-2 out of the two products whose Name has laptop.
        var found = builder.Query(indexer, new Dictionary<string, object> { ["Name"] = "laptop" }, new Dictionary<string, object> { ["Kind"] = Kind.Computer });
        Assert.Equal(["A-2"], Skus(found));

        var query = builder.CreateQuery(indexer, Products()[1]);
        // A query built from the A-2 model must find only A-2. The last two arguments are left as
        // null.
        Assert.Equal(["A-2"], Skus(indexer.Search(indexer.IndexSearcher, query, null!, null)));
    }

    [Fact]
    public void PopulateQuery_AndAppendToQueryCombinedMust_AddToCallersQuery()
    {
        var indexer = Indexed();

        var populated = new BooleanQuery();
        indexer.PopulateQuery(populated, new Dictionary<string, object> { ["Name"] = "cooking" });
        Assert.Equal(["B-1"], Skus(indexer.Search(indexer.IndexSearcher, populated, null!, null)));

        var combined = new BooleanQuery();
        // All three values must match Name, and only A-1 is expected back.
        combined.AppendToQueryCombinedMust(indexer.DefaultAnalyzer, indexer.ModelProperties.First(p => p.IndexName == "Name"), ["laptop", "red", "red/bag"]);
        Assert.Equal(["A-1"], Skus(indexer.Search(indexer.IndexSearcher, combined, null!, null)));
    }

    [Fact]
    public void ReadsAndSearches_ReleaseTheirSearchers()
    {
        var indexer = Indexed();
        // The test takes the current searcher and releases it at once, so its own acquire does not
        // count.
        var old = indexer.IndexSearcher;
        indexer.SearcherManager.Release(old);

        indexer.ReadIndex();
        _ = indexer.Count;
        indexer.DistinctValue<int>("Stock");
        indexer.QueryIndex("bag");
        indexer.QueryIndex(new Dictionary<string, object>(), new Dictionary<string, object> { ["Active"] = true }, 0, 10);
        // A null filter must be accepted here.
        new LuceneQueryBuilder().Query(indexer, new Dictionary<string, object> { ["Name"] = "bag" }, null!);
        // The add commits a new document, so the indexer moves on from the old searcher.
        indexer.AddOrUpdateDocument(new Product { Sku = "C-1" });

        Assert.Equal(4, indexer.Count);
        // A reference count of 0 shows that every call above released the searcher it acquired.
        Assert.Equal(0, old.IndexReader.RefCount);
    }

    [Fact]
    public void AddOrUpdateDocument_AddsNewItem()
    {
        var indexer = Indexed();

        indexer.AddOrUpdateDocument(new Product { Sku = "C-1", Name = "Garden chair", Active = true });

        Assert.Equal(4, indexer.Count);
        Assert.Equal(["C-1"], Skus(indexer.QueryIndex("chair")));
    }

    [Fact]
    public void DeleteFromIndex_RemovesItemFromLastCommit()
    {
        var indexer = Indexed();

        indexer.DeleteFromIndex(Products()[2]);

        Assert.Equal(["A-1", "A-2"], Skus(indexer.ReadIndex()).Order());
        // Opens the folder directly with Lucene, apart from the indexer, to show the delete was
        // committed.
        using var reader = DirectoryReader.Open(FSDirectory.Open(Path.Combine(Folder, "lucene", nameof(Product))));
        Assert.Equal(2, reader.NumDocs);
    }
}
