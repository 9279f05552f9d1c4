using System.Security.Cryptography;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Update;

/// <summary>
/// Caché local de reglas descargadas. Las firmas ECDSA solo se
/// comprueban si hay una clave de verificación embebida (<see cref="RulePackVerifier.FromEmbedded"/>);
/// sin ella no se admite ningún paquete descargado. Las reglas de fábrica embebidas
/// se usan como base y como mínimo aceptable.
/// </summary>
public sealed class RuleStore
{
    private readonly string _cacheDir;
    private readonly RulePackVerifier? _verifier;
    private readonly ILog _log;

    public RuleStore(string cacheDir, RulePackVerifier? verifier, ILog log)
    {
        _cacheDir = cacheDir;
        _verifier = verifier;
        _log = log;
    }

    /// <summary>Verificador de firmas a partir de la clave embebida; null si este sistema no puede verificar firmas.</summary>
    public static RulePackVerifier? TryCreateVerifier(ILog log)
    {
        try
        {
            return RulePackVerifier.FromEmbedded();
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or NotSupportedException)
        {
            log.Warn("reglas", "este sistema no puede verificar firmas ECDSA: solo se usarán las reglas de fábrica", ex);
            return null;
        }
    }

    private string PackPath => Path.Combine(_cacheDir, "rules.json");
    private string SigPath => Path.Combine(_cacheDir, "rules.sig");

    /// <summary>Reglas a usar: la caché descargada, si verifica y es más nueva, o las de fábrica embebidas.</summary>
    public LoadedRules LoadBest()
    {
        byte[] builtIn = EmbeddedRules.DefaultPackBytes();
        var factory = new LoadedRules(RulePack.Parse(builtIn), Hashing.Sha256Hex(builtIn), "embedded");
        var cached = TryLoadCached();
        // Cached rules win only when strictly newer. On an equal version the built-in pack is
        // used, and a cache older than the built-in pack is never used.
        if (cached != null && VersionCompare.Compare(cached.Pack.Version, factory.Pack.Version) > 0)
        {
            _log.Info("reglas", $"usando reglas descargadas {cached.Pack.Version} (de fábrica: {factory.Pack.Version})");
            return cached;
        }
        return factory;
    }

    private LoadedRules? TryLoadCached()
    {
        try
        {
            // With no verifier, nothing on disk is loaded, even when both files exist.
            if (_verifier == null || !File.Exists(PackPath) || !File.Exists(SigPath))
            {
                return null;
            }
            byte[] pack = File.ReadAllBytes(PackPath);
            // Trim drops a trailing newline. Bad Base64 throws FormatException, which is caught
            // below, so this returns null and the caller uses the built-in pack.
            byte[] sig = Convert.FromBase64String(File.ReadAllText(SigPath).Trim());
            if (!_verifier.Verify(pack, sig))
            {
                _log.Warn("reglas", "las reglas en caché no tienen una firma válida: se ignoran");
                return null;
            }
            // Any failure here (I/O, Base64, parsing) yields null rather than an exception.
            return new LoadedRules(RulePack.Parse(pack), Hashing.Sha256Hex(pack), "downloaded");
        }
        catch (Exception ex)
        {
            _log.Warn("reglas", "no se pudieron cargar las reglas en caché", ex);
            return null;
        }
    }

    /// <summary>Comprueba si hay reglas más nuevas; si las hay y verifican, las guarda. Devuelve null si no hay nada nuevo o no se puede.</summary>
    public async Task<LoadedRules?> TryUpdateAsync(ApiClient api, LoadedRules current, CancellationToken ct)
    {
        if (_verifier == null)
        {
            return null;
        }
        RulesResponse remote = await api.GetLatestRulesAsync(ct).ConfigureAwait(false);
        // Only a version strictly newer than the current pack is downloaded and checked any
        // further.
        if (VersionCompare.Compare(remote.Version, current.Pack.Version) <= 0)
        {
            return null;
        }

        byte[] pack, sig;
        try
        {
            pack = Convert.FromBase64String(remote.Pack);
            sig = Convert.FromBase64String(remote.Signature);
        }
        catch (FormatException)
        {
            _log.Warn("reglas", "respuesta de reglas mal formada");
            return null;
        }
        if (!_verifier.Verify(pack, sig))
        {
            _log.Error("reglas", $"el paquete de reglas {remote.Version} NO tiene una firma válida: descartado");
            return null;
        }

        // A parse exception is not caught here and reaches the caller, as do errors from the API
        // call above.
        RulePack parsed = RulePack.Parse(pack);
        // The signature covers only the pack bytes. This check makes sure the announced version
        // compared above is the one actually stored.
        if (parsed.Version != remote.Version)
        {
            _log.Error("reglas", "la versión del paquete no coincide con la anunciada: descartado");
            return null;
        }

        // Both files are written to .tmp first and then moved. If the process stops between the
        // two moves, the new pack sits next to the old signature, fails verification on load and
        // is ignored.
        Directory.CreateDirectory(_cacheDir);
        File.WriteAllBytes(PackPath + ".tmp", pack);
        File.WriteAllText(SigPath + ".tmp", Convert.ToBase64String(sig));
        File.Move(PackPath + ".tmp", PackPath, overwrite: true);
        File.Move(SigPath + ".tmp", SigPath, overwrite: true);
        _log.Info("reglas", $"reglas actualizadas a {parsed.Version}");
        return new LoadedRules(parsed, Hashing.Sha256Hex(pack), "downloaded");
    }
}
