/*
 * Root object of a scan report. It groups run metadata (schema and tool versions, ids,
 * timestamps), rule info, the Minecraft summary, findings, the verdict summary, raw observations,
 * per-scanner results and an integrity block.
 */
using CalraRex.Scanner.Core.Serialization;

namespace CalraRex.Scanner.Core.Model;

public sealed class ScanReport
{
    /// <summary>
    /// The schema version starts at 1; strings default to empty and collections and blocks to new
    /// instances rather than null.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string ToolVersion { get; set; } = "";
    public string ToolBuildSha256 { get; set; } = "";
    public string ScanId { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string FinishedAt { get; set; } = "";
    public SessionInfo? Session { get; set; }
    public RulesInfo Rules { get; set; } = new();
    public MinecraftSummary Minecraft { get; set; } = new();
    public List<Finding> Findings { get; set; } = [];
    public ReportSummary Summary { get; set; } = new();
    public Observations Observations { get; set; } = new();
    public List<ScannerResult> Scanners { get; set; } = [];
    public IntegrityBlock Integrity { get; set; } = new();
}
