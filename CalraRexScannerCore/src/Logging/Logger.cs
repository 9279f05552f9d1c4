/*
 * Provides ILog sinks: per-level extension shorthands, a sink that does nothing, an in-memory
 * list, and a daily file logger with size rotation and age-based cleanup. FileLogger builds each
 * line, runs it through the sanitizer, and then, under a lock, opens or switches to the day's
 * file, writes and flushes the line, and rotates the file once it passes MaxBytes. A failure
 * during setup or while writing sets _broken, and from then on every write is dropped.
 */
using System.Globalization;
using System.Text;

namespace CalraRex.Scanner.Core.Logging;

public static class LogExtensions
{
    public static void Debug(this ILog l, string c, string m) => l.Write(LogLevel.Debug, c, m);
    public static void Info(this ILog l, string c, string m) => l.Write(LogLevel.Info, c, m);
    public static void Warn(this ILog l, string c, string m, Exception? ex = null) => l.Write(LogLevel.Warn, c, m, ex);
    public static void Error(this ILog l, string c, string m, Exception? ex = null) => l.Write(LogLevel.Error, c, m, ex);
}

/// <summary>Sumidero que se traga los diagnósticos (pruebas y lectura sin efectos).</summary>
public sealed class NullLog : ILog
{
    public static readonly NullLog Instance = new();
    public void Write(LogLevel level, string component, string message, Exception? ex = null) { }
}

/// <summary>Diagnósticos en memoria.</summary>
public sealed class MemoryLog : ILog
{
    private readonly List<string> _lines = [];
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// writing.
    /// </summary>
    public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToList(); } }
    public void Write(LogLevel level, string component, string message, Exception? ex = null)
    {
        lock (_lines) _lines.Add($"{level} [{component}] {message}{(ex is null ? "" : " :: " + ex.GetType().Name + ": " + ex.Message)}");
    }
}

/// <summary>Diagnósticos en fichero: diario por día, 14 días de retención, roto a los 5 MB. Cada línea
/// pasa por el saneador antes de escribirse. Si el disco falla, se apaga en silencio: el log jamás
/// aborta un análisis.</summary>
public sealed class FileLogger : ILog, IDisposable
{
    public const long MaxBytes = 5 * 1024 * 1024;
    public const int KeepDays = 14;
    private readonly string _dir;
    private readonly Func<string, string> _sanitize;
    private readonly LogLevel _min;
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private string? _currentPath;
    /// <summary>
    /// Once set, nothing in this class clears it.
    /// </summary>
    private bool _broken;

    public FileLogger(string directory, Func<string, string>? sanitize = null, LogLevel minimum = LogLevel.Info)
    {
        _dir = directory;
        _sanitize = sanitize ?? (s => s);
        _min = minimum;
        try
        {
            Directory.CreateDirectory(_dir);
            // Old files are purged only once, at construction. A failure to create the directory
            // or enumerate it marks the logger broken.
            Cleanup();
        }
        catch (Exception)
        {
            _broken = true;
        }
    }

    public string LogDirectory => _dir;

    public void Write(LogLevel level, string component, string message, Exception? ex = null)
    {
        // Messages below the minimum level are filtered out before any formatting work is done.
        if (level < _min || _broken) return;
        var sb = new StringBuilder(256);
        sb.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture));
        sb.Append(' ').Append(level.ToString().ToUpperInvariant().PadRight(5));
        sb.Append(" [").Append(component).Append("] ").Append(message);
        if (ex is not null)
        {
            sb.Append(Environment.NewLine).Append("    ").Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            if (ex.StackTrace is { } st) sb.Append(Environment.NewLine).Append(st);
        }
        // The sanitizer sees the whole line, including the exception message and stack trace, and
        // runs outside the lock.
        var line = _sanitize(sb.ToString());
        lock (_lock)
        {
            try
            {
                EnsureWriter();
                _writer!.WriteLine(line);
                _writer.Flush();
                // The size is checked after the write, so a file can go over 5 MB by one line
                // before it is rotated.
                if (_writer.BaseStream.Length > MaxBytes) Rotate();
            }
            catch (Exception)
            {
                _broken = true;
                _writer?.Dispose();
                _writer = null;
            }
        }
    }

    private void EnsureWriter()
    {
        // The name is built from the local date as scanner-yyyyMMdd.log, so the first write after
        // midnight switches to a new file.
        string path = Path.Combine(_dir, "scanner-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        if (_writer is not null && path == _currentPath) return;
        _writer?.Dispose();
        // Append mode continues an existing file for the day. The share flags let other processes
        // read, write or delete it while it is open.
        var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        // UTF-8 without a byte order mark.
        _writer = new StreamWriter(fs, new UTF8Encoding(false));
        _currentPath = path;
    }

    private void Rotate()
    {
        _writer?.Dispose();
        _writer = null;
        var basePath = _currentPath!;
        // Shifts .3 to .4, .2 to .3, .1 to .2 and the live file to .1, deleting each target first.
        // This keeps at most four rotated files per day, and the old .4 is lost.
        for (int i = 4; i >= 1; i--)
        {
            string from = i == 1 ? basePath : basePath + "." + (i - 1).ToString(CultureInfo.InvariantCulture);
            string to = basePath + "." + i.ToString(CultureInfo.InvariantCulture);
            if (File.Exists(from))
            {
                if (File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }
        // Clearing the path makes EnsureWriter open a fresh file at the base name on the next
        // write.
        _currentPath = null;
    }

    private void Cleanup()
    {
        // Files whose last write is more than 14 days old are deleted. The pattern also covers
        // rotated suffixes, and files that cannot be deleted are skipped.
        var cutoff = DateTime.UtcNow.AddDays(-KeepDays);
        foreach (var f in new DirectoryInfo(_dir).EnumerateFiles("scanner-*.log*"))
        {
            try { if (f.LastWriteTimeUtc < cutoff) f.Delete(); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public void Dispose()
    {
        // Takes the same lock as Write, so the writer is never closed in the middle of a line.
        lock (_lock) { _writer?.Dispose(); _writer = null; }
    }
}
