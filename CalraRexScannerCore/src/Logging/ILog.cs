/*
 * A minimal sink that scanner components write leveled messages to.
 */
namespace CalraRex.Scanner.Core.Logging;

public enum LogLevel { Debug, Info, Warn, Error }

/// <summary>Registro mínimo.</summary>
public interface ILog
{
    void Write(LogLevel level, string component, string message, Exception? ex = null);
}
