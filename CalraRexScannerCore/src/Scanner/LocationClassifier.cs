using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Clasifica la ubicación real de un archivo por prefijo de ruta. Una ruta vacía es
/// <see cref="LocationClass.Unknown"/>; lo que no encaja en ningún prefijo es <see cref="LocationClass.Other"/>.
/// </summary>
public sealed class LocationClassifier
{
    private readonly List<(string prefix, LocationClass cls)> _fixed;
    private readonly List<(string prefix, LocationClass cls)> _dynamic = new();
    private readonly object _lock = new();

    public LocationClassifier(KnownFolders f)
    {
        var folders = new[]
        {
            (f.Windows, LocationClass.WindowsSystem), (f.Temp, LocationClass.Temp), (f.Downloads, LocationClass.Downloads),
            (f.Desktop, LocationClass.Desktop), (f.ProgramFiles, LocationClass.ProgramFiles), (f.ProgramFilesX86, LocationClass.ProgramFiles),
            (f.ProgramData, LocationClass.ProgramData), (f.RoamingAppData, LocationClass.AppDataRoaming), (f.LocalAppData, LocationClass.AppDataLocal),
            (f.UserProfile, LocationClass.UserProfile),
        };
        // Blank folder entries are dropped so an empty prefix cannot match every path.
        _fixed = folders.Where(p => !string.IsNullOrEmpty(p.Item1)).Select(p => (Norm(p.Item1), p.Item2)).ToList();
    }

    /// <summary>Registra una ubicación descubierta en disco (un .minecraft) que no es una carpeta conocida de Windows.</summary>
    public void Add(string realPath, LocationClass c)
    {
        if (string.IsNullOrWhiteSpace(realPath)) return;
        lock (_lock) _dynamic.Add((Norm(realPath), c));
    }

    public LocationClass Classify(string realPath)
    {
        if (string.IsNullOrWhiteSpace(realPath)) return LocationClass.Unknown;
        var p = Norm(realPath);
        List<(string prefix, LocationClass cls)> dynamicSnapshot;
        // Dynamic entries are copied under the lock so Add can run concurrently; longest prefix
        // first so a nested location wins over its parent.
        lock (_lock) dynamicSnapshot = _dynamic.OrderByDescending(d => d.prefix.Length).ToList();
        // Discovered locations are checked before the fixed folders, so a .minecraft under AppData
        // is classified by its own entry.
        foreach (var (prefix, cls) in dynamicSnapshot)
            if (Under(p, prefix)) return cls;
        // Longest first so a folder inside the user profile, such as Desktop, beats UserProfile
        // itself.
        foreach (var (prefix, cls) in _fixed.OrderByDescending(d => d.prefix.Length))
            if (Under(p, prefix)) return cls;
        return LocationClass.Other;
    }

    /// <summary>
    /// The separator check keeps a prefix like C:\Temp from matching C:\Temp2\a.jar; matching
    /// ignores case.
    /// </summary>
    private static bool Under(string p, string prefix) =>
        p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (p.Length == prefix.Length || p[prefix.Length] == '\\');

    /// <summary>
    /// Forward slashes become backslashes and trailing ones are trimmed, so C:/x/ and C:\x compare
    /// equal.
    /// </summary>
    private static string Norm(string p) => p.Replace('/', '\\').TrimEnd('\\');
}
