using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalraRex.Scanner.Core.Detection;

namespace CalraRex.Scanner.Core.Scanner;

/// <summary>
/// Inspeccion de un JAR de Java: busca prefijos y nombres de clase de hacks (tambien en los
/// jars anidados) y extrae su metadata de mod.
/// </summary>
public static partial class JarInspector
{
    // Limite para leer el metadata desde la entrada abierta.
    private const int MaxMetadataBytes = 256 * 1024;

    // Solo mirar JARs anidados pequenos.
    private const long MaxNestedJarBytes = 32L * 1024 * 1024;

    // Evitar jars maliciosos con demasiadas entradas.
    private const int MaxEntries = 200_000;
    /// <summary>
    /// Caps ClassPrefixHits and ClassNameHits at 10 distinct values each, counted across the outer
    /// jar and its nested jars together because they share one JarInfo.
    /// </summary>
    private const int MaxHitsPerList = 10;

    /// <summary>
    /// Accepts trailing commas and skips comments, so loosely written descriptor files still parse
    /// before the regex fallback is needed.
    /// </summary>
    private static readonly JsonDocumentOptions Lenient = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Returns a JarInfo whether or not the file could be read; IsZip stays false when opening
    /// fails or the signature check rejects the file. The share flags let the file be read while
    /// another process holds it open for writing or deleting.
    /// </summary>
    public static JarInfo Inspect(string realPath, RulePack pack)
    {
        var info = new JarInfo();
        try
        {
            using var fs = new FileStream(realPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.RandomAccess);
            if (!LooksLikeZip(fs))
            {
                info.Error = "no es un zip";
                return info;
            }
            // The signature check moved the stream forward, so it is rewound before the archive
            // reads it.
            fs.Position = 0;
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            info.IsZip = true;
            Scan(zip, pack, info, nested: false);
        }
        catch (InvalidDataException e) { info.Error = "zip dañado: " + e.Message; }
        catch (IOException e) { info.Error = "no se pudo leer: " + e.Message; }
        catch (UnauthorizedAccessException) { info.Error = "sin acceso"; }
        return info;
    }

    /// <summary>
    /// Only the first two of the four bytes are compared, but a stream with fewer than four bytes
    /// still fails, e.g. a 3-byte file.
    /// </summary>
    private static bool LooksLikeZip(Stream s)
    {
        Span<byte> magic = stackalloc byte[4];
        return s.Read(magic) == 4 && magic[0] == 0x50 && magic[1] == 0x4B;
    }

    /// <summary>
    /// Recorre las entradas del zip buscando nombres de clase del hack y, si el jar es
    /// auto-contenido (META-INF/jars/*.jar), mira dentro de cada jar anidado.
    /// </summary>
    private static void Scan(ZipArchive zip, RulePack pack, JarInfo info, bool nested)
    {
        var entries = zip.Entries;
        // A nested call must not overwrite the outer archive's count.
        if (!nested) info.EntryCount = entries.Count;
        // Scanning continues after this; only the first MaxEntries entries are visited. A nested
        // jar over the limit sets Error as well.
        if (entries.Count > MaxEntries)
            info.Error = $"demasiadas entradas ({entries.Count}); solo se revisan las {MaxEntries} primeras";

        // Los patrones de nombres de clase se obtienen de la cache una sola vez y aqui solo se
        // ejecutan contra la ruta de cada .class.
        var classRegexes = pack.ClassNamePatterns.Select(RegexCache.Get).ToList();

        int seen = 0;
        foreach (var entry in entries)
        {
            // Every entry counts, directories included, so with 200,001 entries the last one is
            // never looked at.
            if (++seen > MaxEntries) break;
            var name = entry.FullName;

            if (name.EndsWith(".class", StringComparison.Ordinal))
            {
                // A prefix is recorded once no matter how many classes start with it; after 10
                // distinct prefixes no new ones are added.
                foreach (var prefix in pack.ClassPrefixes)
                    if (name.StartsWith(prefix, StringComparison.Ordinal)
                        && !info.ClassPrefixHits.Contains(prefix)
                        && info.ClassPrefixHits.Count < MaxHitsPerList)
                        info.ClassPrefixHits.Add(prefix);

                // Skips the regex work once 10 class names are stored; each entry adds at most
                // one, so the cap holds.
                if (classRegexes.Count > 0 && info.ClassNameHits.Count < MaxHitsPerList)
                {
                    // "a/b/C.class" becomes "a/b/C", so patterns see slash-separated paths, not
                    // dotted class names.
                    var classPath = name[..^".class".Length];
                    foreach (var rx in classRegexes)
                    {
                        bool hit;
                        // A pattern that times out counts as no match, so one slow pattern does
                        // not abort the scan.
                        try { hit = rx.IsMatch(classPath); }
                        catch (RegexMatchTimeoutException) { hit = false; }
                        if (!hit) continue;
                        if (!info.ClassNameHits.Contains(classPath)) info.ClassNameHits.Add(classPath);
                        // Stops at the first matching pattern; the Contains check above also drops
                        // the same class path seen again in a nested jar.
                        break;
                    }
                }
                // .class entries are never also treated as nested jars.
                continue;
            }

            // Mirar dentro de cada jar anidado.
            if (!nested && name.StartsWith("META-INF/jars/", StringComparison.Ordinal)
                && name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            {
                long len = entry.Length;
                // Skips empty or unknown-size entries and any over 32 MiB; the upper bound also
                // keeps the int cast in ScanNested in range.
                if (len <= 0 || len > MaxNestedJarBytes) continue;
                ScanNested(entry, pack, info);
            }
        }

        // Nested jars contribute hits only, never metadata.
        if (nested) return;

        // Metadata del mod, solo del jar exterior.
        ReadMetadata(zip, info);
    }

    /// <summary>
    /// Copies the inner jar into a buffer pre-sized to its uncompressed length, checks the
    /// signature and scans it with nested set. A corrupt or unreadable inner jar is dropped
    /// silently and leaves Error untouched.
    /// </summary>
    private static void ScanNested(ZipArchiveEntry e, RulePack pack, JarInfo info)
    {
        try
        {
            using var ms = new MemoryStream((int)e.Length);
            using (var s = e.Open()) s.CopyTo(ms);
            ms.Position = 0;
            if (!LooksLikeZip(ms))
                return;
            ms.Position = 0;
            using var inner = new ZipArchive(ms, ZipArchiveMode.Read);
            Scan(inner, pack, info, nested: true);
        }
        catch (InvalidDataException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Order decides the result: Fabric, Quilt, NeoForge, Forge, mcmod.info, then LiteLoader. A
    /// parser that returns false may already have written some fields before the next one runs.
    /// </summary>
    private static void ReadMetadata(ZipArchive zip, JarInfo info)
    {

        if (Read(zip, "fabric.mod.json") is { } fabric && ParseJsonMod(fabric, info, "fabric", "id", "name", "version")) return;
        if (Read(zip, "quilt.mod.json") is { } quilt && ParseQuilt(quilt, info)) return;
        if (Read(zip, "META-INF/neoforge.mods.toml") is { } neoT && ParseToml(neoT, info, "neoforge", zip)) return;
        if (Read(zip, "META-INF/mods.toml") is { } modT && ParseToml(modT, info, "forge", zip)) return;
        if (Read(zip, "mcmod.info") is { } mcmod && ParseMcmod(mcmod, info)) return;
        // For LiteLoader the "name" key fills ModId and "displayName" fills ModName.
        if (Read(zip, "litemod.json") is { } lite) ParseJsonMod(lite, info, "liteloader", "name", "displayName", "version");
    }

    /// <summary>Contenido de una entrada de texto del zip, acotado en tamaño; null si no es leible.</summary>
    private static string? Read(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        // Entries over the size cap are skipped outright, not truncated.
        if (entry == null || entry.Length > MaxMetadataBytes) return null;
        try
        {
            using var s = entry.Open();
            using var r = new StreamReader(s, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            // Decoded text has at most as many chars as the source has bytes, so a buffer of
            // MaxMetadataBytes chars holds any entry that passed the size check.
            var buf = new char[MaxMetadataBytes];
            int n = r.ReadBlock(buf, 0, buf.Length);
            return new string(buf, 0, n);
        }
        catch (InvalidDataException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Yields a value only when o is an object and the property is a JSON string; numbers or nested
    /// objects give null.
    /// </summary>
    private static string? Str(JsonElement o, string prop)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? Limit(v.GetString()) : null;

    /// <summary>
    /// A 250-character value keeps its first 200 characters.
    /// </summary>
    private static string? Limit(string? s) => s is { Length: > 200 } ? s[..200] : s;

    /// <summary>
    /// Valid JSON always returns true and sets Loader, even if every field is missing. Invalid JSON
    /// falls back to regex extraction and succeeds only if an id is found.
    /// </summary>
    private static bool ParseJsonMod(string text, JarInfo info,
        string loader, string idProp, string nameProp, string versionProp)
    {
        try
        {
            using var doc = JsonDocument.Parse(text, Lenient);
            var r = doc.RootElement;
            info.Loader = loader;
            info.ModId = Str(r, idProp);
            info.ModName = Str(r, nameProp);
            info.ModVersion = Str(r, versionProp);
            return true;
        }
        catch (JsonException)
        {
            info.Loader = loader;
            info.ModId = JsonStringField(text, idProp);
            info.ModName = JsonStringField(text, nameProp);
            info.ModVersion = JsonStringField(text, versionProp);
            return info.ModId != null;
        }
    }

    private static bool ParseQuilt(string text, JarInfo info)
    {
        try
        {
            using var doc = JsonDocument.Parse(text, Lenient);
            // Requires a top-level quilt_loader object; the display name sits one level deeper
            // under metadata.
            if (!doc.RootElement.TryGetProperty("quilt_loader", out var q)) return false;
            info.Loader = "quilt";
            info.ModId = Str(q, "id");
            info.ModVersion = Str(q, "version");
            if (q.TryGetProperty("metadata", out var meta))
                info.ModName = Str(meta, "name");
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Forge/NeoForge: el primer bloque [[mods]]. Parseo minimo de las claves que usamos.
    /// </summary>
    private static bool ParseToml(string text, JarInfo info, string loader, ZipArchive zip)
    {
        // inMods is true inside a [[mods]] block. Once a modId is known, the next table header
        // ends the loop, so values come from the first [[mods]] block that has an id. The ??=
        // assignments keep the first value of each key.
        bool inMods = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('#') || line.Length == 0) continue;
            if (line.StartsWith("[[", StringComparison.Ordinal))
            {
                if (inMods && info.ModId != null) break;
                // Any other [[...]] header leaves the mods block.
                inMods = line.StartsWith("[[mods]]", StringComparison.Ordinal);
                continue;
            }
            // Reached only for single-bracket headers such as a sub-table; these also end the mods
            // block.
            if (line.StartsWith('[')) { if (inMods && info.ModId != null) break; inMods = false; continue; }
            if (!inMods) continue;

            // modId = "abc" # note gives key modId and value abc. Unquoted values such as numbers,
            // and keys containing dots or digits, do not match and are skipped.
            var m = TomlKeyValue().Match(line);
            if (!m.Success) continue;
            switch (m.Groups[1].Value)
            {
                case "modId": info.ModId ??= Limit(m.Groups[3].Value); break;
                case "displayName": info.ModName ??= Limit(m.Groups[3].Value); break;
                case "version": info.ModVersion ??= Limit(m.Groups[3].Value); break;
            }
        }
        if (info.ModId == null) return false;
        info.Loader = loader;
        // version="${file.jarVersion}": el valor real esta en el MANIFEST.
        if (info.ModVersion != null && info.ModVersion.Contains("${", StringComparison.Ordinal))
            info.ModVersion = ManifestVersion(zip) ?? info.ModVersion;
        return true;
    }

    private static string? ManifestVersion(ZipArchive zip)
    {
        // Uses the first Implementation-Version line, matched case-insensitively; Trim also strips
        // the carriage return from CRLF lines.
        var mf = Read(zip, "META-INF/MANIFEST.MF");
        if (mf == null) return null;
        foreach (var raw in mf.Split('\n'))
        {
            if (raw.StartsWith("Implementation-Version:", StringComparison.OrdinalIgnoreCase))
                return Limit(raw["Implementation-Version:".Length..].Trim());
        }
        return null;
    }

    /// <summary>Formato antiguo modlist.json / legacy mcmod.info [{ "modid", "name", "version" }].</summary>
    private static bool ParseMcmod(string text, JarInfo info)
    {
        // Loader is set before parsing and stays "forge" even when the method returns false.
        info.Loader = "forge";
        try
        {
            using var doc = JsonDocument.Parse(text, Lenient);
            var root = doc.RootElement;
            // A default element has an undefined kind, so the object check below fails when
            // neither the array form nor the modList form matched.
            JsonElement first = default;
            if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                first = root[0];
            else if (root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("modList", out var ml)
                     && ml.ValueKind == JsonValueKind.Array && ml.GetArrayLength() > 0)
                first = ml[0];
            if (first.ValueKind == JsonValueKind.Object)
            {
                info.ModId = Str(first, "modid");
                info.ModName = Str(first, "name");
                info.ModVersion = Str(first, "version");
            }
        }
        catch (JsonException)
        {
            info.ModId = JsonStringField(text, "modid");
            info.ModName = JsonStringField(text, "name");
            info.ModVersion = JsonStringField(text, "version");
        }
        return info.ModId != null;
    }

    /// <summary>Primer valor de texto de una clave JSON, aunque el documento completo no parsee.</summary>
    private static string? JsonStringField(string text, string field)
    {
        // Finds the first "field": "value" pair anywhere in the text, nested objects included.
        // Values up to 200 characters without a double quote match, so an escaped quote or a
        // longer value gives null.
        var m = Regex.Match(text, "\"" + Regex.Escape(field) + "\"\\s*:\\s*\"([^\"]{0,200})\"",
            RegexOptions.None, TimeSpan.FromMilliseconds(250));
        return m.Success ? m.Groups[1].Value : null;
    }

    // clave = "valor" | clave = 'valor'
    [GeneratedRegex(@"^([A-Za-z]+)\s*=\s*([""'])(.*?)\2")]
    private static partial Regex TomlKeyValue();
}
