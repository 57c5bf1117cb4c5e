namespace QuaraNo.Common.Lucene;

/// <summary>
/// Marks a model property to be indexed and says how it is searched and read back.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class LuceneIndexAttribute : Attribute
{
    public bool UniqueInResult { get; set; }
    public bool ExactMatch { get; set; }
    public bool Analyze { get; set; } = true;
    public bool AddToResult { get; set; } = true;
    public bool Must { get; set; }
    public bool Filter { get; set; }
    public FieldWeight Weight { get; set; } = FieldWeight.Medium;

    /// <summary>
    /// Culture names such as "en" whose analyzers search the field.
    /// </summary>
    public string[]? Languages { get; set; }

    public bool Wildcard { get; set; } = true;
}

/// <summary>
/// Keeps a property out of the index, even when it also has <see cref="LuceneIndexAttribute"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class LuceneIgnoreAttribute : Attribute
{
}

public enum FieldWeight
{
    Low,
    Medium,
    High
}

/// <summary>
/// A model that implements this gets the relative score of each search hit.
/// </summary>
public interface LuceneScoreModel
{
    float Score { get; set; }
}
