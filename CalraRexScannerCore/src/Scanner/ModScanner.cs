using System.Globalization;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Inventario de mods: por cada carpeta, sus archivos de mod con tamaño, fecha y SHA-256, y con la
/// metainformación de cada uno.
///
/// No se carga ni se ejecuta ningún mod; se leen como datos.
/// </summary>
public sealed class ModScanner : IScanner
{
    /// <summary>Extensiones que cuentan como mod.</summary>
    private static readonly string[] Extensions = { ".jar", ".zip", ".litemod" };

    public string Name => "mods";
    public ScanStep Step => ScanStep.Mods;

    public ScannerOutcome Run(ScanContext ctx)
    {
        var targets = ctx.Instances.Where(i => i.RealModsDir != null).ToList();
        if (targets.Count == 0) return ScannerOutcome.Ok("ninguna instancia tiene carpeta de mods");

        int errors = 0, total = 0;
        // Primero las instancias en uso: es donde está la respuesta.
        foreach (var inst in targets.OrderByDescending(i => i.Obs.Active))
        {
            ctx.Cancellation.ThrowIfCancellationRequested();
            // The cap applies per instance, not across all instances.
            var files = ListModFiles(inst.RealModsDir!, ctx.Options.MaxModsPerInstance);
            ctx.Progress($"Revisando {files.Count} mods de {inst.Obs.GameDir}");

            // One slot per file, so the parallel workers write without locking and order is
            // restored afterwards.
            var results = new ModObservation?[files.Count];
            Parallel.For(0, files.Count, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, ctx.Options.HashParallelism),
                CancellationToken = ctx.Cancellation
            }, k =>
            {
                // A failing mod still gets an entry marked unreadable, so the inventory keeps
                // every listed file.
                try { results[k] = Inspect(ctx, files[k]); }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref errors);
                    ctx.Log.Warn(Name, "no se pudo revisar " + ctx.Anon(files[k]), ex);
                    results[k] = new ModObservation { FileName = TextSafety.Clean(Path.GetFileName(files[k])), Path = ctx.Anon(files[k]), Notes = "no se pudo leer" };
                }
            });
            // Results are sorted by path because Parallel.For finishes in no fixed order.
            inst.Obs.Mods.AddRange(results.OfType<ModObservation>().OrderBy(m => m.Path, StringComparer.OrdinalIgnoreCase));
            // Counts the whole Mods list of the instance, including any entries it already held.
            total += inst.Obs.Mods.Count;
        }

        ctx.Log.Info(Name, $"{total} mods en {targets.Count} carpetas, {errors} con errores");
        return errors > 0 ? ScannerOutcome.Partial(errors + " mods no se pudieron leer") : ScannerOutcome.Ok();
    }

    /// <summary>
    /// Mods de la carpeta principal y, de uno en uno, los de sus subcarpetas (los perfiles y los
    /// packs externos guardan los mods en .minecraft/profiles/&lt;id&gt;/mods). Hasta el tope total.
    /// </summary>
    internal static List<string> ListModFiles(string modsDir, int max)
    {
        var found = new List<string>();
        void Collect(string dir)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    // The same cap covers the main folder and all subfolders; e.g. with max 500
                    // and 480 found in the main folder, only 20 more come from subfolders.
                    if (found.Count >= max) return;
                    if (IsModFile(Path.GetFileName(f), out _)) found.Add(f);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        Collect(modsDir);
        // Only one level of subfolders is searched.
        foreach (var sub in MinecraftScanner.SafeDirs(modsDir))
        {
            if (found.Count >= max) break;
            Collect(sub);
        }
        return found;
    }

    /// <summary>Reconoce un mod por el nombre del archivo (los desactivados acaban en .disabled).</summary>
    internal static bool IsModFile(string fileName, out bool enabled)
    {
        var name = fileName.ToLowerInvariant();
        // "enabled" is true only for a name ending in .jar, .zip or .litemod; "x.jar.disabled"
        // counts as a mod but disabled.
        enabled = Extensions.Any(e => name.EndsWith(e, StringComparison.Ordinal));
        // Names like "x.jar.old" are also kept as disabled mods.
        return enabled || name.Contains(".jar.", StringComparison.Ordinal) || name.EndsWith(".disabled", StringComparison.Ordinal);
    }

    /// <summary>Revisa un mod: huellas y metainformación.</summary>
    private static ModObservation Inspect(ScanContext ctx, string path)
    {
        var fi = new FileInfo(path);
        IsModFile(fi.Name, out bool enabled);

        var obs = new ModObservation
        {
            FileName = TextSafety.Clean(fi.Name),
            Path = ctx.Anon(path),
            Size = fi.Length,
            LastWriteUtc = fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            Enabled = enabled,
            Sha256 = ctx.Hashes.Sha256(path)
        };

        var info = JarInspector.Inspect(path, ctx.Rules);
        obs.IsZip = info.IsZip;
        obs.EntryCount = info.EntryCount;
        obs.Loader = info.Loader;
        obs.ModId = Clean(info.ModId);
        obs.ModName = Clean(info.ModName);
        obs.ModVersion = Clean(info.ModVersion);
        obs.ClassPrefixHits.AddRange(info.ClassPrefixHits);
        obs.ClassNameHits.AddRange(info.ClassNameHits.Select(TextSafety.Clean));
        obs.Notes = info.Error;
        return obs;
    }

    private static string? Clean(string? s) => s is null ? null : TextSafety.Clean(s);
}
