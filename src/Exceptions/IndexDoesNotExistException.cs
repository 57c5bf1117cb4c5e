namespace QuaraNo.Cms.Lucene.Exceptions;

/// <summary>
/// The type parameter only gives a separate exception type per indexer type. It carries no extra
/// data.
/// </summary>
public class IndexDoesNotExistException<I> : Exception where I : new()
{
}
