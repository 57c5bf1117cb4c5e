namespace QuaraNo.Cms.Common;

/// <summary>
/// Handed in by the CMS that uses this library.
/// </summary>
public class CmsApplicationInfo
{
    public string PrivateStoragePath { get; set; } = null!;
}

public enum AvailableCultures
{
    nl,
    en,
    de
}
