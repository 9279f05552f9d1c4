/*
 * Reduces findings and scan coverage to a report summary. It first writes notes about anything
 * that was not fully checked: no Minecraft process, an unreadable command line or module list, or
 * failed or partial scanners. The status comes from the worst non-informational finding level.
 * With no such finding it is InformacionInsuficiente if any note was written, and Limpio
 * otherwise. It also counts findings per level and maps the status to a display bucket and a
 * Spanish label.
 */
using System.Text.Json;
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Detection;

/// <summary>Veredicto: el PEOR nivel de hallazgo manda (Evidencia > Fuerte > Sospechoso). Sin hallazgos,
/// "Información insuficiente" si la cobertura fue parcial o un escáner falló, y si no, Limpio. La
/// justificación viaja en summary.coverage_notes.</summary>
public static class VerdictCalculator
{
    public static ReportSummary Summarize(IReadOnlyList<Finding> findings, Observations obs, IReadOnlyList<ScannerResult> scanners)
    {
        var notes = new List<string>();
        var javaProcs = obs.JavaProcesses.Where(j => j.IsMinecraft).ToList();
        if (javaProcs.Count == 0)
        {
            notes.Add("Minecraft no estaba abierto: no se han podido revisar el proceso del juego, sus DLL ni sus agentes.");
        }
        else
        {
            if (javaProcs.Any(j => !j.CommandLineRead)) notes.Add("No se pudo leer la línea de comandos de Minecraft.");
            if (javaProcs.Any(j => j.ModulesState == ScannerState.Failed)) notes.Add("No se pudieron enumerar las DLL cargadas en Minecraft.");
        }
        foreach (var s in scanners.Where(s => s.State == ScannerState.Failed)) notes.Add($"El escáner «{s.Name}» falló: {s.Notes}");
        foreach (var s in scanners.Where(s => s.State == ScannerState.Partial)) notes.Add($"El escáner «{s.Name}» no pudo revisarlo todo: {s.Notes}");
        // Any single note makes coverage partial. Minecraft not running is enough to turn a
        // finding-free scan into InformacionInsuficiente.
        bool coverageFull = notes.Count == 0;
        // Informativo findings never affect the status, but they are still counted in
        // FindingsCount and ByLevel.
        var significant = findings.Where(f => f.Level != FindingLevel.Informativo).ToList();
        ScanStatus status;
        if (significant.Any(f => f.Level == FindingLevel.Evidencia)) status = ScanStatus.EvidenciaModificacion;
        else if (significant.Any(f => f.Level == FindingLevel.Fuerte)) status = ScanStatus.IndicadorFuerte;
        else if (significant.Any(f => f.Level == FindingLevel.Sospechoso)) status = ScanStatus.IndicadorSospechoso;
        else if (!coverageFull) status = ScanStatus.InformacionInsuficiente;
        else status = ScanStatus.Limpio;
        var byLevel = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Every level gets a snake_case key, even with a count of zero; for example Informativo
        // becomes "informativo".
        foreach (var lv in Enum.GetValues<FindingLevel>()) byLevel[JsonNamingPolicy.SnakeCaseLower.ConvertName(lv.ToString())] = findings.Count(f => f.Level == lv);
        return new ReportSummary
        {
            Status = status,
            Display = ToDisplay(status),
            StatusLabel = Label(status),
            FindingsCount = findings.Count,
            ByLevel = byLevel,
            Coverage = coverageFull ? "completa" : "parcial",
            CoverageNotes = notes,
        };
    }

    /// <summary>
    /// Sospechoso and insufficient information both map to Revisar. Fuerte, Evidencia and any other
    /// value fall through to IndicadoresEncontrados.
    /// </summary>
    public static DisplayStatus ToDisplay(ScanStatus s) => s switch
    {
        ScanStatus.Limpio => DisplayStatus.Limpio,
        ScanStatus.InformacionInsuficiente or ScanStatus.IndicadorSospechoso => DisplayStatus.Revisar,
        _ => DisplayStatus.IndicadoresEncontrados,
    };

    public static string Label(ScanStatus s) => s switch
    {
        ScanStatus.Limpio => "Limpio",
        ScanStatus.InformacionInsuficiente => "Información insuficiente",
        ScanStatus.IndicadorSospechoso => "Indicador sospechoso",
        ScanStatus.IndicadorFuerte => "Indicador fuerte",
        ScanStatus.EvidenciaModificacion => "Evidencia de modificación",
        _ => s.ToString(),
    };
}
