using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Privacy;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Los procesos de Java vivos: su Java (carpeta, versión y fabricante), su línea de comandos
/// (clase principal, versión de Minecraft, loader, lanzador y carpeta de juego) y sus agentes.
/// Los argumentos salen sin secretos y con las rutas del usuario anonimizadas.
/// </summary>
public sealed class JavaScanner : IScanner
{
    public string Name => "java";
    public ScanStep Step => ScanStep.Procesos;

    public ScannerOutcome Run(ScanContext ctx)
    {
        if (ctx.Java.Count == 0) return ScannerOutcome.Skipped("no hay ningún proceso de Java");

        int unread = 0;
        foreach (var j in ctx.Java)
        {
            ctx.Cancellation.ThrowIfCancellationRequested();
            var obs = j.Obs;
            ctx.Progress($"Revisando la línea de comandos de Java (PID {obs.Pid})");

            // The Java home is the folder above bin; registering it lets ModuleScanner tell the
            // runtime's own DLLs apart.
            var bin = Path.GetDirectoryName(j.RealExe);
            if (bin != null && Path.GetFileName(bin).Equals("bin", StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(bin) is { } home)
            {
                j.RealJavaHome = home;
                obs.JavaHome = ctx.Anon(home);
                ctx.Locations.Add(home, LocationClass.JavaHome);
                ReadRelease(home, obs);
            }

            j.Is64 = ctx.Platform.Processes.Is64Bit(obs.Pid);
            obs.Is64Bit = j.Is64 == true;

            var commandLine = ctx.Platform.Processes.GetCommandLine(obs.Pid);
            if (commandLine == null)
            {
                unread++;
                ctx.Log.Warn(Name, $"PID {obs.Pid}: no se pudo leer la línea de comandos");
                continue;
            }
            var info = JavaCommandLine.Analyze(CommandLineParser.Split(commandLine));
            obs.CommandLineRead = true;
            obs.MainClass = info.MainClass is { } main ? TextSafety.Clean(main) : info.MainJar is { } jar ? ctx.Anon(jar) : null;
            obs.IsMinecraft = info.IsMinecraft;
            obs.MinecraftVersion = info.MinecraftVersion;
            obs.Loader = info.Loader;
            obs.Launcher = info.LauncherBrand is { } brand ? TextSafety.Clean(brand) : null;
            obs.TweakClasses.AddRange(info.TweakClasses.Select(TextSafety.Clean));
            if (info.GameDir != null)
            {
                j.RealGameDir = info.GameDir;
                obs.GameDir = ctx.Anon(info.GameDir);
            }
            // Secrets are removed first, while the arguments still have their own shape; the paths
            // are anonymized after that.
            obs.JvmArgs.AddRange(CommandLineRedactor.Redact(info.JvmArgs).Select(ctx.Anonymizer.AnonymizeText));
            obs.GameArgs.AddRange(CommandLineRedactor.Redact(info.GameArgs).Select(ctx.Anonymizer.AnonymizeText));

            obs.HasJavaAgentArg = info.JavaAgents.Count > 0;
            foreach (var agent in info.JavaAgents)
                obs.JavaAgents.Add(Agent(ctx, agent));
            // Native agents come as "agentpath:X" or "agentlib:X"; X is what is looked for on disk.
            foreach (var native in info.NativeAgents)
                obs.JavaAgents.Add(Agent(ctx, native[(native.IndexOf(':', StringComparison.Ordinal) + 1)..]));

            ctx.Log.Info(Name, $"PID {obs.Pid}: Java {obs.JavaVersion ?? "?"}, Minecraft={obs.IsMinecraft} {obs.MinecraftVersion}, " +
                               $"loader {obs.Loader ?? "-"}, {obs.JavaAgents.Count} agentes");
        }

        return unread > 0 ? ScannerOutcome.Partial($"{unread} procesos de Java sin acceso a su línea de comandos") : ScannerOutcome.Ok();
    }

    private static JavaAgentObservation Agent(ScanContext ctx, string realPath)
    {
        var obs = new JavaAgentObservation
        {
            Name = TextSafety.Clean(Path.GetFileName(realPath.Replace('\\', '/'))),
            Path = ctx.Anon(realPath),
            Exists = File.Exists(realPath),
        };
        if (!obs.Exists) return obs;
        obs.Sha256 = ctx.Hashes.Sha256(realPath);
        var info = JarInspector.Inspect(realPath, ctx.Rules);
        obs.ClassPrefixHits.AddRange(info.ClassPrefixHits);
        obs.ClassNameHits.AddRange(info.ClassNameHits.Select(TextSafety.Clean));
        return obs;
    }

    /// <summary>JAVA_VERSION e IMPLEMENTOR del fichero release de la carpeta de Java, si existe.</summary>
    private static void ReadRelease(string home, JavaProcessObservation obs)
    {
        try
        {
            var release = Path.Combine(home, "release");
            if (!File.Exists(release)) return;
            foreach (var line in File.ReadLines(release))
            {
                int eq = line.IndexOf('=', StringComparison.Ordinal);
                if (eq <= 0) continue;
                var value = TextSafety.Clean(line[(eq + 1)..].Trim().Trim('"'));
                switch (line[..eq].Trim())
                {
                    case "JAVA_VERSION": obs.JavaVersion = value; break;
                    case "IMPLEMENTOR": obs.JavaVendor = value; break;
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
