/*
 * Splits a java command line into JVM options, the main class or jar, and game arguments. From
 * those pieces it derives agents, launcher brand, library path, game directory, version id and
 * tweak classes. Analyze fills JavaLaunchInfo in one pass and only then calls DetectLoader and
 * DetectVersion, which read ClassPath, IsMinecraft, TweakClasses and GameArgs, so those must be
 * set first. KnownMainClasses and the two generated regexes feed the Minecraft check, loader
 * detection and version extraction.
 */
using System.Text.RegularExpressions;

namespace CalraRex.Scanner.Core.Scanner;

/// Los argumentos reales con los que se ha lanzado Java.
public sealed class JavaLaunchInfo
{
    /// <summary>
    /// Either the first argument that is not an option or the value after -m/--module.
    /// </summary>
    public string? MainClass { get; set; }

    /// <summary>JAR pasado con -jar.</summary>
    public string? MainJar { get; set; }
    /// <summary>
    /// Every argument before the main class or jar, including the separate values of options listed
    /// in OptionsWithValue.
    /// </summary>
    public List<string> JvmArgs { get; } = [];
    /// <summary>
    /// Everything after the main class, jar or module.
    /// </summary>
    public List<string> GameArgs { get; } = [];
    /// <summary>
    /// Agent paths with any "=options" suffix removed.
    /// </summary>
    public List<string> JavaAgents { get; } = [];
    /// <summary>
    /// Each entry is prefixed with agentpath: or agentlib: to keep the two forms apart.
    /// </summary>
    public List<string> NativeAgents { get; } = [];
    public string? ClassPath { get; set; }
    public bool IsMinecraft { get; set; }
    public string? GameDir { get; set; }
    public string? VersionId { get; set; }
    public string? MinecraftVersion { get; set; }
    public string? Loader { get; set; }
    public string? LauncherBrand { get; set; }
    public string? LibraryPath { get; set; }
    public List<string> TweakClasses { get; } = [];
}

/// <summary>
/// Interpreta los argumentos de <c>java</c>: la clase principal, los agentes, el loader que ha
/// arrancado el juego y la version de Minecraft.
/// </summary>
public static partial class JavaCommandLine
{
    /// <summary>
    /// These options take the next argument as their value, so that value is not mistaken for the
    /// main class: in "-cp a.jar Main" the main class is Main. The "name=value" forms are single
    /// arguments and need no entry here.
    /// </summary>
    private static readonly HashSet<string> OptionsWithValue = new(StringComparer.Ordinal)
    {
        "-cp", "-classpath", "--class-path", "-p", "--module-path", "--upgrade-module-path",
        "--add-modules", "--add-opens", "--add-exports", "--add-reads", "--patch-module",
        "--limit-modules", "--enable-native-access", "--source", "--release",
    };

    /// <summary>Clase principal conocida -> loader inequívoco.</summary>
    public static readonly IReadOnlyDictionary<string, string?> KnownMainClasses =
        new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["net.minecraft.client.main.Main"] = "vanilla",
            ["net.fabricmc.loader.impl.launch.knot.KnotClient"] = "fabric",
            ["net.fabricmc.loader.launch.knot.KnotClient"] = "fabric",
            ["org.quiltmc.loader.impl.launch.knot.KnotClient"] = "quilt",
            // BootstrapLauncher lo usan Forge y NeoForge: el loader se decide por --launchTarget.
            ["cpw.mods.bootstraplauncher.BootstrapLauncher"] = null,
            ["cpw.mods.modlauncher.Launcher"] = "forge",
            ["net.minecraftforge.bootstrap.ForgeBootstrap"] = "forge",
            ["net.neoforged.fml.startup.Client"] = "neoforge",
            ["net.minecraft.launchwrapper.Launch"] = null, // OptiFine o LiteLoader
            ["org.prismlauncher.EntryPoint"] = null,
            ["org.multimc.EntryPoint"] = null,
            ["org.polymc.EntryPoint"] = null,
            ["com.moonsworth.lunar.genesis.Genesis"] = "lunar",
            ["com.moonsworth.lunar.patcher.LunarMain"] = "lunar",
        };

    public static JavaLaunchInfo Analyze(IReadOnlyList<string> argv)
    {
        var info = new JavaLaunchInfo();
        // Starts at 1, so the executable path is never read as an option.
        int i = 1; // argv[0] es el propio java
        while (i < argv.Count)
        {
            var arg = argv[i];
            // -jar and -m end option parsing; all later arguments become game arguments. If -jar
            // is the last argument, MainJar stays null.
            if (arg == "-jar")
            {
                if (i + 1 < argv.Count) info.MainJar = argv[++i];
                i++;
                break;
            }
            if (arg is "-m" or "--module") { if (i + 1 < argv.Count) info.MainClass = argv[++i]; i++; break; }
            // Arguments starting with '@' are argument files; they are stored as options and not
            // expanded.
            if (arg.StartsWith('-') || arg.StartsWith('@'))
            {
                info.JvmArgs.Add(arg);
                if (OptionsWithValue.Contains(arg) && i + 1 < argv.Count)
                {
                    var val = argv[++i];
                    info.JvmArgs.Add(val);
                    if (arg is "-cp" or "-classpath" or "--class-path") info.ClassPath = val;
                }
                else if (arg.StartsWith("--class-path=", StringComparison.Ordinal))
                    info.ClassPath = arg["--class-path=".Length..];
                i++;
            }
            else
            {
                // The first argument that is not an option is taken as the main class.
                info.MainClass = arg;
                i++;
                break;
            }
        }
        while (i < argv.Count) info.GameArgs.Add(argv[i++]);

        // Agentes
        foreach (var a in info.JvmArgs)
        {
            // Agent prefixes match case-insensitively; brand and library path match
            // case-sensitively.
            if (a.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase))
                info.JavaAgents.Add(StripAgentOptions(a["-javaagent:".Length..]));
            else if (a.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase))
                info.NativeAgents.Add("agentpath:" + StripAgentOptions(a["-agentpath:".Length..]));
            else if (a.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase))
                info.NativeAgents.Add("agentlib:" + StripAgentOptions(a["-agentlib:".Length..]));
            else if (a.StartsWith("-Dminecraft.launcher.brand=", StringComparison.Ordinal))
                info.LauncherBrand = a["-Dminecraft.launcher.brand=".Length..];
            else if (a.StartsWith("-Djava.library.path=", StringComparison.Ordinal))
                info.LibraryPath = a["-Djava.library.path=".Length..];
        }

        info.GameDir = GameArg(info.GameArgs, "--gameDir");
        info.VersionId = GameArg(info.GameArgs, "--version");
        // Only the "--tweakClass X" pair form is collected; a trailing --tweakClass with no value
        // is ignored.
        for (int k = 0; k < info.GameArgs.Count - 1; k++)
            if (info.GameArgs[k] == "--tweakClass") info.TweakClasses.Add(info.GameArgs[k + 1]);

        bool knownMain = info.MainClass != null && KnownMainClasses.ContainsKey(info.MainClass);
        // Any single hint is enough, such as a known main class, a launcher brand or a Minecraft
        // jar on the classpath.
        info.IsMinecraft = knownMain
            || info.GameArgs.Contains("--gameDir")
            || info.GameArgs.Contains("--assetIndex")
            || info.GameArgs.Contains("--accessToken")
            || info.LauncherBrand != null
            || (info.ClassPath != null && MinecraftJarInClasspath().IsMatch(info.ClassPath));

        info.Loader = DetectLoader(info);
        info.MinecraftVersion = DetectVersion(info);
        return info;
    }

    /// <summary>
    /// "agent.jar=debug" gives "agent.jar" and "jdwp=transport=x" gives "jdwp"; a string starting
    /// with '=' is returned unchanged.
    /// </summary>
    private static string StripAgentOptions(string s)
    {
        int eq = s.IndexOf('=', StringComparison.Ordinal);
        return eq <= 0 ? s : s[..eq];
    }

    /// <summary>
    /// Da el valor de un argumento de juego en cualquiera de sus dos estilos: "--version 1.21.4" o
    /// "--version=1.21.4".
    /// </summary>
    public static string? GameArg(IReadOnlyList<string> args, string name)
    {
        // The first occurrence wins. Checking name + "=" keeps "--version" from matching
        // "--versionType=release".
        for (int k = 0; k < args.Count; k++)
        {
            if (args[k] == name && k + 1 < args.Count) return args[k + 1];
            if (args[k].StartsWith(name + "=", StringComparison.Ordinal))
                return args[k][(name.Length + 1)..];
        }
        return null;
    }

    /// <summary>
    /// Priority runs from FML arguments or --launchTarget, through tweak classes, the known main
    /// class and classpath paths, to "vanilla" for any Minecraft launch. NeoForge is tested before
    /// Forge because "neoforge" also contains "forge".
    /// </summary>
    private static string? DetectLoader(JavaLaunchInfo i)
    {
        string? byMain = null;
        if (i.MainClass != null && KnownMainClasses.TryGetValue(i.MainClass, out var l)) byMain = l;

        var launchTarget = GameArg(i.GameArgs, "--launchTarget") ?? "";
        if (i.GameArgs.Any(a => a.StartsWith("--fml.neoForgeVersion", StringComparison.Ordinal))
            || launchTarget.Contains("neoforge", StringComparison.OrdinalIgnoreCase))
            return "neoforge";
        if (i.GameArgs.Any(a => a.StartsWith("--fml.forgeVersion", StringComparison.Ordinal))
            || launchTarget.Contains("forge", StringComparison.OrdinalIgnoreCase))
            return "forge";

        if (i.TweakClasses.Count > 0)
        {
            bool forge = i.TweakClasses.Any(t => t.Contains("minecraftforge", StringComparison.OrdinalIgnoreCase));
            bool opti = i.TweakClasses.Any(t => t.StartsWith("optifine.", StringComparison.OrdinalIgnoreCase));
            bool lite = i.TweakClasses.Any(t => t.Contains("liteloader", StringComparison.OrdinalIgnoreCase));
            if (forge) return opti ? "forge+optifine" : "forge";
            if (opti) return "optifine";
            if (lite) return "liteloader";
        }

        if (byMain != null) return byMain;

        // Slashes become backslashes so one pattern covers both separators:
        // ".../net/fabricmc/fabric-loader/0.16/x.jar" contains "\fabric-loader\" and yields
        // fabric.
        var cp = (i.ClassPath ?? "").Replace('/', '\\');
        if (cp.Contains("\\fabric-loader\\", StringComparison.OrdinalIgnoreCase)) return "fabric";
        if (cp.Contains("\\quilt-loader\\", StringComparison.OrdinalIgnoreCase)) return "quilt";
        if (cp.Contains("\\net\\neoforged\\", StringComparison.OrdinalIgnoreCase)) return "neoforge";
        if (cp.Contains("\\net\\minecraftforge\\", StringComparison.OrdinalIgnoreCase)) return "forge";
        if (cp.Contains("optifine", StringComparison.OrdinalIgnoreCase)) return "optifine";

        if (!i.IsMinecraft) return null;
        return "vanilla";
    }

    private static string? DetectVersion(JavaLaunchInfo i)
    {
        // This value is returned as given, without normalization.
        var v = GameArg(i.GameArgs, "--fml.mcVersion");
        if (v != null) return v;
        if (i.VersionId != null)
        {
            var m = McVersion().Match(i.VersionId);
            if (m.Success) return m.Value;
        }
        if (i.ClassPath != null)
        {
            var m = MinecraftJarInClasspath().Match(i.ClassPath);
            if (m.Success)
            {
                // v1 comes from a versions/<id>/<id>.jar path and v2 from a
                // com/mojang/minecraft/<id>/ path. "versions/1.20.1-fabric/1.20.1-fabric.jar"
                // gives "1.20.1-fabric", then "1.20.1".
                var id = m.Groups["v1"].Success ? m.Groups["v1"].Value : m.Groups["v2"].Value;
                var mv = McVersion().Match(id);
                if (mv.Success) return mv.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// "26.1", "1.21.4", "1.20.1-fabric", "26.1.2-forge-61.0.6": nos quedamos con el numero de la
    /// version de Minecraft y descartamos la del loader.
    /// </summary>
    public static string? NormalizeVersion(string? id)
    {
        // "26.1.2-forge-61.0.6" gives "26.1.2": the lookbehind rejects "1.0.6" inside "61.0.6",
        // since a digit comes before it.
        if (id == null) return null;
        var m = McVersion().Match(id);
        return m.Success ? m.Value : null;
    }

    // 1.x(.y) o 26-29.x(.y)
    [GeneratedRegex(@"(?<![\d.])(?:1\.\d{1,2}(?:\.\d{1,2})?|2[6-9]\.\d{1,2}(?:\.\d{1,2})?)(?![\d.]*\d)")]
    private static partial Regex McVersion();

    // versions/<version>/<version>.jar o com/mojang/minecraft/<version>/minecraft-...
    [GeneratedRegex(@"versions[\\/](?<v1>[^\\/;]+)[\\/]\k<v1>\.jar|com[\\/]mojang[\\/]minecraft[\\/](?<v2>[^\\/;]+)[\\/]minecraft-", RegexOptions.IgnoreCase)]
    private static partial Regex MinecraftJarInClasspath();
}
