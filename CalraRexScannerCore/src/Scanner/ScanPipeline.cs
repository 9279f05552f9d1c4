/*
 * Runs the injected or default scanners step by step in the order of ScanSteps.All. Each step runs
 * the scanners whose Step matches, in list order, and reports progress as it goes. All scanners
 * share one ScanContext and fill its Observations. Once the Analisis step is reached, the rules
 * are evaluated over those observations, a summary is built from the findings and the per-scanner
 * results, and everything is returned in a ScanResult. A scanner that throws becomes a Failed
 * result, except on cancellation.
 */
using System.Diagnostics;
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>Ejecuta los escáneres por fases, aproxima el progreso y calcula en el análisis.</summary>
public sealed class ScanPipeline
{
    private readonly IReadOnlyList<IScanner> _scanners;

    /// <param name="scanners">
    /// Escáneres a ejecutar. Por defecto, los de <see cref="Default"/>; el inyectable permite
    /// probar el pipeline con escáneres de prueba.
    /// </param>
    public ScanPipeline(IReadOnlyList<IScanner>? scanners = null) => _scanners = scanners ?? Default();

    /// <summary>Conjunto predeterminado de escáneres, en el orden de sus fases.</summary>
    public static IReadOnlyList<IScanner> Default() =>
        [
            new ProcessScanner(), new JavaScanner(), new ModuleScanner(), new MinecraftScanner(),
            new ModScanner(), new FileScanner(), new IntegrityScanner(),
        ];

    public ScanResult Run(ScanContext ctx, IProgress<ScanProgress>? progress = null)
    {
        var begun = DateTimeOffset.UtcNow;
        var results = new List<ScannerResult>();
        ctx.Log.Info("pipeline", $"análisis iniciado; reglas {ctx.Rules.Version}");

        // This is filled before any scanner runs. A failure yields an empty SystemObservation
        // instead of stopping the run.
        ctx.Observations.System = SafeSystem(ctx);

        var steps = ScanSteps.All;
        for (int i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            // Integer division gives each step an equal slice. For example, with 7 steps the
            // fourth one (i = 3) starts at 42, and span is 14.
            int baseProgress = i * 100 / steps.Count;
            int span = 100 / steps.Count;
            progress?.Report(new ScanProgress(step, baseProgress, ScanSteps.Label(step) + "…"));
            // The Analisis step only reports its label and ends the loop, so the scanners of any
            // step listed after it never run.
            if (step == ScanStep.Analisis)
                break;

            var inStep = _scanners.Where(s => s.Step == step).ToList();
            for (int j = 0; j < inStep.Count; j++)
            {
                var scanner = inStep[j];
                // The slice is shared out among the step's scanners. For example, 3 scanners from
                // base 42 with span 14 start at 42, 46 and 51.
                int pct = baseProgress + span * j / Math.Max(1, inStep.Count);
                // pct and step are local to this iteration, so messages from the running scanner
                // are reported at that scanner's starting percentage.
                ctx.ReportMessage = msg => progress?.Report(new ScanProgress(step, pct, msg));
                results.Add(RunOne(ctx, scanner));
            }
        }
        // The callback is cleared after the last scanner, so the context no longer forwards
        // messages to this run's progress.
        ctx.ReportMessage = null;

        // Findings come only from the observations gathered by all scanners, so evaluation must
        // follow the loop.
        var findings = new DetectionEngine(ctx.Rules).Evaluate(ctx.Observations);
        var summary = VerdictCalculator.Summarize(findings, ctx.Observations, results);
        var finished = DateTimeOffset.UtcNow;
        progress?.Report(new ScanProgress(ScanStep.Analisis, 100, "Análisis completado"));
        ctx.Log.Info("pipeline", $"terminado en {(finished - begun).TotalSeconds:0.0} s: {summary.StatusLabel}, " +
                                 $"{findings.Count} hallazgos, cobertura {summary.Coverage}");

        return new ScanResult
        {
            ScanId = Guid.NewGuid().ToString("D"),
            StartedAt = begun,
            FinishedAt = finished,
            Observations = ctx.Observations,
            Findings = findings,
            Summary = summary,
            Scanners = results,
            Minecraft = MinecraftSummaryOf(ctx.Observations),
        };
    }

    private static ScannerResult RunOne(ScanContext ctx, IScanner s)
    {
        var sw = Stopwatch.StartNew();
        ScannerOutcome outcome;
        try
        {
            outcome = s.Run(ctx);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it stops the whole run instead of being recorded as
            // a failed scanner.
            throw;
        }
        catch (Exception ex)
        {
            // Regla del proyecto: un escáner que falla no aborta el análisis — se registra y sigue.
            ctx.Log.Error(s.Name, "el escáner ha fallado", ex);
            // The exception message passes through the anonymizer before it is stored in the
            // notes. The duration is still measured.
            outcome = new ScannerOutcome(ScannerState.Failed, $"{ex.GetType().Name}: {ctx.Anonymizer.AnonymizeText(ex.Message)}");
        }
        sw.Stop();
        return new ScannerResult { Name = s.Name, State = outcome.State, Notes = outcome.Notes, DurationMs = sw.ElapsedMilliseconds };
    }

    private static SystemObservation SafeSystem(ScanContext ctx)
    {
        try { return ctx.Platform.SystemInfo.Get(); }
        catch (Exception ex)
        {
            // Sin información del sistema el análisis sigue, pero la omisión queda registrada.
            ctx.Log.Warn("sistema", "no se pudo leer la información del sistema", ex);
            return new SystemObservation();
        }
    }

    internal static MinecraftSummary MinecraftSummaryOf(Observations obs)
    {
        // Only the first Java process flagged as Minecraft is summarized, and any others are
        // ignored.
        var mc = obs.JavaProcesses.FirstOrDefault(j => j.IsMinecraft);
        if (mc is null)
            return new MinecraftSummary { Detected = false };
        return new MinecraftSummary
        {
            Detected = true,
            Version = mc.MinecraftVersion,
            Launcher = mc.Launcher,
            Loader = mc.Loader,
            JavaVersion = mc.JavaVersion,
            GameDir = mc.GameDir,
        };
    }
}
