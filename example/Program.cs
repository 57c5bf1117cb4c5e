/*
 * Builds a Lucene index of three products in the lucene/Product folder under the storage path
 * given as the first argument. It then runs the second argument as a text query and prints each
 * hit's fields, separated by tabs.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Lucene;
using QuaraNo.Common.Lucene;

// Indexes a few products in <folder>/lucene/Product and prints those that match <text>.
var info = new CmsApplicationInfo { PrivateStoragePath = args[0] };
var indexer = new LuceneHelper(info).Get<Product>()!;

indexer.CreateIndex([
    new Product { Sku = "A-1", Name = "Red laptop bag", Stock = 5, Active = true },
    new Product { Sku = "A-2", Name = "Blue laptop", Stock = 2, Active = true },
    new Product { Sku = "B-1", Name = "Cooking book", Stock = 0, Active = false },
]);

// The tests expect a null result for blank text, so an empty list stands in and nothing prints.
foreach (var product in indexer.QueryIndex(args[1]) ?? [])
{
    Console.WriteLine($"{product.Sku}\t{product.Name}\t{product.Stock}\t{product.Active}");
}

public class Product
{
    [LuceneIndex(UniqueInResult = true, ExactMatch = true)]
    public string? Sku { get; set; }

    [LuceneIndex]
    public string? Name { get; set; }

    [LuceneIndex(Analyze = false)]
    public int Stock { get; set; }

    [LuceneIndex(Filter = true, Analyze = false)]
    public bool Active { get; set; }
}
