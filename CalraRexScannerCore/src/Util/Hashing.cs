using System.Security.Cryptography;

namespace CalraRex.Scanner.Core.Util;

/// <summary>Huellas en hexadecimal en minúsculas.</summary>
public static class Hashing
{
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>SHA-256 del fichero; null si no se puede leer.</summary>
    public static string? Sha256File(string path) => HashFile(path, SHA256.HashData);

    /// <summary>SHA-1 del fichero; null si no se puede leer (el jar existe pero no se deja leer).</summary>
    public static string? Sha1File(string path) => HashFile(path, SHA1.HashData);

    private static string? HashFile(string path, Func<Stream, byte[]> hash)
    {
        try
        {
            // Shared access lets a jar that the game holds open still be read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexStringLower(hash(fs));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
