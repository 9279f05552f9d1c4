/*
 * Holds the outcome of inspecting a jar: whether it is a zip, its entry count, class name hits,
 * detected loader and mod metadata, or an error.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>Resultado de inspeccionar un JAR: nombres de entrada siempre; el resto es best-effort.</summary>
public sealed class JarInfo
{
    public bool IsZip {
        get;
        set;
    }
    public int EntryCount {
        get;
        set;
    }
    /// <summary>
    /// Both hit lists are created with the object and cannot be replaced, only filled.
    /// </summary>
    public List<string> ClassPrefixHits {
        get;
    } = new();
    public List<string> ClassNameHits {
        get;
    } = new();
    public string? Loader {
        get;
        set;
    }
    public string? ModId {
        get;
        set;
    }
    public string? ModName {
        get;
        set;
    }
    public string? ModVersion {
        get;
        set;
    }
    public string? Error {
        get;
        set;
    }
}
