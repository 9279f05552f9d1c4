using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Scanner;
using CalraRex.Scanner.Core.Update;
using Xunit;

namespace CalraRex.Scanner.Tests;

public class ScanTests
{
    private static (ScanResult Result, ScanContext Ctx) Scan(TestWorld world, FakeProcesses? processes = null)
    {
        // Each scan loads the rule pack from the test's own temporary profile, so tests share no
        // rule state.
        var ctx = new ScanContext(world.Platform(processes), new RuleStore(world.Root, null, NullLog.Instance).LoadBest().Pack, NullLog.Instance);
        return (new ScanPipeline().Run(ctx), ctx);
    }

    [Fact]
    public void Pipeline_finds_a_modified_client_jar_and_a_hack_mod()
    {
        using var world = new TestWorld();
        // The JSON then carries forty zeros instead of the jar's SHA-1, which yields Mismatch
        // below.
        world.AddVersion(intact: false);
        // Only KillAuraModule should count as a hack class; Util and the sodium jar raise nothing,
        // leaving exactly two findings.
        TestWorld.Jar(Path.Combine(world.GameDir, "mods", "cheat.jar"), "a/b/KillAuraModule.class", "a/b/Util.class");
        TestWorld.Jar(Path.Combine(world.GameDir, "mods", "sodium.jar"), "me/jellysquid/Render.class");

        var (result, _) = Scan(world);

        var instance = Assert.Single(result.Observations.MinecraftInstances);
        // Reported paths replace the temporary root with an environment-variable prefix and use
        // backslashes.
        Assert.Equal(@"%APPDATA%\.minecraft", instance.GameDir);
        Assert.Equal(ClientJarStatus.Mismatch, Assert.Single(instance.ClientJarChecks).Status);
        // Sorted so the assertion does not depend on the order findings are produced.
        Assert.Equal(["client-jar-modificado", "mod-clases-de-hack"], result.Findings.Select(f => f.RuleId).Order());
        Assert.Equal(["a/b/KillAuraModule"], instance.Mods.Single(m => m.FileName == "cheat.jar").ClassNameHits);
        Assert.Equal(ScanStatus.EvidenciaModificacion, result.Summary.Status);
        Assert.Equal("Evidencia de modificación", result.Summary.StatusLabel);
    }

    [Fact]
    public void Intact_client_jar_without_minecraft_open_is_insufficient_information()
    {
        using var world = new TestWorld();
        world.AddVersion(intact: true);

        var (result, _) = Scan(world);

        Assert.Equal(ClientJarStatus.Match, result.Observations.MinecraftInstances.Single().ClientJarChecks.Single().Status);
        Assert.Empty(result.Findings);
        Assert.Equal(ScanStatus.InformacionInsuficiente, result.Summary.Status);
        Assert.Equal("parcial", result.Summary.Coverage);
    }

    [Fact]
    public void A_partial_scanner_without_findings_is_insufficient_information()
    {
        using var world = new TestWorld();
        world.AddVersion(intact: true);
        var java = Path.Combine(world.Root, "jdk", "bin", "java");
        // Pid 2 has no readable command line, which alone makes the java scanner partial even
        // though pid 1 is a normal Minecraft.
        var processes = new FakeProcesses().Add(1, "java", java, $"{java} net.minecraft.client.main.Main --version 1.21.4 --gameDir {world.GameDir}")
            .Add(2, "java", java, null);

        var (result, _) = Scan(world, processes);

        Assert.Equal(ScannerState.Partial, result.Scanners.Single(s => s.Name == "java").State);
        Assert.Empty(result.Findings);
        Assert.Equal(ScanStatus.InformacionInsuficiente, result.Summary.Status);
    }

    [Fact]
    public void JavaScanner_reads_the_minecraft_command_line()
    {
        using var world = new TestWorld();
        world.AddVersion(intact: true);
        var home = Path.Combine(world.Root, "jdk");
        var java = Path.Combine(home, "bin", "java");
        Directory.CreateDirectory(Path.GetDirectoryName(java)!);
        // An empty file is enough here; the JDK's release file beside bin supplies version and
        // vendor.
        File.WriteAllText(java, "");
        File.WriteAllText(Path.Combine(home, "release"), "JAVA_VERSION=\"21.0.5\"\nIMPLEMENTOR=\"Eclipse Adoptium\"\n");
        // The space in the file name forces the agent argument to be quoted on the command line.
        var agent = TestWorld.Jar(Path.Combine(world.Root, "Downloads", "my agent.jar"), "x/TriggerBot.class");
        var commandLine = $"{java} \"-javaagent:{agent}=debug\" -Xmx2G -Dminecraft.launcher.brand=prism " +
                          "net.fabricmc.loader.impl.launch.knot.KnotClient --version fabric-loader-0.16.10-1.21.4 " +
                          $"--gameDir {world.GameDir} --accessToken 0123456789abcdef0123456789abcdef";

        var (result, _) = Scan(world, new FakeProcesses().Add(4242, "java", java, commandLine));

        var j = Assert.Single(result.Observations.JavaProcesses);
        Assert.True(j.CommandLineRead);
        Assert.True(j.IsMinecraft);
        // Loader and game version both come from the "fabric-loader-0.16.10-1.21.4" version
        // string; the launcher comes from the brand property.
        Assert.Equal(("fabric", "1.21.4", "prism"), (j.Loader, j.MinecraftVersion, j.Launcher));
        Assert.Equal(("21.0.5", "Eclipse Adoptium", @"%USERPROFILE%\jdk"), (j.JavaVersion, j.JavaVendor, j.JavaHome));
        Assert.Equal(@"%APPDATA%\.minecraft", j.GameDir);
        Assert.Equal(["--accessToken", "<borrado>"], j.GameArgs[^2..]);
        // No argument may expose the real temporary root.
        Assert.DoesNotContain(j.JvmArgs.Concat(j.GameArgs), a => a.Contains(world.Root));
        var a = Assert.Single(j.JavaAgents);
        // The "=debug" options are stripped before the agent path is resolved.
        Assert.Equal(("my agent.jar", true), (a.Name, a.Exists));
        Assert.Equal(["x/TriggerBot"], a.ClassNameHits);
        // The game folder from the command line makes its instance the active one.
        Assert.True(result.Observations.MinecraftInstances.Single().ClientJarChecks.Single().Active);
        Assert.Contains(result.Findings, f => f.RuleId == "agente-java" && f.Level == FindingLevel.Evidencia);
    }

    [Fact]
    public void JavaScanner_marks_an_unreadable_command_line_as_partial()
    {
        using var world = new TestWorld();

        var (result, _) = Scan(world, new FakeProcesses().Add(7, "javaw.exe", Path.Combine(world.Root, "java", "bin", "javaw.exe"), null));

        Assert.False(result.Observations.JavaProcesses.Single().CommandLineRead);
        Assert.Equal(ScannerState.Partial, result.Scanners.Single(s => s.Name == "java").State);
        Assert.Equal(ScannerState.Skipped, result.Scanners.Single(s => s.Name == "modulos").State);
    }
}
