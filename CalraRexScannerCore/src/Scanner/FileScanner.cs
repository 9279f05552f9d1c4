/*
 * Inventories recently changed code-like files for each game instance without opening them. For
 * each instance, a bounded depth-first walk of the game directory collects recent files into that
 * instance's RecentFiles list. Root-level jars, configured game-dir artifacts and relevant
 * resource packs are added to the same list. After all instances, user-profile artifacts and
 * recent jar/exe/dll files in Downloads and Desktop go to the shared Artifacts list instead. Paths
 * pass through ctx.Anon and names through TextSafety.Clean before being stored. Cancellation is
 * checked per instance, per walked directory and per download.
 */
using System.Globalization;
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Privacy;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Inventaría lo reciente en disco, sin cargar JARs: mtime, tamaño y hash. El radio y el recuento se
/// acotan por opción, y las carpetas de assets/cachés pesadas no se recorren. Un comportamiento jamás
/// se marca ilegítimo por sí solo; de aquí sale solo evidencia.
/// </summary>
public sealed class FileScanner : IScanner
{
    /// <summary>
    /// Also used as the log source in the summary written at the end of Run.
    /// </summary>
    public string Name => "archivos";
    public ScanStep Step => ScanStep.Archivos;

    /// <summary>
    /// Only these extensions are collected by Walk; case is ignored, so ".JAR" and ".Jar" match.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jar", ".dll", ".exe", ".class", ".litemod", ".zip", ".disabled" };

    /// <summary>
    /// Matched against the bare directory name at every depth, so a nested folder called "config"
    /// is skipped just like a top-level one.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "mods", "saves", "logs", "crash-reports", "screenshots", "assets", "libraries", "resourcepacks",
        "shaderpacks", "texturepacks", "cache", ".cache", "backups", "journeymap", "xaero", "schematics",
        "runtime", "natives", ".fabric", ".mixin.out", "downloads", "webcache", "webcache2", "replay_recordings",
        "moddata", "config", "defaultconfigs", "kubejs", "emotes", "optionsof",
    };

    /// <summary>
    /// The game directory is depth 0, so files up to four levels below it are examined; Walk
    /// returns as soon as depth exceeds this.
    /// </summary>
    private const int MaxDepth = 4;
    /// <summary>
    /// 64 MiB (67,108,864 bytes); larger files in Downloads or Desktop are filtered out before any
    /// hashing.
    /// </summary>
    private const long MaxDownloadBytes = 64L * 1024 * 1024;

    public ScannerOutcome Run(ScanContext ctx)
    {
        // Lower bound for "recent": with a 48-hour window, a file last written 50 hours before Now
        // is excluded.
        var since = ctx.Now - ctx.Options.RecentWindow;
        var inv = CultureInfo.InvariantCulture;
        foreach (var inst in ctx.Instances)
        {
            ctx.Cancellation.ThrowIfCancellationRequested();
            ctx.Progress($"Revisando archivos recientes de {inst.Obs.GameDir}");
            var found = new List<FileInfo>();
            // Walk shares one list across its recursion, so the per-instance cap applies to the
            // whole tree; which files survive the cap depends on enumeration order, and sorting
            // happens only afterwards.
            Walk(new DirectoryInfo(inst.RealGameDir), 0, since, found, ctx.Options.MaxRecentFilesPerInstance, ctx.Cancellation);
            // Newest first; .class files get no SHA-256, every other collected file is hashed.
            foreach (var f in found.OrderByDescending(f => f.LastWriteTimeUtc))
                inst.Obs.RecentFiles.Add(new FileObservation
                {
                    Path = ctx.Anon(f.FullName), Name = TextSafety.Clean(f.Name), Kind = "recent", Size = f.Length,
                    LastWriteUtc = f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", inv),
                    Sha256 = f.Extension.Equals(".class", StringComparison.OrdinalIgnoreCase) ? null : ctx.Hashes.Sha256(f.FullName),
                });

            // Walk skips jars at depth 0, so root jars are recorded here regardless of age, at
            // most 50 of them.
            foreach (var f in SafeFiles(inst.RealGameDir, "*.jar").Take(50))
                inst.Obs.RecentFiles.Add(new FileObservation
                {
                    Path = ctx.Anon(f.FullName), Name = TextSafety.Clean(f.Name), Kind = "root_jar", Size = f.Length,
                    LastWriteUtc = f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", inv), Sha256 = ctx.Hashes.Sha256(f.FullName),
                });

            // Only rules based on "game_dir" resolve against this instance; "user_profile" rules
            // are handled once after the loop.
            foreach (var a in ctx.Rules.ArtifactPaths.Where(a => a.Base == "game_dir"))
            {
                var obs = Artifact(ctx, inst.RealGameDir, a);
                if (obs != null) inst.Obs.RecentFiles.Add(obs);
            }

            // Walk never enters "resourcepacks", so at most 300 entries are listed here, files and
            // folders alike.
            foreach (var pack in SafeEntries(Path.Combine(inst.RealGameDir, "resourcepacks")).Take(300))
            {
                var isDir = Directory.Exists(pack);
                var o = new FileObservation { Path = ctx.Anon(pack), Name = TextSafety.Clean(Path.GetFileName(pack)), Kind = "resourcepack", IsDirectory = isDir };
                // Relevance is decided before hashing, so packs the engine discards are never
                // hashed.
                if (!ctx.Engine.IsRelevant(Facts.File(o))) continue;
                if (!isDir) o.Sha256 = ctx.Hashes.Sha256(pack);
                inst.Obs.RecentFiles.Add(o);
            }
        }

        // Profile artifacts are global, not per instance, and are skipped entirely when the
        // profile folder is unknown.
        var profile = ctx.Platform.Folders.UserProfile;
        if (!string.IsNullOrEmpty(profile))
            foreach (var a in ctx.Rules.ArtifactPaths.Where(a => a.Base == "user_profile"))
            {
                var obs = Artifact(ctx, profile, a);
                if (obs != null) ctx.Observations.Artifacts.Add(obs);
            }

        // Counts every file that passed the filters and was hashed, including ones the engine
        // later discards; the log compares it with how many were stored.
        var dlCount = 0;
        foreach (var dir in new[] { ctx.Platform.Folders.Downloads, ctx.Platform.Folders.Desktop })
        {
            if (string.IsNullOrEmpty(dir)) continue;
            // Top-level files only; up to 100 per folder, so at most 200 across Downloads and
            // Desktop.
            foreach (var f in SafeFiles(dir, "*")
                         .Where(f => f.LastWriteTimeUtc >= since.UtcDateTime && f.Length <= MaxDownloadBytes &&
                             (f.Extension.Equals(".jar", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)))
                         .Take(100))
            {
                ctx.Cancellation.ThrowIfCancellationRequested();
                dlCount++;
                var o = new FileObservation
                {
                    Path = ctx.Anon(f.FullName), Name = TextSafety.Clean(f.Name), Kind = "download", Size = f.Length,
                    LastWriteUtc = f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", inv), Sha256 = ctx.Hashes.Sha256(f.FullName),
                };
                if (ctx.Engine.IsRelevant(Facts.File(o))) ctx.Observations.Artifacts.Add(o);
            }
        }

        // Includes profile artifacts and stored downloads, not only per-instance files.
        var total = ctx.Instances.Sum(i => i.Obs.RecentFiles.Count) + ctx.Observations.Artifacts.Count;
        ctx.Log.Info(Name, $"{total} ficheros relevantes; {dlCount} descargas revisadas, {ctx.Observations.Artifacts.Count(a => a.Kind == "download")} guardadas");
        return ScannerOutcome.Ok();
    }

    /// <summary>
    /// Resolves a rule path under root and returns null when the path is rejected or nothing exists
    /// there.
    /// </summary>
    private static FileObservation? Artifact(ScanContext ctx, string root, ArtifactPath a)
    {
        // Both slash styles are mapped to the platform separator, so "a/b\c" becomes a
        // single-style relative path.
        var rel = a.Path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // Any occurrence of ".." or a rooted path makes the rule resolve to nothing, keeping
        // lookups under root.
        if (rel.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(rel)) return null;
        var path = Path.Combine(root, rel);
        var isDir = Directory.Exists(path);
        if (!isDir && !File.Exists(path)) return null;
        DateTime? last = null;
        try { last = isDir ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path); } catch (Exception) { } // ignore: mtime opcional; si falla usamos null.
        // TrimEnd lets a directory path with a trailing separator still yield its last segment as
        // the name; only files are hashed.
        return new FileObservation
        {
            Path = ctx.Anon(path), Name = TextSafety.Clean(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))),
            Kind = "artifact", Label = a.Label, IsDirectory = isDir,
            Sha256 = isDir ? null : ctx.Hashes.Sha256(path),
            LastWriteUtc = last?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// An I/O or access error ends the current directory quietly, but files already added to acc
    /// are kept.
    /// </summary>
    private static void Walk(DirectoryInfo dir, int depth, DateTimeOffset since, List<FileInfo> acc, int max, CancellationToken ct)
    {
        // Checked on entry so recursion stops once the cap is reached anywhere in the tree.
        if (acc.Count >= max || depth > MaxDepth) return;
        ct.ThrowIfCancellationRequested();
        try
        {
            foreach (var f in dir.EnumerateFiles())
            {
                if (acc.Count >= max) return;
                if (depth == 0 && f.Extension.Equals(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                if (CodeExtensions.Contains(f.Extension) && f.LastWriteTimeUtc >= since.UtcDateTime) acc.Add(f);
            }
            foreach (var d in dir.EnumerateDirectories())
            {
                // Reparse points such as junctions and symlinks are not followed, which also keeps
                // the walk from looping.
                if (SkipDirs.Contains(d.Name) || d.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                Walk(d, depth + 1, since, acc, max, ct);
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns files and folders alike; a missing or unreadable folder yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> SafeEntries(string dir)
    {
        try { return Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir) : Array.Empty<string>(); }
        catch (IOException) { return Array.Empty<string>(); } catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Non-recursive, and returns an empty array when the folder is missing or unreadable.
    /// </summary>
    private static IEnumerable<FileInfo> SafeFiles(string dir, string pattern)
    {
        try { return Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles(pattern) : Array.Empty<FileInfo>(); }
        catch (IOException) { return Array.Empty<FileInfo>(); } catch (UnauthorizedAccessException) { return Array.Empty<FileInfo>(); }
    }
}
