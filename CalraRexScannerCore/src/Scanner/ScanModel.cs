using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Scanner;

public static class ScanSteps
{
    /// <summary>
    /// Enum.GetValues returns members in order of their numeric value, not their declaration order.
    /// </summary>
    public static readonly IReadOnlyList<ScanStep> All = Enum.GetValues<ScanStep>();

    public static string Label(ScanStep s) => s switch
    {
        ScanStep.Procesos => "Procesos",
        ScanStep.Minecraft => "Minecraft",
        ScanStep.Mods => "Mods",
        ScanStep.Archivos => "Archivos",
        ScanStep.Integridad => "Integridad",
        ScanStep.Analisis => "Análisis de resultados",
        _ => s.ToString()
    };
}

public sealed record ScanProgress(ScanStep Step, int Percent, string Message);

/// <summary>Resultado no fatal de un módulo: Ok, o parcial/omitido con notas para el informe.</summary>
public readonly record struct ScannerOutcome(ScannerState State, string? Notes = null)
{
    public static ScannerOutcome Ok(string? notes = null) => new(ScannerState.Ok, notes);
    public static ScannerOutcome Partial(string notes) => new(ScannerState.Partial, notes);
    public static ScannerOutcome Skipped(string notes) => new(ScannerState.Skipped, notes);
}

public sealed class ScanOptions
{
    /// <summary>Ventana de tiempo de modificación para los ficheros recientes.</summary>
    public TimeSpan RecentWindow { get; init; } = TimeSpan.FromHours(72);

    /// <summary>Instancias candidatas máximas por escaneo.</summary>
    public int MaxInstances { get; init; } = 40;

    /// <summary>Mods por instancia máximo.</summary>
    public int MaxModsPerInstance { get; init; } = 1500;

    /// <summary>Ficheros sensibles recientes por instancia máximo.</summary>
    public int MaxRecentFilesPerInstance { get; init; } = 200;

    /// <summary>Comprobaciones extra de client-*.jar.</summary>
    public int ExtraClientJarChecks { get; init; } = 3;

    /// <summary>Procesos Java a los que se les lee el mapa de módulos.</summary>
    public int MaxJavaProcessesForModules { get; init; } = 8;

    /// <summary>Carpetas extra del juego indicadas por el usuario.</summary>
    public IReadOnlyList<string> ExtraGameDirs { get; init; } = Array.Empty<string>();

    /// <summary>Hilos sugeridos para el hasheo.</summary>
    public int HashParallelism { get; init; } = 2;
}

/// <summary>
/// Estado compartido de un escaneo, accesible por todos los módulos. Concentra los procesos,
/// las instancias, los hashes y firmas, el anonimizador y el evaluador.
/// </summary>
public sealed class ScanContext
{
    public ScanContext(PlatformServices platform, RulePack rules, ILog log, ScanOptions? options = null,
                       DateTimeOffset? now = null, CancellationToken cancellation = default)
    {
        Platform = platform;
        Rules = rules;
        // The engine is built from the same pack exposed as Rules, so both always match.
        Engine = new DetectionEngine(rules);
        Log = log;
        Options = options ?? new ScanOptions();
        Cancellation = cancellation;
        // Now is fixed once, so every module measures against the same instant; passing it in
        // makes results reproducible.
        Now = now ?? DateTimeOffset.UtcNow;
        Anonymizer = PathAnonymizer.ForCurrentUser(platform.Folders);
        Locations = new LocationClassifier(platform.Folders);
        // Any scope other than "appdata" resolves under the user profile.
        foreach (var (scope, folder, _) in LauncherCatalog.DataDirs)
        {
            string root = scope == "appdata" ? platform.Folders.RoamingAppData : platform.Folders.UserProfile;
            // An empty root is skipped; otherwise Path.Combine would register the bare folder name
            // as a relative path.
            if (!string.IsNullOrEmpty(root))
            {
                // Only a folder named exactly ".minecraft" is classed as GameDirectory; every other
                // launcher folder is LauncherDirectory.
                Locations.Add(Path.Combine(root, folder), folder == ".minecraft" ? LocationClass.GameDirectory : LocationClass.LauncherDirectory);
            }
        }
        // Both caches live in this context, so deduplication lasts a single scan.
        Hashes = new HashService();
        Signatures = new SignatureCache(platform.Signatures);
    }

    public PlatformServices Platform { get; }
    public RulePack Rules { get; }
    public DetectionEngine Engine { get; }
    public ILog Log { get; }
    public ScanOptions Options { get; }
    public CancellationToken Cancellation { get; }
    public DateTimeOffset Now { get; }
    public PathAnonymizer Anonymizer { get; }
    public LocationClassifier Locations { get; }
    public HashService Hashes { get; }
    public SignatureCache Signatures { get; }
    public Observations Observations { get; } = new();

    /// <summary>Procesos Java vivos, con sus módulos.</summary>
    internal List<JavaProcessState> Java { get; } = new();

    /// <summary>Instancias candidatas de Minecraft.</summary>
    internal List<InstanceState> Instances { get; } = new();

    /// <summary>Aviso de progreso, fijado por el orquestador.</summary>
    internal Action<string>? ReportMessage { get; set; }

    /// <summary>Aviso de progreso.</summary>
    public void Progress(string message) => ReportMessage?.Invoke(message);

    /// <summary>Ruta anonimizada lista para volcar en observaciones o informes.</summary>
    public string Anon(string realPath) => Anonymizer.Anonymize(realPath);
}

/// <summary>Un proceso Java vivo con sus módulos.</summary>
internal sealed class JavaProcessState
{
    public required JavaProcessObservation Obs { get; init; }
    /// <summary>
    /// Real* members hold non-anonymized paths. Pass them through ScanContext.Anon before writing
    /// them into observations or reports.
    /// </summary>
    public required string RealExe { get; init; }
    public string? RealJavaHome { get; set; }
    public string? RealGameDir { get; set; }
    public bool? Is64 { get; set; }
    public IReadOnlyList<RawModule> RawModules { get; set; } = Array.Empty<RawModule>();
}

/// <summary>Una instancia de Minecraft candidata, con enlaces a su proceso y su carpeta mods.</summary>
internal sealed class InstanceState
{
    public required MinecraftInstanceObservation Obs { get; init; }
    public required string RealGameDir { get; init; }
    public string? RealModsDir { get; set; }
    public JavaProcessState? ActiveProcess { get; set; }
}

/// <summary>
/// SHA-256 y SHA-1 por ruta absoluta con lazy y deduplicación concurrente: cada fichero se hashea
/// como mucho una vez por escaneo aunque varios módulos lo pidan a la vez.
/// </summary>
public sealed class HashService
{
    /// <summary>
    /// Keys compare case-insensitively: "C:\A.jar" and "c:\a.jar" share one entry and one hash.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<string>> _sha256 = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<string>> _sha1 = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Under a race, GetOrAdd may build two Lazy objects but stores only one, and Lazy's default
    /// thread-safe mode runs the hash once. A hashing exception is cached too, and is thrown again
    /// on every later call for that path.
    /// </summary>
    public string Sha256(string realPath) => _sha256.GetOrAdd(realPath, p => new Lazy<string>(() => Hashing.Sha256File(p))).Value;

    /// <summary>SHA-1 del fichero.</summary>
    public string Sha1(string realPath) => _sha1.GetOrAdd(realPath, p => new Lazy<string>(() => Hashing.Sha1File(p))).Value;

    /// <summary>Nº de ficheros distintos hasheados (SHA-256 y SHA-1 cuentan por separado).</summary>
    public int Count => _sha256.Count + _sha1.Count;
}

/// <summary>Verificación de firmas deduplicada por ruta.</summary>
public sealed class SignatureCache
{
    private readonly ISignatureVerifier _inner;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SignatureInfo> _cache = new(StringComparer.OrdinalIgnoreCase);

    public SignatureCache(ISignatureVerifier inner) => _inner = inner;

    /// <summary>
    /// Unlike HashService, the factory may run more than once at the same time for one path, though
    /// only one result is kept. Any exception is stored as State Error, so a failing path is not
    /// retried within the scan.
    /// </summary>
    public SignatureInfo Verify(string realPath) => _cache.GetOrAdd(realPath, p =>
    {
        try
        {
            return _inner.Verify(p);
        }
        catch (Exception)
        {
            return new SignatureInfo { State = SignatureState.Error };
        }
    });
}
