/*
 * Checks each instance's client.jar files against the SHA-1 recorded in the version JSON. The
 * active version comes first and is flagged active, followed by a bounded number of other
 * installed versions. Each id is resolved through inheritsFrom to the version that owns the client
 * download, and is checked once per instance. Check records the manifest hash, the expected and
 * actual hashes, and a status.
 */
using System.Text.Json;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Privacy;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Compara el client.jar contra el SHA1 que declara el JSON de la versión.
/// </summary>
public sealed class IntegrityScanner : IScanner
{
    public string Name => "integridad";
    public ScanStep Step => ScanStep.Integridad;

    public ScannerOutcome Run(ScanContext ctx)
    {
        var checks = 0;
        foreach (var inst in ctx.Instances)
        {
            ctx.Cancellation.ThrowIfCancellationRequested();
            var targets = new List<(string id, bool active)>();
            var activeId = ActiveVersionId(inst);
            if (activeId != null) targets.Add((activeId, true));
            // The active id is filtered out before Take, so with ExtraClientJarChecks = 2 and five
            // installed versions, the active one plus two others are checked.
            foreach (var v in inst.Obs.InstalledVersions.Where(v => v != activeId).Take(ctx.Options.ExtraClientJarChecks))
                targets.Add((v, false));

            // When two modded versions inherit from the same base, only the first is checked;
            // because the active target comes first, its active flag wins.
            var done = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (id, active) in targets)
            {
                var vanillaId = ResolveVanilla(inst.RealGameDir, id);
                if (vanillaId == null || !done.Add(vanillaId)) continue;
                ctx.Progress($"Comprobando client.jar de la versión {vanillaId}");
                inst.Obs.ClientJarChecks.Add(Check(ctx, inst.RealGameDir, vanillaId, active));
                checks++;
            }
        }

        ctx.Log.Info(Name, $"{checks} client.jar comprobados");
        return ScannerOutcome.Ok();
    }

    /// <summary>Versión del proceso activo: --version > versión que reporta; solo si está instalada.</summary>
    private static string? ActiveVersionId(InstanceState inst)
    {
        // The --version game argument is preferred over the reported version, and either one
        // counts only if it is installed.
        var p = inst.ActiveProcess;
        if (p == null) return null;
        var fromArgs = JavaCommandLine.GameArg(p.Obs.GameArgs, "--version");
        if (fromArgs != null && inst.Obs.InstalledVersions.Contains(fromArgs)) return fromArgs;
        var mcv = p.Obs.MinecraftVersion;
        return mcv != null && inst.Obs.InstalledVersions.Contains(mcv) ? mcv : null;
    }

    /// <summary>
    /// El client.jar de una versión modded está en la versión vanilla de la que hereda y su SHA1 está en el
    /// manifiesto vanilla. Sigue <c>inheritsFrom</c> hasta una versión con downloads.client.
    /// </summary>
    internal static string? ResolveVanilla(string gameDir, string id)
    {
        // Follows at most five hops. It stops at a version with downloads.client or without a
        // string inheritsFrom. If a parent's JSON cannot be read, it returns that parent id, and
        // Check later reports it Unreadable. For example, a loader version inheriting "1.20.1",
        // which has a client download, resolves to "1.20.1".
        var current = id;
        for (var i = 0; i < 5; i++)
        {
            using var doc = MinecraftScanner.ReadVersionJson(gameDir, current);
            // A missing starting JSON yields null, so that target is skipped.
            if (doc == null) return i == 0 ? null : current;
            var root = doc.RootElement;
            if (root.TryGetProperty("downloads", out var d) && d.TryGetProperty("client", out _)) return current;
            if (root.TryGetProperty("inheritsFrom", out var hr) && hr.ValueKind == JsonValueKind.String)
            {
                current = hr.GetString()!;
                continue;
            }
            return current;
        }
        return current;
    }

    internal static ClientJarCheck Check(ScanContext ctx, string gameDir, string id, bool active)
    {
        var jar = Path.Combine(gameDir, "versions", id, id + ".jar");
        var json = Path.Combine(gameDir, "versions", id, id + ".json");
        // ManifestSha1 hashes the JSON file itself, not the jar.
        var result = new ClientJarCheck { Version = TextSafety.Clean(id), Active = active, JarPath = ctx.Anon(jar), ManifestSha1 = ctx.Hashes.Sha1(json) };

        using var doc = MinecraftScanner.ReadVersionJson(gameDir, id);
        if (doc == null) { result.Status = ClientJarStatus.Unreadable; return result; }
        // The expected hash is lowercased before comparison.
        if (doc.RootElement.TryGetProperty("downloads", out var d) && d.TryGetProperty("client", out var c) && c.TryGetProperty("sha1", out var sha)
            && sha.ValueKind == JsonValueKind.String)
            result.ExpectedSha1 = sha.GetString()!.ToLowerInvariant();

        // Statuses are decided in this order: unreadable JSON, missing jar, absent manifest hash,
        // then the comparison, so a missing jar is reported even without an expected hash.
        if (!File.Exists(jar)) { result.Status = ClientJarStatus.MissingJar; return result; }
        if (result.ExpectedSha1 == null) { result.Status = ClientJarStatus.NoManifestHash; return result; }

        result.ActualSha1 = ctx.Hashes.Sha1(jar);
        // A null hash result is treated as Unreadable rather than Mismatch.
        result.Status = result.ActualSha1 == null ? ClientJarStatus.Unreadable
            : result.ActualSha1 == result.ExpectedSha1 ? ClientJarStatus.Match : ClientJarStatus.Mismatch;
        return result;
    }
}
