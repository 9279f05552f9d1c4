#nullable enable
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Platform;

/// <summary>
/// Carpetas conocidas del sistema, resueltas por plataforma.
/// </summary>
public sealed record KnownFolders(
    string UserProfile,
    string RoamingAppData,
    string LocalAppData,
    string Temp,
    string Downloads,
    string Desktop,
    string ProgramFiles,
    string ProgramFilesX86,
    string ProgramData,
    string Windows)
{
    /// <summary>Carpetas del entorno actual (API de .NET, portable).</summary>
    public static KnownFolders FromEnvironment()
    {
        // Folder lookups never throw: a folder the platform cannot provide comes back as an empty
        // string, so every field is non-null.
        static string F(Environment.SpecialFolder f)
        {
            // DoNotVerify returns the path even when the folder does not exist on disk, so a
            // missing folder still yields its expected location.
            try { return Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify); }
            catch (PlatformNotSupportedException) { return ""; }
        }

        // The profile is resolved once because Downloads is built from it rather than from a
        // special folder.
        var profile = F(Environment.SpecialFolder.UserProfile);
        // Temp is trimmed of trailing separators so it matches the other paths, which have none;
        // Downloads stays empty when the profile is empty instead of becoming the relative path
        // "Downloads".
        return new KnownFolders(
            UserProfile: profile,
            RoamingAppData: F(Environment.SpecialFolder.ApplicationData),
            LocalAppData: F(Environment.SpecialFolder.LocalApplicationData),
            Temp: Path.GetTempPath().TrimEnd('\\', '/'),
            Downloads: string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, "Downloads"),
            Desktop: F(Environment.SpecialFolder.DesktopDirectory),
            ProgramFiles: F(Environment.SpecialFolder.ProgramFiles),
            ProgramFilesX86: F(Environment.SpecialFolder.ProgramFilesX86),
            ProgramData: F(Environment.SpecialFolder.CommonApplicationData),
            Windows: F(Environment.SpecialFolder.Windows));
    }
}

/// <summary>
/// Servicios de plataforma con los que los escáneres leen el estado del sistema.
/// Fuera de Windows, los Null y los básicos portables.
/// </summary>
public sealed record PlatformServices(
    IProcessProvider Processes,
    IModuleProvider Modules,
    IThreadInspector Threads,
    ISignatureVerifier Signatures,
    IVersionInfoReader VersionInfo,
    ISystemInfoProvider SystemInfo,
    KnownFolders Folders);

/// <summary>Inspección de módulos base: en plataformas sin soporte, skipped explícito.</summary>
public sealed class NullModuleProvider : IModuleProvider
{
    /// <summary>
    /// Reports Skipped with an empty list, never an error, so the report marks the check as not run
    /// instead of finding no modules.
    /// </summary>
    public ModuleListResult ListModules(int pid) =>
        new(ScannerState.Skipped, Array.Empty<RawModule>(), "no soportado en esta plataforma");
}

/// <summary>Inspección de hilos: en plataformas sin soporte, skipped explícito.</summary>
public sealed class NullThreadInspector : IThreadInspector
{
    /// <summary>
    /// Skipped with a thread count of 0 and no anomalies; the state, not the zero, tells that no
    /// threads were inspected.
    /// </summary>
    public ThreadInspection Inspect(int pid, IReadOnlyList<RawModule> modules) =>
        new(ScannerState.Skipped, 0, Array.Empty<ThreadAnomaly>(), "no soportado en esta plataforma");
}

/// <summary>Signature verifier that reports NotChecked (non-Windows platforms).</summary>
public sealed class NullSignatureVerifier : ISignatureVerifier
{
    /// <summary>
    /// Every path gets a NotChecked result, so unsigned and unverified files are not confused off
    /// Windows.
    /// </summary>
    public SignatureInfo Verify(string path) => SignatureInfo.NotChecked();
}

/// <summary>VERSIONINFO reader that returns null (non-Windows platforms).</summary>
public sealed class NullVersionInfoReader : IVersionInfoReader
{
    /// <summary>
    /// Callers must treat null as "no version data", the same as a file without VERSIONINFO.
    /// </summary>
    public VersionData? Read(string path) => null;
}

/// <summary>System info with what .NET exposes, portable across platforms.</summary>
public sealed class BasicSystemInfoProvider : ISystemInfoProvider
{
    /// <summary>
    /// IsElevated is always false here because no portable .NET check is used; JavaEnvOptions stays
    /// empty.
    /// </summary>
    public SystemObservation Get() => new()
    {
        OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
        OsBuild = Environment.OSVersion.Version.ToString(),
        Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        ProcessArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
        IsElevated = false,
        ProcessorCount = Environment.ProcessorCount,
    };
}
