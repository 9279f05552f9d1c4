using CalraRex.Scanner.Core.Logging;
using Xunit;

namespace CalraRex.Scanner.Tests;

public class LoggingTests
{
    [Fact]
    public void FileLogger_writes_sanitized_lines_and_rotates_past_5_MB()
    {
        using var world = new TestWorld();
        var dir = Path.Combine(world.Root, "logs");
        using (var log = new FileLogger(dir, s => s.Replace(world.Root, "%USERPROFILE%")))
        {
            log.Info("prueba", "ruta " + Path.Combine(world.Root, "x.jar"));
            log.Debug("prueba", "por debajo del mínimo");
            var line = new string('x', 1024);
            for (int i = 0; i < 5200; i++) log.Info("relleno", line);
            log.Warn("prueba", "después de rotar");
        }

        var current = Directory.GetFiles(dir, "scanner-*.log").Single();
        var rotated = File.ReadAllText(current + ".1");
        Assert.Contains("INFO  [prueba] ruta %USERPROFILE%", rotated);
        Assert.DoesNotContain(world.Root, rotated);
        Assert.DoesNotContain("por debajo del mínimo", rotated);
        Assert.Contains("WARN  [prueba] después de rotar", File.ReadAllText(current));
        Assert.True(new FileInfo(current).Length < FileLogger.MaxBytes);
    }

    [Fact]
    public void FileLogger_deletes_logs_older_than_the_retention()
    {
        using var world = new TestWorld();
        var dir = Directory.CreateDirectory(Path.Combine(world.Root, "logs")).FullName;
        var old = Path.Combine(dir, "scanner-20200101.log.2");
        var recent = Path.Combine(dir, "scanner-20200102.log");
        File.WriteAllText(old, "viejo");
        File.WriteAllText(recent, "reciente");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-FileLogger.KeepDays - 1));

        using var log = new FileLogger(dir);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }
}
