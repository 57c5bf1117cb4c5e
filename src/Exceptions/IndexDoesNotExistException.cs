namespace QuaraNo.Cms.Lucene.Exceptions;

/// <summary>
/// The type parameter only gives a separate exception type per model type. It carries no extra
/// data.
/// </summary>
public class IndexDoesNotExistException<T> : Exception where T : new()
{
}
