namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Carpetas de datos de los lanzadores de Minecraft: (raíz, carpeta, lanzador). La raíz "appdata" es
/// el AppData Roaming; cualquier otra, el perfil del usuario.
/// </summary>
public static class LauncherCatalog
{
    /// <summary>
    /// Each folder is one of the cases that MinecraftScanner.GameDirsUnder knows how to walk.
    /// </summary>
    public static readonly IReadOnlyList<(string Root, string Folder, string Launcher)> DataDirs =
    [
        ("appdata", ".minecraft", "Minecraft Launcher"),
        ("appdata", "PrismLauncher", "Prism Launcher"),
        ("appdata", "PolyMC", "PolyMC"),
        ("appdata", "com.modrinth.theseus", "Modrinth App"),
        ("appdata", "ModrinthApp", "Modrinth App"),
        ("appdata", "ATLauncher", "ATLauncher"),
        ("appdata", "gdlauncher_next", "GDLauncher"),
        ("appdata", "gdlauncher_carbon", "GDLauncher"),
        ("profile", "curseforge", "CurseForge"),
        ("profile", ".lunarclient", "Lunar Client"),
    ];
}
