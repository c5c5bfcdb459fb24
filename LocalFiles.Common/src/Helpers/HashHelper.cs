using System.Security.Cryptography;

namespace LocalFiles.Common.Helpers;

public static class HashHelper
{
    /// <summary>
    /// The MD5 of the file's bytes as lowercase hex, the form an open request carries.
    /// </summary>
    public static async Task<string> GetMd5ChecksumAsync(string path)
    {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            return Convert.ToHexStringLower(await MD5.HashDataAsync(stream));
        }
    }
}
