namespace QuaraNo.Common.IO;

public static class PathHelpers
{
    /// <summary>
    /// Combines the parts into a full path.
    /// </summary>
    public static string Normalize(string path, string subPath)
    {
        return Path.GetFullPath(Path.Combine(path, subPath));
    }

    public static bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }
}
