/*
 * Turns rule matches into findings. DetectionEngine groups the enabled rules by target and runs
 * each one against every facts record. EvaluateRule checks requirements, exclusions and indicators
 * through IndicatorEvaluator. ConfidenceCalculator combines the weights of the matched indicators,
 * the result is capped when the facts are attenuated, and it is then mapped to a finding level.
 * EvidenceId hashes the rule, the target key and the matched indicators, so identical matches
 * share an id, and Evaluate uses that id to drop duplicates before sorting.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Serialization;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Detection;

/// <summary>Confianza combinada, formalizada. Con k>=2 ponderaciones (pesos no nulos, acotados a 100):
/// p = 100 - (Π(100-wi)) / 100^(k-1), redondeando HACIA ARRIBA. Con k<=1 la fórmula da p=w (un hallazgo
/// con un indicador lleva el peso de ese indicador); k=0 no da hallazgo. Resultado acotado a 0..100.</summary>
public static class ConfidenceCalculator
{
    public const int AttenuatedCap = 70;

    /// <summary>
    /// Rounding the quotient up rounds confidence down. Weights 70, 40 and 30 give 30*60*70=126000,
    /// divided by 100^2 that is 12.6, which rounds up to 13, so the result is 87. Weights 60 and 50
    /// give 40*50/100=20, so the result is 80.
    /// </summary>
    public static int Combine(IEnumerable<int> weightsPercent)
    {
        // Zero and negative weights are dropped and weights above 100 count as 100. An empty list
        // gives 0, and any weight of 100 makes the product 0, so the result is 100.
        var w = weightsPercent.Where(x => x > 0).Select(x => Math.Min(x, 100)).ToList();
        if (w.Count == 0) return 0;
        // BigInteger is used because the product of k factors can reach 100^k, which overflows int
        // or long once there are a few weights.
        BigInteger product = BigInteger.One;
        foreach (var x in w) product *= 100 - x;
        // With a single weight the divisor is 100^0=1, so q=100-w and the result is w itself.
        var den = BigInteger.Pow(100, w.Count - 1);
        var q = BigInteger.DivRem(product, den, out var r);
        if (!r.IsZero) q += 1;                          // hacia arriba
        return 100 - (int)q;
    }

    /// <summary>
    /// Info severity always gives Informativo. Otherwise: confidence 92 with High or higher gives
    /// Evidencia, 92 with lower severity gives Fuerte, 80 gives Fuerte, and 74 gives Sospechoso.
    /// </summary>
    public static FindingLevel Level(int confidence, Severity severity)
    {
        if (severity == Severity.Info) return FindingLevel.Informativo;
        // Evidencia needs confidence at least 90 and severity High or higher; lower severities top
        // out at Fuerte.
        if (confidence >= 90) return severity >= Severity.High ? FindingLevel.Evidencia : FindingLevel.Fuerte;
        if (confidence >= 75) return FindingLevel.Fuerte;
        return FindingLevel.Sospechoso;
    }
}

/// <summary>Identificador de hallazgo: EV- + los 16 primeros hex en mayúsculas.</summary>
public static class EvidenceId
{
    /// <summary>
    /// Indicator strings are sorted ordinally, so the id does not depend on the order in which
    /// indicators matched. Weights are not part of the hash.
    /// </summary>
    public static string Compute(string ruleId, string targetKey, IEnumerable<MatchedIndicator> indicators)
    {
        var arr = new JsonArray();
        foreach (var s in indicators.Select(i => i.Type + "=" + i.Value).OrderBy(x => x, StringComparer.Ordinal)) arr.Add(s);
        var payload = new JsonObject { ["rule"] = ruleId, ["target"] = targetKey, ["indicators"] = arr };
        // Canonical JSON serialisation keeps the hashed bytes the same for equal content.
        var h = Hashing.Sha256Hex(CanonicalJson.ToBytes(payload));
        return "EV-" + h[..16].ToUpperInvariant();
    }
}

/// <summary>Evalúa las reglas contra los hechos y construye los hallazgos, ordenados de forma
/// determinista.</summary>
public sealed class DetectionEngine
{
    private readonly RulePack _pack;
    private readonly Dictionary<string, List<DetectionRule>> _byTarget;

    public DetectionEngine(RulePack pack)
    {
        _pack = pack;
        // Disabled rules are dropped here, so neither IsRelevant nor Evaluate ever sees them.
        // Target names are matched case-sensitively.
        _byTarget = pack.Rules.Where(r => r.Enabled).GroupBy(r => r.Target, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>Hay AL MENOS una regla de este objetivo cuyos requisitos se cumplen y alguno de cuyos
    /// indicadores casa.</summary>
    public bool IsRelevant(Facts facts)
    {
        // Unlike EvaluateRule, this ignores Unless, MinConfidence and attenuation, so it can
        // return true for facts that produce no finding.
        if (!_byTarget.TryGetValue(facts.Target, out var list)) return false;
        foreach (var r in list)
            if (r.Requires.All(q => IndicatorEvaluator.Evaluate(q, facts.Values) is not null)
                && r.Indicators.Any(i => IndicatorEvaluator.Evaluate(i, facts.Values) is not null)) return true;
        return false;
    }

    public List<Finding> Evaluate(Observations obs)
    {
        var found = new Dictionary<string, Finding>(StringComparer.Ordinal);
        foreach (var facts in Facts.All(obs, _pack))
        {
            if (!_byTarget.TryGetValue(facts.Target, out var list)) continue;
            foreach (var r in list)
            {
                var f = EvaluateRule(r, facts);
                // TryAdd keeps the first finding for an id. A later facts record that gives the
                // same rule, key and indicators adds nothing.
                if (f is not null) found.TryAdd(f.Id, f);
            }
        }
        // Highest level comes first, then severity, then confidence; the ordinal id breaks ties so
        // the output order is stable.
        return found.Values.OrderByDescending(f => f.Level).ThenByDescending(f => f.Severity)
            .ThenByDescending(f => f.Confidence).ThenBy(f => f.Id, StringComparer.Ordinal).ToList();
    }

    internal static Finding? EvaluateRule(DetectionRule rule, Facts facts)
    {
        // Every Requires spec must match, and any matching Unless spec vetoes the rule, before
        // indicators are even collected.
        foreach (var q in rule.Requires) if (IndicatorEvaluator.Evaluate(q, facts.Values) is null) return null;
        foreach (var n in rule.Unless) if (IndicatorEvaluator.Evaluate(n, facts.Values) is not null) return null;
        var matched = new List<MatchedIndicator>();
        foreach (var i in rule.Indicators)
        {
            var val = IndicatorEvaluator.Evaluate(i, facts.Values);
            if (val is not null) matched.Add(new MatchedIndicator { Type = i.Field + ":" + i.Op, Value = val, Weight = i.Weight });
        }
        if (matched.Count == 0) return null;
        int confidence = ConfidenceCalculator.Combine(matched.Select(m => m.Weight));
        // The cap is applied before the MinConfidence check, so a rule whose MinConfidence is
        // above 70 never fires on attenuated facts.
        if (facts.Attenuated) confidence = Math.Min(confidence, ConfidenceCalculator.AttenuatedCap);
        if (confidence < rule.MinConfidence) return null;
        var f = new Finding
        {
            RuleId = rule.Id, Title = rule.Title, Category = rule.Category, Severity = rule.Severity,
            Confidence = confidence, Level = ConfidenceCalculator.Level(confidence, rule.Severity),
            Evidence = rule.Title + ": " + facts.Display, Reason = rule.Reason, Target = facts.Target,
            TargetKey = facts.Key, Path = facts.Path, Sha256 = facts.Sha256, Indicators = matched,
            Details = new SortedDictionary<string, string>(facts.Details, StringComparer.Ordinal),
        };
        if (facts.Attenuated) f.Details["atenuado"] = $"confianza limitada a {ConfidenceCalculator.AttenuatedCap}: el mod está desactivado";
        // The id is computed from the matched indicators after the finding is built and replaces
        // whatever Id the object had.
        f.Id = EvidenceId.Compute(rule.Id, facts.Key, matched);
        return f;
    }
}
