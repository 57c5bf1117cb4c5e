namespace QuaraNo.Orm;

/// <summary>
/// The type of <c>LuceneModelIndexerField.ListCondition</c>, which nothing reads.
/// </summary>
public class WhereCondition
{
}
