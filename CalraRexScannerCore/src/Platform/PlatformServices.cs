#nullable enable
using System.Diagnostics;
using System.Text;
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

/// <summary>
/// Procesos con lo que .NET expone, portable; padre y línea de comandos de /proc donde existe.
/// </summary>
public sealed class BasicProcessProvider : IProcessProvider
{
    /// <summary>
    /// Names are kept as the system gives them ("java" on Linux), so ProcessScanner.IsJavaName
    /// still recognizes Java.
    /// </summary>
    public IReadOnlyList<RawProcess> ListProcesses()
    {
        var result = new List<RawProcess>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { result.Add(new RawProcess(p.Id, ParentPid(p.Id), p.ProcessName)); }
                catch (InvalidOperationException) { }   // terminó mientras se listaba
            }
        }
        return result;
    }

    public string? GetImagePath(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.MainModule?.FileName;
        }
        catch (Exception) { return null; }   // sin acceso o ya terminado
    }

    /// <summary>
    /// /proc/&lt;pid&gt;/cmdline holds the arguments separated by NUL; they are joined back into one
    /// line that CommandLineParser.Split turns into the same arguments.
    /// </summary>
    public string? GetCommandLine(int pid)
    {
        var args = ReadProc(pid, "cmdline")?.Split('\0', StringSplitOptions.None).ToList();
        if (args is null) return null;
        // The list ends with the empty piece after the final NUL.
        if (args.Count > 0 && args[^1].Length == 0) args.RemoveAt(args.Count - 1);
        if (args.Count == 0) return null;
        var program = args[0].Any(char.IsWhiteSpace) ? "\"" + args[0] + "\"" : args[0];
        return string.Join(' ', args.Skip(1).Select(Quote).Prepend(program));
    }

    public bool? Is64Bit(int pid) => null;

    /// <summary>
    /// Quotes an argument with spaces or quotes so that Split reads it back: backslashes count
    /// only before a quote, where they are doubled.
    /// </summary>
    private static string Quote(string arg)
    {
        if (arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"')) return arg;
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { backslashes++; continue; }
            if (c == '"') sb.Append('\\', backslashes * 2 + 1).Append('"');
            else sb.Append('\\', backslashes).Append(c);
            backslashes = 0;
        }
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// The fourth field of /proc/&lt;pid&gt;/stat; the name in parentheses may hold spaces, so the
    /// fields are counted from the last ')'.
    /// </summary>
    private static int ParentPid(int pid)
    {
        var stat = ReadProc(pid, "stat");
        if (stat is null) return 0;
        var fields = stat[(stat.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fields.Length > 1 && int.TryParse(fields[1], out var ppid) ? ppid : 0;
    }

    private static string? ReadProc(int pid, string file)
    {
        try { return File.ReadAllText($"/proc/{pid}/{file}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
