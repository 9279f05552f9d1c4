using System.Security.Cryptography;
using CalraRex.Scanner.Core.Detection;

namespace CalraRex.Scanner.Core.Update;

/// <summary>Reglas en uso, con su huella y su origen ("embedded" o "downloaded").</summary>
public sealed record LoadedRules(RulePack Pack, string Sha256, string Source);

/// <summary>Recursos embebidos en el Core: el paquete de reglas de fábrica y la clave pública de las reglas.</summary>
public static class EmbeddedRules
{
    /// <summary>Bytes del paquete de reglas de fábrica.</summary>
    public static byte[] DefaultPackBytes() => Read("CalraRex.Scanner.Core.rules.json");

    internal static byte[] Read(string name)
    {
        using var s = typeof(EmbeddedRules).Assembly.GetManifestResourceStream(name)
                      ?? throw new InvalidOperationException("Falta el recurso embebido " + name);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}

/// <summary>Comprueba la firma ECDSA P-256 / SHA-256 de un paquete de reglas descargado.</summary>
public sealed class RulePackVerifier
{
    private readonly byte[] _publicKey;

    private RulePackVerifier(byte[] subjectPublicKeyInfo) => _publicKey = subjectPublicKeyInfo;

    /// <summary>
    /// The embedded PEM is imported once here, so a system without ECDSA fails at creation with a
    /// CryptographicException or PlatformNotSupportedException.
    /// </summary>
    public static RulePackVerifier FromEmbedded()
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(System.Text.Encoding.ASCII.GetString(EmbeddedRules.Read("CalraRex.Scanner.Core.rules-public-key.pem")));
        return new RulePackVerifier(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// The signature is the IEEE P1363 form (r||s) that ECDsa.SignData writes by default.
    /// </summary>
    public bool Verify(byte[] pack, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(_publicKey, out _);
        return key.VerifyData(pack, signature, HashAlgorithmName.SHA256);
    }
}
