using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Scanner;
using CalraRex.Scanner.Core.Serialization;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Reporting;

public sealed record ToolInfo(string Version, string BuildSha256);

/// <summary>
/// Datos de la sesión de revisión que entran dentro de la parte firmada del informe.
/// </summary>
public sealed class ReviewSession
{
    public required string SessionId { get; init; }
    public required string Nonce { get; init; }
    public required byte[] Key { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

public static class Timestamps
{
    // siempre milisegundos: el formato ha de ser uniforme tanto en los
    // hallazgos como en el cierre del análisis.
    public static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Construye, serializa y firma el informe JSON.</summary>
public static class ReportBuilder
{
    /// <summary>Dominio de la firma, con separador final.</summary>
    public const string SignatureDomain = "calrarex-scanner/report/v1\n";

    /// <param name="rulesSha256">Hash SHA‑256 del paquete de reglas usado.</param>
    public static ScanReport Build(ScanResult r, ToolInfo tool, RulePack rules, string rulesSha256,
        string rulesSource, ReviewSession? session)
    {
        var report = new ScanReport
        {
            SchemaVersion = 1,
            ToolVersion = tool.Version,
            ToolBuildSha256 = tool.BuildSha256,
            ScanId = r.ScanId,
            Timestamp = Timestamps.Iso(r.FinishedAt),
            StartedAt = Timestamps.Iso(r.StartedAt),
            FinishedAt = Timestamps.Iso(r.FinishedAt),
            Session = session is null ? null : new SessionInfo { SessionId = session.SessionId, Nonce = session.Nonce },
            Rules = new RulesInfo { Version = rules.Version, Sha256 = rulesSha256, Source = rulesSource },
            Minecraft = r.Minecraft,
            Findings = r.Findings,
            Summary = r.Summary,
            Observations = r.Observations,
            Scanners = r.Scanners,
        };
        Seal(report, session);
        return report;
    }

    /// <summary>
    /// Calcula los hashes y la firma y los anota en el informe. Puede rehacerse tras anonimizar,
    /// porque anonimizar cambia lo que se firma.
    /// </summary>
    public static void Seal(ScanReport report, ReviewSession? session)
    {
        // The session is written before hashing so that its id and nonce fall inside the hashed
        // content. Resealing with another session or none replaces them.
        report.Session = session is null ? null : new SessionInfo { SessionId = session.SessionId, Nonce = session.Nonce };
        // The whole block is replaced, so a signature from an earlier seal never survives a
        // reseal.
        report.Integrity = new IntegrityBlock
        {
            ObservationsSha256 = Hashing.Sha256Hex(CanonicalJson.ToBytes(report.Observations)),
            FindingsRoot = FindingsRoot(report.Findings),
        };
        // El hash se calcula sobre el documento entero sin report_sha256 ni signature.
        report.Integrity.ReportSha256 = ReportHash(JsonSerializer.SerializeToNode(report, JsonDefaults.Options)!.AsObject());
        if (session is not null)
        {
            // The HMAC covers only the report hash, which already includes the session id and
            // nonce.
            report.Integrity.Signature = new ReportSignature
            {
                Algorithm = "HMAC-SHA256",
                SessionId = session.SessionId,
                Value = Sign(session.Key, report.Integrity.ReportSha256),
            };
        }
    }

    /// <summary>Raíz de los hallazgos: ordenados por id, hash canónico de cada uno, concatenados, hash.</summary>
    public static string FindingsRoot(IEnumerable<Finding> findings)
    {
        var items = new JsonArray();
        // Ordinal sort by id makes the root independent of the order the findings arrive in.
        foreach (var f in findings.OrderBy(f => f.Id, StringComparer.Ordinal))
            items.Add(new JsonObject
            {
                ["id"] = f.Id,
                ["sha256"] = Hashing.Sha256Hex(CanonicalJson.ToBytes(f)),
            });
        return Hashing.Sha256Hex(CanonicalJson.ToBytes(items));
    }

    /// <summary>SHA‑256 del informe: el JSON entero sin report_sha256 ni signature dentro del bloque integrity.</summary>
    public static string ReportHash(JsonObject report)
    {
        // Works on a clone so the caller's tree keeps report_sha256 and signature.
        var copy = report.DeepClone().AsObject();
        if (copy["integrity"] is JsonObject integ)
        {
            integ.Remove("report_sha256");
            integ.Remove("signature");
        }
        return Hashing.Sha256Hex(CanonicalJson.ToBytes(copy));
    }

    /// <summary>
    /// The domain prefix keeps this HMAC distinct from any other value signed with the same session
    /// key.
    /// </summary>
    public static string Sign(byte[] key, string reportSha256)
        => Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(SignatureDomain + reportSha256)));

    public static byte[] ToJsonBytes(ScanReport report, bool indented = true)
        => JsonSerializer.SerializeToUtf8Bytes(report, indented ? JsonDefaults.Indented : JsonDefaults.Options);

    public static ScanReport FromJsonBytes(ReadOnlySpan<byte> json)
        => JsonSerializer.Deserialize<ScanReport>(json, JsonDefaults.Options) ?? throw new InvalidDataException("informe vacío");
}

public sealed record VerificationResult(bool HashOk, bool? SignatureOk, bool ObservationsOk, bool FindingsOk, string? Problem)
{
    /// <summary>
    /// A null SignatureOk means no key was given, and it does not make the result fail.
    /// </summary>
    public bool Ok => HashOk && ObservationsOk && FindingsOk && SignatureOk != false;
}

/// <summary>Comprueba la integridad y la firma de un informe.</summary>
public static class ReportVerifier
{
    /// <param name="sessionKey">Clave de la sesión; sin ella se verifica solo el hash y la integridad interna.</param>
    public static VerificationResult Verify(ReadOnlySpan<byte> json, byte[]? sessionKey)
    {
        JsonObject root;
        // Parse failures become a failed result instead of an exception.
        try { root = JsonNode.Parse(json)?.AsObject() ?? throw new InvalidDataException("vacío"); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException)
        { return new VerificationResult(false, null, false, false, "no es JSON válido: " + ex.Message); }

        if (root["integrity"] is not JsonObject integ)
            return new VerificationResult(false, null, false, false, "falta el bloque integrity");

        var claimedReportHash = Text(integ["report_sha256"]);
        string recomputed;
        try { recomputed = ReportBuilder.ReportHash(root); }
        catch (InvalidOperationException ex)
        { return new VerificationResult(false, null, false, false, "formato no canónico: " + ex.Message); }

        // A hash of a different length compares unequal.
        bool hashOk = claimedReportHash is not null &&
                      CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(claimedReportHash), Encoding.ASCII.GetBytes(recomputed));

        bool obsOk = Text(integ["observations_sha256"]) ==
                     Hashing.Sha256Hex(CanonicalJson.ToBytes(root["observations"]));

        // La raíz de los hallazgos se recalcula desde el propio informe.
        bool findingsOk = false;
        if (root["findings"] is JsonArray arr)
        {
            var items = new JsonArray();
            // Entries that are not objects are skipped, and findings without an id sort first as
            // null. This has to match FindingsRoot for the roots to agree.
            foreach (var f in arr.OfType<JsonObject>().OrderBy(f => Text(f["id"]), StringComparer.Ordinal))
                items.Add(new JsonObject
                {
                    ["id"] = Text(f["id"]),
                    ["sha256"] = Hashing.Sha256Hex(CanonicalJson.ToBytes(f)),
                });
            findingsOk = Text(integ["findings_root"]) == Hashing.Sha256Hex(CanonicalJson.ToBytes(items));
        }

        bool? sigOk = null;
        if (sessionKey is not null)
        {
            var claimed = Text((integ["signature"] as JsonObject)?["value"]);
            // The expected signature is built from the recomputed hash, not the claimed one, so
            // editing the content invalidates the signature too.
            sigOk = claimed is not null && claimedReportHash is not null &&
                    CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(claimed), Encoding.ASCII.GetBytes(ReportBuilder.Sign(sessionKey, recomputed)));
        }

        // Only the first failing check is reported, in this order: report hash, observations,
        // findings, signature.
        string? problem =
            !hashOk ? "el hash del informe no coincide (modificado después de generarlo)"
            : !obsOk ? "el hash de las observaciones no coincide"
            : !findingsOk ? "el hash de los hallazgos no coincide"
            : sigOk == false ? "la firma de la sesión no es válida"
            : null;

        return new VerificationResult(hashOk, sigOk, obsOk, findingsOk, problem);
    }

    /// <summary>El texto de un valor JSON de tipo cadena; null si falta o es de otro tipo, para que
    /// la comprobación falle en vez de lanzar.</summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
