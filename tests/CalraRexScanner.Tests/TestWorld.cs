using System.Diagnostics;
using System.IO.Compression;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Tests;

/// <summary>Un perfil de usuario de prueba en una carpeta temporal, con un .minecraft que se puede rellenar.</summary>
public sealed class TestWorld : IDisposable
{
    public TestWorld()
    {
        // A uniquely named folder per instance keeps tests from colliding when run in parallel.
        Root = Directory.CreateTempSubdirectory("calrarex-").FullName;
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        // The folders follow the layout RunProgram exposes: HOME, XDG config and XDG data.
        Folders = new KnownFolders(Root, Path.Combine(Root, ".config"), Path.Combine(Root, ".local", "share"), Path.Combine(Root, "tmp"),
            Path.Combine(Root, "Downloads"), Path.Combine(Root, "Desktop"), "", "", "", "");
    }

    public string Root { get; }
    public KnownFolders Folders { get; }
    public string GameDir => Path.Combine(Folders.RoamingAppData, ".minecraft");

    /// <summary>Versión 1.21.4 instalada; su client.jar casa con el SHA-1 del JSON solo si <paramref name="intact"/>.</summary>
    public void AddVersion(bool intact)
    {
        var dir = Directory.CreateDirectory(Path.Combine(GameDir, "versions", "1.21.4")).FullName;
        File.WriteAllText(Path.Combine(dir, "1.21.4.jar"), "client");
        // The hash covers the same six bytes written to the jar; the forty-zero string is the
        // mismatch case.
        var sha1 = intact ? Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData("client"u8)) : new string('0', 40);
        File.WriteAllText(Path.Combine(dir, "1.21.4.json"), "{\"id\":\"1.21.4\",\"downloads\":{\"client\":{\"sha1\":\"" + sha1 + "\"}}}");
    }

    /// <summary>Un jar con las entradas dadas (vacías).</summary>
    public static string Jar(string path, params string[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Entries are empty; the tests look only at entry names.
        foreach (var e in entries) zip.CreateEntry(e);
        return path;
    }

    public PlatformServices Platform(IProcessProvider? processes = null) => new(
        processes ?? new FakeProcesses(), new NullModuleProvider(), new NullThreadInspector(), new NullSignatureVerifier(),
        new NullVersionInfoReader(), new BasicSystemInfoProvider(), Folders);

    /// <summary>Ejecuta el programa compilado como lo hace el usuario, con este perfil como HOME.</summary>
    public (int Code, string Output) RunProgram(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CalraRexScanner.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        // These variables point the program at this profile rather than the real user's folders.
        start.Environment["HOME"] = Root;
        start.Environment["XDG_CONFIG_HOME"] = Folders.RoamingAppData;
        start.Environment["XDG_DATA_HOME"] = Folders.LocalAppData;
        using var p = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read, so a full pipe on either side
        // cannot block the child.
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + error.Result);
    }

    public void Dispose()
    {
        // Only IOException is ignored; other deletion errors still fail the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Procesos dados por la prueba: pid, nombre, ruta del ejecutable y línea de comandos.</summary>
public sealed class FakeProcesses : IProcessProvider
{
    private readonly List<(RawProcess Raw, string Path, string? CommandLine)> _list = [];

    public FakeProcesses Add(int pid, string name, string path, string? commandLine)
    {
        // Every fake process reports parent pid 1.
        _list.Add((new RawProcess(pid, 1, name), path, commandLine));
        return this;
    }

    public IReadOnlyList<RawProcess> ListProcesses() => _list.Select(p => p.Raw).ToList();
    /// <summary>
    /// For an unknown pid FirstOrDefault yields the default tuple, so this returns null.
    /// </summary>
    public string? GetImagePath(int pid) => _list.FirstOrDefault(p => p.Raw.Pid == pid).Path;
    public string? GetCommandLine(int pid) => _list.FirstOrDefault(p => p.Raw.Pid == pid).CommandLine;
    public bool? Is64Bit(int pid) => true;
}
