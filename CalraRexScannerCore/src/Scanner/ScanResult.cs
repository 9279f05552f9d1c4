/*
 * Holds one finished scan: its id, start and end times, observations, findings, summary, the
 * result of each scanner and the Minecraft summary. Every property is required and init-only, so
 * each one must be set when the object is created.
 */
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>Resultado completo de un escaneo: estados, observaciones, hallazgos y resumen.</summary>
public sealed class ScanResult
{
    public required string ScanId { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required DateTimeOffset FinishedAt { get; init; }
    public required Observations Observations { get; init; }
    public required List<Finding> Findings { get; init; }
    public required ReportSummary Summary { get; init; }
    public required List<ScannerResult> Scanners { get; init; }
    public required MinecraftSummary Minecraft { get; init; }
}
