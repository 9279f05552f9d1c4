/*
 * Defines the rule pack as deserialized from JSON and checks it before use. Parse deserializes
 * with the shared options, then runs Validate. Validate rejects a wrong schema number, a blank
 * version, rules with empty or repeated ids, unknown targets, no indicators or min_confidence
 * outside 1..100. It also checks every indicator and every benign matcher against the field
 * whitelist in Facts. Regexes are compiled during validation through a shared cache, so a bad
 * pattern fails when the pack loads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Serialization;

namespace CalraRex.Scanner.Core.Detection;

/// <summary>
/// Paquete de reglas versionado para poder PARCHAR en caliente los
/// falsos positivos y añadir detecciones sin sacar un ejecutable nuevo.
/// </summary>
public sealed class RulePack
{
    /// <summary>
    /// Only schema 1 is accepted. A missing schema member deserializes to 0 and fails.
    /// </summary>
    public const int SupportedSchema = 1;

    public int Schema { get; set; }

    public string Version { get; set; } = "";

    public string? Published { get; set; }

    public List<string> ClassPrefixes { get; set; } = [];

    public List<string> ClassNamePatterns { get; set; } = [];

    public List<ArtifactPath> ArtifactPaths { get; set; } = [];

    public List<BenignEntry> BenignModules { get; set; } = [];

    public List<BenignEntry> BenignAgents { get; set; } = [];

    public List<DetectionRule> Rules { get; set; } = [];

    /// <summary>
    /// A JSON null literal yields null here and is turned into an InvalidDataException. Malformed
    /// JSON throws JsonException from the serializer.
    /// </summary>
    public static RulePack Parse(ReadOnlySpan<byte> json)
    {
        var pack = JsonSerializer.Deserialize<RulePack>(json, JsonDefaults.Options)
                   ?? throw new InvalidDataException("Paquete de reglas vacío");
        pack.Validate();
        return pack;
    }

    public void Validate()
    {
        if (Schema != SupportedSchema)
            throw new InvalidDataException($"Esquema de reglas {Schema} no soportado (esta versión entiende el {SupportedSchema})");
        if (string.IsNullOrWhiteSpace(Version))
            throw new InvalidDataException("El paquete de reglas no tiene versión");
        // Ids are compared case-sensitively, so "R1" and "r1" can both exist.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in Rules)
        {
            if (string.IsNullOrWhiteSpace(r.Id)) throw new InvalidDataException("Regla sin id");
            if (!ids.Add(r.Id)) throw new InvalidDataException("Id de regla repetido: " + r.Id);
            if (!Facts.Targets.Contains(r.Target))
                throw new InvalidDataException(r.Id + ": objetivo desconocido '" + r.Target + "'");
            // Requires and Unless may be empty, but a rule must have at least one indicator.
            if (r.Indicators.Count == 0) throw new InvalidDataException(r.Id + ": sin indicadores");
            // The default of 50 passes; 0 or 101 would throw.
            if (r.MinConfidence is < 1 or > 100)
                throw new InvalidDataException(r.Id + ": min_confidence fuera de 1..100");
            // All three lists are checked against the rule's own target, so a field valid only for
            // mod is rejected in a process rule.
            foreach (var ind in r.Requires.Concat(r.Indicators).Concat(r.Unless))
                ind.Validate(r.Id, r.Target);
        }
        // Benign entries are fixed to the module and java_agent targets, the same targets Facts
        // uses when it computes known_benign.
        foreach (var e in BenignModules)
            foreach (var m in e.Match) m.Validate("benign_modules", "module");
        foreach (var e in BenignAgents)
            foreach (var m in e.Match) m.Validate("benign_agents", "java_agent");
        // Building each pattern here makes an invalid regex throw ArgumentException at load time.
        // That exception is not wrapped in InvalidDataException.
        foreach (var p in ClassNamePatterns) RegexCache.Get(p);
    }
}

public sealed class ArtifactPath
{
    /// <summary>
    /// Base is "game_dir" when the JSON omits it.
    /// </summary>
    public string Base { get; set; } = "game_dir";
    public string Path { get; set; } = "";
    public string? Label { get; set; }
}

public sealed class BenignEntry
{
    public List<IndicatorSpec> Match { get; set; } = [];
    public string Reason { get; set; } = "";
}

public sealed class DetectionRule
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public Severity Severity { get; set; } = Severity.Medium;
    public string Target { get; set; } = "";
    public string Description { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>
    /// When the JSON omits them, a rule defaults to Medium severity, confidence 50 and enabled.
    /// </summary>
    public int MinConfidence { get; set; } = 50;
    public bool Enabled { get; set; } = true;
    public List<IndicatorSpec> Requires { get; set; } = [];
    public List<IndicatorSpec> Indicators { get; set; } = [];
    public List<IndicatorSpec> Unless { get; set; } = [];
}

public sealed class IndicatorSpec
{
    public string Field { get; set; } = "";
    public string Op { get; set; } = "";
    public List<string>? Values { get; set; }
    public string? Pattern { get; set; }
    public bool? Is { get; set; }
    public long? Min { get; set; }
    public int Weight { get; set; }

    private static readonly HashSet<string> Ops = new(StringComparer.Ordinal)
        { "in", "regex", "is", "gte", "exists" };

    /// <summary>
    /// Checks run in this order: operator, field, weight, then the operator's own argument. For
    /// example, "gte" with no Min fails only after the field and weight pass. "exists" needs no
    /// argument.
    /// </summary>
    internal void Validate(string owner, string target)
    {
        if (!Ops.Contains(Op)) throw new InvalidDataException(owner + ": operador desconocido '" + Op + "'");
        if (!Facts.FieldsOf(target).Contains(Field))
            throw new InvalidDataException($"{owner}: el objetivo '{target}' no tiene el campo '{Field}'");
        if (Weight is < 0 or > 100) throw new InvalidDataException(owner + ": peso fuera de 0..100");
        switch (Op)
        {
            // A null Values and an empty list are both treated as missing.
            case "in" when Values is not { Count: > 0 }:
                throw new InvalidDataException(owner + ": 'in' sin valores");
            case "regex" when string.IsNullOrEmpty(Pattern):
                throw new InvalidDataException(owner + ": 'regex' sin patrón");
            // Compiling now stores the regex in the cache and throws on an invalid pattern.
            case "regex":
                RegexCache.Get(Pattern!);
                break;
            case "is" when Is is null:
                throw new InvalidDataException(owner + ": 'is' sin valor");
            case "gte" when Min is null:
                throw new InvalidDataException(owner + ": 'gte' sin mínimo");
        }
    }
}

/// <summary>
/// A process-wide cache keyed by the exact pattern text. Nothing ever removes its entries.
/// </summary>
internal static class RegexCache
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex>
        Cache = new();

    /// <summary>
    /// Each regex is culture-invariant with a 250 ms match timeout, so a slow match throws
    /// RegexMatchTimeoutException instead of running on. Under concurrent first use GetOrAdd may
    /// build a pattern twice but keeps one instance.
    /// </summary>
    public static System.Text.RegularExpressions.Regex Get(string pattern) =>
        Cache.GetOrAdd(pattern, p => new System.Text.RegularExpressions.Regex(
            p,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250)));
}
