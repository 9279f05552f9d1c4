using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Descubre las carpetas de juego de Minecraft: instancias de otros lanzadores, carpetas típicas
/// del sistema y las de los procesos se deduplican.
///
/// No se mira si existe "minecraft.exe": Minecraft se ejecuta con Java, así que lo que importa son
/// los procesos cuya línea de comandos apunta a una carpeta de juego (los clasifica el escáner de
/// procesos). Las carpetas rotas se ignoran sin avisar.
/// </summary>
public sealed class MinecraftScanner : IScanner
{
    public string Name => "minecraft";
    public ScanStep Step => ScanStep.Minecraft;

    public ScannerOutcome Run(ScanContext ctx)
    {
        var folders = ctx.Platform.Folders;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Procesos con juego detectado.
        foreach (var j in ctx.Java.Where(j => j.Obs.IsMinecraft && j.RealGameDir != null))
        {
            // Process-found folders go first, so a folder later reached through a launcher or
            // extra path is deduplicated into this entry instead of a second, inactive one.
            var inst = Add(ctx, seen, j.RealGameDir!, j.Obs.Launcher);
            if (inst != null)
            {
                inst.ActiveProcess = j;
                inst.Obs.Active = true;
                inst.Obs.ActiveVersion = j.Obs.MinecraftVersion;
                inst.Obs.Loader = j.Obs.Loader;
            }
        }

        // Lanzadores: carpeta de datos (Roaming o perfil de usuario), mirando si cuelgan instancias.
        foreach (var (root, rel, launcher) in LauncherCatalog.DataDirs)
        {
            ctx.Cancellation.ThrowIfCancellationRequested();
            // Any root other than "appdata" resolves against the user profile.
            var baseDir = root == "appdata" ? folders.RoamingAppData : folders.UserProfile;
            if (string.IsNullOrEmpty(baseDir)) continue;
            var dir = Path.Combine(baseDir, rel);
            if (!Directory.Exists(dir)) continue;

            foreach (var gameDir in GameDirsUnder(dir, rel))
                Add(ctx, seen, gameDir, launcher);
        }

        // Feather: cada subcarpeta de .feather/user-mods cuenta como carpeta de juego con sus mods.
        var featherMods = Path.Combine(folders.RoamingAppData, ".feather", "user-mods");
        if (!string.IsNullOrEmpty(folders.RoamingAppData) && Directory.Exists(featherMods))
            foreach (var sub in SafeDirs(featherMods).Take(20))
            {
                // Each Feather subfolder is its own mods folder, so the default "mods" child is
                // not used here.
                var inst = Add(ctx, seen, sub, "Feather Client", modsDirOverride: sub);
                // Only fills the loader when the version folders did not already give one.
                if (inst != null) inst.Obs.Loader ??= "fabric";
            }
        // Rutas extra de la línea de comandos.
        foreach (var extra in ctx.Options.ExtraGameDirs) Add(ctx, seen, extra, null);

        // Las carpetas de juego cuentan como ubicación conocida.
        foreach (var inst in ctx.Instances)
            ctx.Locations.Add(inst.RealGameDir, LocationClass.GameDirectory);

        ctx.Log.Info(Name, $"{ctx.Instances.Count} carpetas de juego ({ctx.Instances.Count(i => i.Obs.Active)} en uso)");
        return ScannerOutcome.Ok(ctx.Instances.Count == 0 ? "no se ha encontrado ninguna carpeta de Minecraft" : null);
    }

    /// <summary>Desde una carpeta de datos de lanzador, sus carpetas de juego conocidas.</summary>
    private static IEnumerable<string> GameDirsUnder(string dir, string rel)
    {
        switch (rel)
        {
            case ".minecraft":
                yield return dir;
                break;

            case "PrismLauncher":
            case "PolyMC":
                foreach (var inst in SafeDirs(Path.Combine(dir, "instances")))
                    foreach (var sub in new[] { ".minecraft", "minecraft" })
                        if (Directory.Exists(Path.Combine(inst, sub)))
                            yield return Path.Combine(inst, sub);
                break;

            case "com.modrinth.theseus":
            case "ModrinthApp":
                foreach (var inst in SafeDirs(Path.Combine(dir, "profiles")))
                    yield return inst;
                break;

            case "ATLauncher":
                foreach (var inst in SafeDirs(Path.Combine(dir, "instances")))
                    yield return inst;
                break;

            case "gdlauncher_next":
                foreach (var inst in SafeDirs(Path.Combine(dir, "instances")))
                    yield return inst;
                break;
            case "gdlauncher_carbon":
                foreach (var inst in SafeDirs(Path.Combine(dir, "data", "instances")))
                    yield return Directory.Exists(Path.Combine(inst, "instance")) ? Path.Combine(inst, "instance") : inst;
                break;

            case "curseforge":
                foreach (var inst in SafeDirs(Path.Combine(dir, "minecraft", "Instances")))
                    yield return inst;
                break;

            case ".lunarclient":
                foreach (var profile in SafeDirs(Path.Combine(dir, "profiles")))
                    foreach (var offline in SafeDirs(profile))
                        if (Directory.Exists(Path.Combine(offline, "mods")))
                            yield return offline;
                break;
        }
    }

    /// <summary>Subcarpetas directas, sin tocar las que no se puedan leer.</summary>
    internal static IEnumerable<string> SafeDirs(string dir)
    {
        try
        {
            // Only direct children are returned; a missing, unreadable or locked folder gives an
            // empty list instead of throwing.
            return Directory.Exists(dir) ? Directory.GetDirectories(dir) : Array.Empty<string>();
        }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>Registra (deduplicando) una carpeta de juego y revisa su lista de mods.</summary>
    private static InstanceState? Add(ScanContext ctx, HashSet<string> seen, string realDir, string? launcher, string? modsDirOverride = null)
    {
        string full;
        // Trailing separators are trimmed so "C:\x\" and "C:\x" dedupe to one key; an invalid path
        // returns null.
        try { full = Path.GetFullPath(realDir).TrimEnd('\\', '/'); }
        catch (Exception) { return null; }
        // A repeat, or a folder that does not exist, is never registered twice: the existing entry
        // is returned, or null if the folder was rejected earlier.
        if (!seen.Add(full) || !Directory.Exists(full))
            return ctx.Instances.FirstOrDefault(i => string.Equals(i.RealGameDir, full, StringComparison.OrdinalIgnoreCase));
        // The key is already in "seen" at this point, so a folder dropped by the cap stays dropped
        // for the rest of the run.
        if (ctx.Instances.Count >= ctx.Options.MaxInstances) return null;

        var obs = new MinecraftInstanceObservation { GameDir = ctx.Anon(full), Launcher = launcher };
        var inst = new InstanceState { Obs = obs, RealGameDir = full };

        var real = modsDirOverride ?? Path.Combine(full, "mods");
        if (Directory.Exists(real)) { inst.RealModsDir = real; obs.ModsDir = ctx.Anon(real); }

        obs.InstalledVersions.AddRange(InstalledVersions(full));
        obs.Loader ??= LoaderFromVersions(obs.InstalledVersions);

        ctx.Instances.Add(inst);
        ctx.Observations.MinecraftInstances.Add(obs);
        return inst;
    }

    /// <summary>Versiones instaladas (las reconocidas: "1.21.4", "fabric-loader-0.16.10-1.21.4"...).</summary>
    internal static List<string> InstalledVersions(string gameDir)
    {
        var versions = Path.Combine(gameDir, "versions");
        var found = new List<(string Id, DateTime When)>();
        foreach (var sub in SafeDirs(versions))
        {
            // Una "versión" sin su json (una carpeta cualquiera dentro de versions/) no es una versión.
            var id = Path.GetFileName(sub);
            var marker = Path.Combine(sub, id + ".json");
            try
            {
                // The timestamp comes from the json marker, so the most recently installed
                // versions sort first.
                if (File.Exists(marker)) found.Add((id, File.GetLastWriteTimeUtc(marker)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Newest first, ties by id, capped at 60; e.g. with 75 valid versions only the 60 most
        // recent are kept.
        return found.OrderByDescending(v => v.When).ThenBy(v => v.Id, StringComparer.Ordinal)
            .Take(60).Select(v => TextSafety.Clean(v.Id)).ToList();
    }

    private static string? LoaderFromVersions(IEnumerable<string> versions)
    {
        // The first version, which is the newest, that names a loader decides it.
        foreach (var v in versions)
        {
            // NeoForge antes que Forge: su nombre contiene "forge".
            var x = v.ToLowerInvariant();
            if (x.Contains("neoforge", StringComparison.Ordinal)) return "neoforge";
            if (x.Contains("forge", StringComparison.Ordinal)) return "forge";
            if (x.Contains("fabric", StringComparison.Ordinal)) return "fabric";
            if (x.Contains("quilt", StringComparison.Ordinal)) return "quilt";
        }
        return null;
    }

    /// <summary>Lee el .json de una versión si existe (versions/&lt;id&gt;/&lt;id&gt;.json).</summary>
    internal static System.Text.Json.JsonDocument? ReadVersionJson(string gameDir, string versionId)
    {
        var path = Path.Combine(gameDir, "versions", versionId, versionId + ".json");
        try
        {
            // Files over 4 MiB are not parsed.
            if (!File.Exists(path) || new FileInfo(path).Length > 4 * 1024 * 1024) return null;
            return System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path),
                new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true });
        }
        catch (Exception) { return null; }  // un json corrupto no debe tirar el escaneo
    }
}
