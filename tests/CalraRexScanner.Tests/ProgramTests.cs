using System.Diagnostics;
using System.Text.Json.Nodes;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;
using Xunit;

namespace CalraRex.Scanner.Tests;

public class ProgramTests
{
    [Fact]
    public void Scan_saves_a_report_with_the_verdict_of_a_modified_client_jar()
    {
        using var world = new TestWorld();
        world.AddVersion(intact: false);
        var report = Path.Combine(world.Root, "informe.json");

        var (code, output) = world.RunProgram("--salida", report);

        Assert.Equal(0, code);
        Assert.Contains("Resultado: Evidencia de modificación", output);
        Assert.Contains("client.jar modificado", output);
        var json = JsonNode.Parse(File.ReadAllText(report))!;
        Assert.Equal("evidencia_modificacion", json["summary"]!["status"]!.GetValue<string>());
        Assert.DoesNotContain(world.Root, File.ReadAllText(report));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(world.Folders.LocalAppData, "CalraRex", "logs")));
    }

    [Fact]
    public void Verify_accepts_a_saved_report_and_rejects_an_edited_copy()
    {
        using var world = new TestWorld();
        world.AddVersion(intact: false);
        var report = Path.Combine(world.Root, "informe.json");
        Assert.Equal(0, world.RunProgram("--salida", report).Code);
        var edited = Path.Combine(world.Root, "editado.json");
        File.WriteAllText(edited, File.ReadAllText(report).Replace("\"evidencia_modificacion\"", "\"limpio\""));

        var (okCode, okOutput) = world.RunProgram("--verificar", report);
        var (badCode, badOutput) = world.RunProgram("--verificar", edited);

        Assert.Equal((0, 1), (okCode, badCode));
        Assert.Contains("El informe está intacto.", okOutput);
        Assert.Contains("el hash del informe no coincide", badOutput);
    }

    [Theory]
    [InlineData("--desconocida", "x")]
    [InlineData("--salida")]
    [InlineData("--codigo", "SC-AB12-CD34")]
    public void Wrong_use_prints_the_usage_and_ends_with_code_2(params string[] args)
    {
        using var world = new TestWorld();

        var (code, output) = world.RunProgram(args);

        Assert.Equal(2, code);
        Assert.Contains("Uso:", output);
    }

    [Fact]
    public void Portable_provider_reads_the_parent_and_the_command_line_from_proc()
    {
        string[] args = ["-c", "sleep 5", "con espacio", "comi\"lla", @"barra\", ""];
        var start = new ProcessStartInfo("sh");
        foreach (var a in args) start.ArgumentList.Add(a);
        using var child = Process.Start(start)!;
        try
        {
            var provider = new BasicProcessProvider();

            Assert.Equal(args, CommandLineParser.Split(provider.GetCommandLine(child.Id))[1..]);
            Assert.Contains(provider.ListProcesses(), p => p.Pid == child.Id && p.ParentPid == Environment.ProcessId);
        }
        finally { child.Kill(); }
    }
}
