/*
 * Checks reading back from the index. Every stored value must round-trip into the model. Replaced
 * documents must not show up in reads or distinct values, an unknown field must fail, and a
 * document must stop matching the model once it has a field the model lacks.
 */
using Lucene.Net.Documents;
using QuaraNo.Cms.Lucene.Extensions;
using Xunit;

namespace QuaraNo.Cms.Lucene.Tests;

public class ReadTests : IndexTest
{
    [Fact]
    public void ReadIndex_ReturnsEveryIndexedValue()
    {
        // Sorting by Sku lines the results up with Products(), which is already in Sku order.
        var read = Indexed().ReadIndex().OrderBy(p => p.Sku).ToList();

        Assert.Equal(3, read.Count);
        foreach (var (expected, actual) in Products().Zip(read))
        {
            Assert.Equal(expected.Sku, actual.Sku);
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.Stock, actual.Stock);
            Assert.Equal(expected.Price, actual.Price);
            Assert.Equal(expected.Added, actual.Added);
            Assert.Equal(expected.Active, actual.Active);
            Assert.Equal(expected.Kind, actual.Kind);
            Assert.Equal(expected.Tags, actual.Tags);
        }
    }

    [Fact]
    public void ReadIndex_AndDistinctValue_SkipReplacedDocuments()
    {
        var indexer = Indexed();
        var replacement = Products()[0];
        replacement.Name = "Green laptop bag";
        replacement.Stock = 7;

        // The replacement keeps Sku A-1, so it replaces that document. Stock 5 disappears, leaving
        // the values 0, 2 and 7.
        indexer.AddOrUpdateDocument(replacement);

        Assert.Equal(["Blue laptop", "Cooking book", "Green laptop bag"], indexer.ReadIndex().Select(p => p.Name).Order());
        Assert.Equal([0, 2, 7], indexer.DistinctValue<int>("Stock").Order());
    }

    [Fact]
    public void DistinctValue_UnknownField_Throws()
    {
        Assert.Throws<Exception>(() => Indexed().DistinctValue<int>("Weight"));
    }

    [Fact]
    public void MatchDocumentWithModel_OnlyForTheModelsFields()
    {
        var indexer = Helper.Get<Product>()!;
        var document = indexer.CreateDocumentFromModel(Products()[0]);

        Assert.True(indexer.MatchDocumentWithModel(document));

        // Colour is not a field of Product, so the document no longer matches.
        document.Add(new StringField("Colour", "red", Field.Store.YES));
        Assert.False(indexer.MatchDocumentWithModel(document));
    }
}
