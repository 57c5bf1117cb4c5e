using System.Security.Cryptography;
using System.Text;

namespace QuaraNo.Common.Encryption;

public static class Hashing
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text.
    /// </summary>
    public static string SHA256Hash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
