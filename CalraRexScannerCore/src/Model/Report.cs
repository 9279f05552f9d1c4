#nullable enable

namespace CalraRex.Scanner.Core.Model;

public sealed class ScannerResult
{
    public string Name { get; set; } = "";
    public ScannerState State { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Wall-clock time this scanner took, in milliseconds.
    /// </summary>
    public long DurationMs { get; set; }
}

/// <summary>Paquete de reglas con el que se hizo el análisis.</summary>
public sealed class RulesInfo
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>"embedded" (de fábrica) o "downloaded" (caché verificada).</summary>
    public string Source { get; set; } = "";
}

/// <summary>Un indicador de una regla que ha casado, con el valor que casó.</summary>
public sealed class MatchedIndicator
{
    public string Type { get; set; } = "";
    public string Value { get; set; } = "";
    public int Weight { get; set; }
}

/// <summary>
/// Hallazgo de una regla sobre un elemento observado; Id es estable para la misma regla, objetivo
/// e indicadores.
/// </summary>
public sealed class Finding
{
    public string Id { get; set; } = "";
    public string RuleId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public Severity Severity { get; set; }
    public int Confidence { get; set; }
    public FindingLevel Level { get; set; }
    public string Evidence { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Target { get; set; } = "";
    public string TargetKey { get; set; } = "";
    public string? Path { get; set; }
    public string? Sha256 { get; set; }
    public List<MatchedIndicator> Indicators { get; set; } = new();
    public SortedDictionary<string, string> Details { get; set; } = new(StringComparer.Ordinal);
}

public sealed class Observations
{
    public SystemObservation System { get; set; } = new();
    /// <summary>
    /// ProcessCount may exceed Processes.Count when not every process is recorded.
    /// </summary>
    public int ProcessCount { get; set; }
    public List<ProcessObservation> Processes { get; set; } = new();
    public List<JavaProcessObservation> JavaProcesses { get; set; } = new();
    public List<MinecraftInstanceObservation> MinecraftInstances { get; set; } = new();
    public List<FileObservation> Artifacts { get; set; } = new();
}

public sealed class MinecraftSummary
{
    public bool Detected { get; set; }
    public string? Version { get; set; }
    public string? Launcher { get; set; }
    public string? Loader { get; set; }
    public string? JavaVersion { get; set; }
    public string? GameDir { get; set; }
}

public sealed class ReportSummary
{
    public ScanStatus Status { get; set; }
    public DisplayStatus Display { get; set; }
    public string StatusLabel { get; set; } = "";
    public int FindingsCount { get; set; }
    /// <summary>
    /// Ordinal sorted keys give a stable order, so hashing the serialized summary is repeatable.
    /// </summary>
    public SortedDictionary<string, int> ByLevel { get; set; } = new(StringComparer.Ordinal);
    public string Coverage { get; set; } = "";
    public List<string> CoverageNotes { get; set; } = new();
}

/// <summary>Per-scan identity.</summary>
public sealed class SessionInfo
{
    public string SessionId { get; set; } = "";
    /// <summary>
    /// The nonce ties this report to one scan session, so one report cannot stand in for another
    /// session's.
    /// </summary>
    public string Nonce { get; set; } = "";
}

/// <summary>
/// Report signature, HMAC-SHA256 by default.
/// </summary>
public sealed class ReportSignature
{
    /// <summary>
    /// HMAC-SHA256 unless set otherwise; SessionId must match the session the report was signed
    /// under.
    /// </summary>
    public string Algorithm { get; set; } = "HMAC-SHA256";
    public string SessionId { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>
/// Integrity block of the report.
/// </summary>
public sealed class IntegrityBlock
{
    public string ObservationsSha256 { get; set; } = "";
    /// <summary>
    /// Nullable since the report hash can only be computed after the rest of the report exists.
    /// </summary>
    public string? ReportSha256 { get; set; }
    public string FindingsRoot { get; set; } = "";
    public ReportSignature? Signature { get; set; }
}
