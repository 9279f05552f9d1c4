/*
 * Plain data classes that hold what the scanner sees: the host system, running processes, Java
 * processes with their parsed arguments, agents, modules and threads, and Minecraft instances on
 * disk with their mods, files and client.jar checks. The Observations class in Report.cs gathers
 * them into one tree, with processes, Java processes, instances and artifact files as separate
 * lists. Collection properties start as empty lists and most strings as "", so readers can iterate
 * without null checks. Platform services fill these objects. On platforms without support, the
 * Null providers leave explicit Skipped or NotChecked values rather than leaving a field unset.
 */
#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraRex.Scanner.Core.Model;

// ---------------------------------------------------------------------------
// Firma / versión / sistema
// ---------------------------------------------------------------------------

public sealed class SignatureInfo
{
    /// <summary>
    /// NotChecked() builds the object with every property at its default, so State holds the enum's
    /// default value and Signer and Issuer stay null. NullSignatureVerifier returns exactly this
    /// object.
    /// </summary>
    public SignatureState State { get; set; }
    public string? Signer { get; set; }
    public string? Issuer { get; set; }

    /// <summary>Firma sin comprobar.</summary>
    public static SignatureInfo NotChecked() => new();
}

/// <summary>
/// VERSIONINFO del fichero; cada campo es null cuando el recurso no lo trae.
/// </summary>
public sealed class VersionData
{
    public string? ProductName { get; set; }
    public string? CompanyName { get; set; }
    public string? FileDescription { get; set; }
    public string? FileVersion { get; set; }
    public string? OriginalFilename { get; set; }
}

public sealed class SystemObservation
{
    /// <summary>
    /// BasicSystemInfoProvider fills these from RuntimeInformation and Environment. The two
    /// architecture strings are lowercased enum names, and IsElevated is always false there.
    /// </summary>
    public string OsDescription { get; set; } = "";
    public string OsBuild { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string ProcessArchitecture { get; set; } = "";
    public bool IsElevated { get; set; }
    public int ProcessorCount { get; set; }
    /// <summary>
    /// BasicSystemInfoProvider does not set this list, so it stays empty on that path.
    /// </summary>
    public List<string> JavaEnvOptions { get; set; } = new();
}

// ---------------------------------------------------------------------------
// Procesos
// ---------------------------------------------------------------------------

public sealed class ProcessObservation
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// BasicProcessProvider reports 0 here when /proc/&lt;pid&gt;/stat cannot be read or its fourth
    /// field does not parse, so 0 also means "unknown".
    /// </summary>
    public int ParentPid { get; set; }
    public string? ParentName { get; set; }
    public bool Detailed { get; set; }
    public string? Path { get; set; }
    public LocationClass Location { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>
    /// Nullable, so an unread size stays distinguishable from a file of zero bytes.
    /// </summary>
    public long? Size { get; set; }
    public SignatureInfo? Signature { get; set; }
    public VersionData? Version { get; set; }
    public bool IsJava { get; set; }
    public string? Notes { get; set; }
}

// ---------------------------------------------------------------------------
// Procesos Java e instancias Minecraft
// ---------------------------------------------------------------------------

public sealed class JavaProcessObservation
{
    public int Pid { get; set; }
    public string ExePath { get; set; } = "";
    public string? JavaHome { get; set; }
    public string? JavaVersion { get; set; }
    public string? JavaVendor { get; set; }
    public bool Is64Bit { get; set; }
    public bool IsMinecraft { get; set; }

    public string? MainClass { get; set; }
    /// <summary>
    /// These lists stay empty when no command line is available.
    /// BasicProcessProvider.GetCommandLine returns null when /proc/&lt;pid&gt;/cmdline is missing,
    /// unreadable or holds no arguments.
    /// </summary>
    public List<string> JvmArgs { get; set; } = new();
    public List<string> GameArgs { get; set; } = new();
    public List<string> TweakClasses { get; set; } = new();
    public bool CommandLineRead { get; set; }
    public bool HasJavaAgentArg { get; set; }
    public List<JavaAgentObservation> JavaAgents { get; set; } = new();

    /// <summary>
    /// Starts as Skipped until a module listing runs. NullModuleProvider also answers Skipped, with
    /// no modules and a note. ModuleCount is a separate number and is not derived from the list
    /// here.
    /// </summary>
    public ScannerState ModulesState { get; set; } = ScannerState.Skipped;
    public List<ModuleObservation> Modules { get; set; } = new();
    public int ModuleCount { get; set; }
    public bool InstrumentLoaded { get; set; }

    /// <summary>
    /// Same pattern as modules: NullThreadInspector returns Skipped, a thread count of 0 and no
    /// anomalies.
    /// </summary>
    public ScannerState ThreadsState { get; set; } = ScannerState.Skipped;
    public List<ThreadAnomaly> UnbackedThreads { get; set; } = new();
    public int ThreadCount { get; set; }

    public string? MinecraftVersion { get; set; }
    public string? Loader { get; set; }
    public string? Launcher { get; set; }
    public string? GameDir { get; set; }
    public string? ParentProcess { get; set; }
}

/// <summary>
/// Un agente de Java (-javaagent, -agentpath, -agentlib) de la línea de comandos.
/// </summary>
public sealed class JavaAgentObservation
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Exists { get; set; }
    public string? Sha256 { get; set; }
    public List<string> ClassPrefixHits { get; set; } = new();
    public List<string> ClassNameHits { get; set; } = new();
}

public sealed class ModuleObservation
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public LocationClass Location { get; set; }
    public string? Sha256 { get; set; }
    public long? Size { get; set; }
    /// <summary>
    /// Never null by default, unlike ProcessObservation.Signature, which may stay null. An
    /// unverified module still carries a NotChecked signature.
    /// </summary>
    public SignatureInfo Signature { get; set; } = SignatureInfo.NotChecked();
    public VersionData? Version { get; set; }
    public string? KnownBenign { get; set; }
}

public sealed class ThreadAnomaly
{
    public int ThreadId { get; set; }
    /// <summary>
    /// The address and the memory region type are kept as text, not as numbers or enums.
    /// </summary>
    public string StartAddress { get; set; } = "";
    public string RegionType { get; set; } = "";
}

// ---------------------------------------------------------------------------
// client.jar and instance profiles
// ---------------------------------------------------------------------------

/// <summary>
/// Verification of the active client.jar against its manifest.
/// </summary>
public sealed class ClientJarCheck
{
    public bool Active { get; set; }
    public string Version { get; set; } = "";
    public string JarPath { get; set; } = "";
    /// <summary>
    /// Three SHA-1 values sit side by side: the one named in the manifest, the one expected and the
    /// one computed from JarPath. Status holds the verdict reached from them.
    /// </summary>
    public string? ManifestSha1 { get; set; }
    public string? ExpectedSha1 { get; set; }
    public string? ActualSha1 { get; set; }
    public ClientJarStatus Status { get; set; }
}

/// <summary>
/// One Minecraft instance observed on disk.
/// </summary>
public sealed class MinecraftInstanceObservation
{
    /// <summary>Launcher that owns this instance, if known.</summary>
    public string? Launcher { get; set; }
    public string GameDir { get; set; } = "";

    public bool Active { get; set; }
    public string? ActiveVersion { get; set; }
    public string? Loader { get; set; }
    public List<string> InstalledVersions { get; set; } = new();

    public string? ModsDir { get; set; }
    public List<ModObservation> Mods { get; set; } = new();

    public List<FileObservation> RecentFiles { get; set; } = new();

    public List<ClientJarCheck> ClientJarChecks { get; set; } = new();
}

/// <summary>
/// Un mod de la carpeta mods, leído como datos; Enabled es false para los desactivados.
/// </summary>
public sealed class ModObservation
{
    public string FileName { get; set; } = "";
    public string Path { get; set; } = "";
    public long? Size { get; set; }
    /// <summary>
    /// A timestamp kept as a string rather than a DateTime, and null when it was not read.
    /// </summary>
    public string? LastWriteUtc { get; set; }
    public bool Enabled { get; set; }
    public string? Sha256 { get; set; }
    public bool IsZip { get; set; }
    public int EntryCount { get; set; }
    public string? Loader { get; set; }
    public string? ModId { get; set; }
    public string? ModName { get; set; }
    public string? ModVersion { get; set; }
    public List<string> ClassPrefixHits { get; set; } = new();
    public List<string> ClassNameHits { get; set; } = new();
    public string? Notes { get; set; }
}

/// <summary>
/// Un fichero o carpeta en disco; Kind dice de dónde sale (recent, root_jar, artifact,
/// resourcepack, download).
/// </summary>
public sealed class FileObservation
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A free string rather than an enum. The summary above lists the sources used.
    /// </summary>
    public string Kind { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long? Size { get; set; }
    public string? LastWriteUtc { get; set; }
    public string? Sha256 { get; set; }
    public string? Label { get; set; }
}
