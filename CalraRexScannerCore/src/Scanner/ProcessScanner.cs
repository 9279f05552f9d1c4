/*
 * Lists every process and adds an observation for each, but fills in path, hash, size and
 * signature only for Java processes and those the rule engine marks as relevant. A temporary
 * observation with path, location and version is built first so the engine can judge relevance
 * before any hashing. Each Java process with a readable path is also added to ctx.Java, which
 * MinecraftScanner and ModuleScanner read, so this scanner must run before them.
 */
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Lista todos los procesos (nombre, pid y padre) y, de los que importan, ruta y huella de su
/// ejecutable: todos los de Java y los del motor de reglas; el resto sin hashear (es lo que más
/// tarda y hacerlo de todos no aporta).
/// </summary>
public sealed class ProcessScanner : IScanner
{
    public string Name => "procesos";
    public ScanStep Step => ScanStep.Procesos;

    /// <summary>
    /// Matches the Windows names without regard to case and the bare "java" name exactly.
    /// </summary>
    public static bool IsJavaName(string name) =>
        name.Equals("java.exe", StringComparison.OrdinalIgnoreCase)
        || name.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase)
        || name.Equals("java", StringComparison.Ordinal);

    public ScannerOutcome Run(ScanContext ctx)
    {
        var p = ctx.Platform;
        var all = p.Processes.ListProcesses();
        ctx.Observations.ProcessCount = all.Count;
        // If a pid appears more than once, the first record is kept, so ToDictionary does not
        // throw on duplicates.
        var byPid = all.GroupBy(r => r.Pid).ToDictionary(g => g.Key, g => g.First());

        int noAccess = 0;
        // Sorting by name and then by pid keeps the order of Observations.Processes stable,
        // whatever order the platform lists them in.
        foreach (var raw in all.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Pid))
        {
            ctx.Cancellation.ThrowIfCancellationRequested();
            // These pids are still counted in ProcessCount but get no observation.
            if (raw.Pid == 0 || raw.Pid == 4) continue;   // System Idle / System: no tiene ejecutable

            // A process that names itself as its parent, or whose parent is not in the list, gets
            // no parent name.
            string? parentName = byPid.TryGetValue(raw.ParentPid, out var parent) && parent.Pid != raw.Pid ? parent.Name : null;

            var obs = new ProcessObservation { Pid = raw.Pid, ParentPid = raw.ParentPid, Name = TextSafety.Clean(raw.Name), IsJava = IsJavaName(raw.Name) };

            var path = p.Processes.GetImagePath(raw.Pid);
            // A missing path is counted here, but the process still gets a basic observation.
            if (path == null) noAccess++;
            var relevance = new ProcessObservation
            {
                Pid = obs.Pid, ParentPid = obs.ParentPid, Name = obs.Name, IsJava = obs.IsJava,
                ParentName = parentName, Path = path == null ? null : ctx.Anon(path),
                Location = ctx.Locations.Classify(path), Version = path == null ? null : SafeVersion(ctx, path)
            };
            // Java processes are always detailed, whatever the engine decides.
            if (obs.IsJava || ctx.Engine.IsRelevant(Facts.Process(relevance)))
            {
                obs.Detailed = true;
                obs.ParentName = parentName;
                obs.Path = relevance.Path;
                obs.Location = relevance.Location;
                obs.Version = relevance.Version;
                if (path != null)
                {
                    obs.Sha256 = ctx.Hashes.Sha256(path);
                    obs.Size = SafeSize(path);
                    obs.Signature = ctx.Signatures.Verify(path);
                }
                else obs.Notes = "sin acceso a la ruta del ejecutable";

                // A Java process without a readable path is not added to ctx.Java, so later
                // scanners never look at it.
                if (obs.IsJava && path != null)
                {
                    var state = new JavaProcessState { RealExe = path, Obs = new JavaProcessObservation { Pid = raw.Pid, ExePath = obs.Path ?? "", ParentProcess = parentName } };
                    ctx.Java.Add(state);
                    ctx.Observations.JavaProcesses.Add(state.Obs);
                }
            }

            ctx.Observations.Processes.Add(obs);
        }

        ctx.Log.Info(Name, $"{all.Count} procesos, {ctx.Observations.Processes.Count(x => x.Detailed)} en detalle, {ctx.Java.Count} de Java, {noAccess} sin acceso a la ruta");
        // Unreadable paths only add a note; the outcome stays Ok.
        return ScannerOutcome.Ok(noAccess > 0 ? $"{noAccess} procesos sin acceso (del sistema u otros usuarios)" : null);
    }

    private static VersionData? SafeVersion(ScanContext ctx, string path)
    {
        try { return ctx.Platform.VersionInfo.Read(path); } catch (Exception) { return null; }
    }

    /// <summary>Tamaño del archivo, o null si no se puede leer.</summary>
    internal static long? SafeSize(string path)
    {
        // Any exception, such as a missing file or denied access, gives null; ModuleScanner also
        // calls this.
        try { return new FileInfo(path).Length; } catch (Exception) { return null; }
    }
}
