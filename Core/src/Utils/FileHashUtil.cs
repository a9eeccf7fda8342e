using System.Security.Cryptography;

namespace Core.Utils;

public static class FileHashUtil
{
    /// <summary>
    /// Upper-case hex SHA-256 of the file, read as a stream; callers compare ignoring case.
    /// </summary>
    public static string GetSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
