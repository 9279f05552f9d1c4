using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Las DLL cargadas en cada Java y sus hilos: los módulos que no vienen de Windows ni del Java del
/// sistema (un agente no autorizado vive como una más en esa lista).
///
/// Solo se inspecciona el Java de procesos que ya se han identificado como Minecraft; no se recorre
/// el resto del sistema.
/// </summary>
public sealed class ModuleScanner : IScanner
{
    public string Name => "modulos";
    public ScanStep Step => ScanStep.Procesos;

    public ScannerOutcome Run(ScanContext ctx)
    {
        var targets = ctx.Java.Where(j => j.Obs.IsMinecraft).Take(ctx.Options.MaxJavaProcessesForModules).ToList();
        if (targets.Count == 0) return ScannerOutcome.Skipped("Minecraft no está abierto");

        int failed = 0;
        foreach (var j in targets)
        {
            ctx.Cancellation.ThrowIfCancellationRequested();
            var obs = j.Obs;
            ctx.Progress($"Revisando las DLL cargadas en Java (PID {obs.Pid})");

            // A Failed or Skipped listing skips both modules and threads for that process.
            var list = ctx.Platform.Modules.ListModules(obs.Pid);
            obs.ModulesState = list.State;
            if (list.State is ScannerState.Failed or ScannerState.Skipped)
            {
                // Skipped is logged but not counted, so it alone never turns the result into
                // Failed.
                if (list.State == ScannerState.Failed) failed++;
                ctx.Log.Warn(Name, $"PID {obs.Pid}: {list.Error}");
                continue;
            }
            j.RawModules = list.Modules;
            obs.ModuleCount = list.Modules.Count;

            foreach (var raw in list.Modules)
            {
                // Las barras de Windows se normalizan para sacar el nombre en cualquier sistema.
                var file = Path.GetFileName(raw.Path.Replace('\\', '/'));
                // instrument.dll on Windows and libinstrument.so on Linux both mark the Java
                // instrumentation library as loaded.
                if (file.Equals("instrument.dll", StringComparison.OrdinalIgnoreCase)
                    || file.Equals("libinstrument.so", StringComparison.Ordinal)) obs.InstrumentLoaded = true;

                var loc = ctx.Locations.Classify(raw.Path);
                if (loc is LocationClass.WindowsSystem) continue;  // ruido: lo del propio sistema

                SignatureInfo? sig = null;
                // Módulo bajo la carpeta de Java: se omite solo si su firma es válida; sin firma
                // válida es algo enchufado a su carpeta, y debe aparecer en el informe.
                if (loc == LocationClass.JavaHome)
                {
                    // The signature checked here is reused below, so a file under the Java folder
                    // is verified once.
                    sig = ctx.Signatures.Verify(raw.Path);
                    if (sig.State == SignatureState.Valid) continue;
                }

                var modObs = new ModuleObservation
                {
                    Name = TextSafety.Clean(file),
                    Path = ctx.Anon(raw.Path),
                    Location = loc,
                    Sha256 = ctx.Hashes.Sha256(raw.Path),
                    Size = ProcessScanner.SafeSize(raw.Path),
                    Signature = sig ?? ctx.Signatures.Verify(raw.Path),
                    Version = SafeVersion(ctx, raw.Path)
                };
                var mf = Facts.Module(modObs, obs, ctx.Rules);
                // The benign reason is only looked up when the facts already mark the module as
                // known benign.
                if (mf.Values["known_benign"] is true)
                    modObs.KnownBenign = BenignMatcher.Match(ctx.Rules.BenignModules, "module", mf.Values)?.Reason;
                obs.Modules.Add(modObs);
            }

            // Hilos: los de un Java de 32 bits no se revisan.
            if (j.Is64 is false)
            {
                obs.ThreadsState = ScannerState.Skipped;
                ctx.Log.Info(Name, $"PID {obs.Pid}: Java de 32 bits, no se revisan los hilos");
            }
            else
            {
                // The module list is passed so threads can be matched against loaded modules;
                // those with no module behind them are reported.
                var threads = ctx.Platform.Threads.Inspect(obs.Pid, list.Modules);
                obs.ThreadsState = threads.State;
                obs.ThreadCount = threads.ThreadCount;
                obs.UnbackedThreads.AddRange(threads.Unbacked);
                if (threads.Error != null) ctx.Log.Warn(Name, $"PID {obs.Pid} hilos: {threads.Error}");
            }

            ctx.Log.Info(Name, $"PID {obs.Pid}: {obs.ModuleCount} módulos ({obs.Modules.Count} fuera de Windows/Java), " +
                               $"{obs.ThreadCount} hilos, {obs.UnbackedThreads.Count} fuera de módulo, instrument={obs.InstrumentLoaded}");
        }

        // Failed only when every target failed; Skipped processes keep the outcome from being
        // Failed.
        if (failed == targets.Count) return new ScannerOutcome(ScannerState.Failed, "no se pudieron enumerar los módulos de ningún proceso de Java");
        return failed > 0 ? ScannerOutcome.Partial($"{failed} procesos de Java sin acceso a sus módulos") : ScannerOutcome.Ok();
    }

    private static VersionData? SafeVersion(ScanContext ctx, string path)
    {
        try { return ctx.Platform.VersionInfo.Read(path); } catch (Exception) { return null; }
    }
}
