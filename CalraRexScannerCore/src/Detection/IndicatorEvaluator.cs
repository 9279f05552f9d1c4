/*
 * Tests one indicator spec against a target's value dictionary by looking up the spec's field and
 * choosing behaviour by its operator. It returns the matching value as a string, or null when
 * nothing matches. AsStrings turns a scalar or a string collection into candidate strings, so "in"
 * and "regex" handle both in the same way.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Serialization;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Detection;

/// <summary>Evalúa un operador de indicador sobre los valores normalizados de un objetivo. Devuelve el
/// valor que casa o null; la lista vacía de <c>in</c> no casa nunca.</summary>
public static class IndicatorEvaluator
{
    public static string? Evaluate(IndicatorSpec spec, IReadOnlyDictionary<string, object?> values)
    {
        // A missing field leaves v null, and every operator then returns null.
        values.TryGetValue(spec.Field, out var v);
        switch (spec.Op)
        {
            case "in":
                // The target's own string is returned, not the list entry, so the reported value
                // keeps its original casing: "Foo" matched against the entry "foo" returns "Foo".
                foreach (var av in AsStrings(v))
                    foreach (var e in spec.Values)
                        if (string.Equals(av, e, StringComparison.OrdinalIgnoreCase)) return av;
                return null;
            case "regex":
                var rx = RegexCache.Get(spec.Pattern);
                foreach (var av in AsStrings(v))
                {
                    // A regex that times out on one candidate counts as no match for that
                    // candidate, and the loop goes on to the next one.
                    try { if (rx.IsMatch(av)) return av; }
                    catch (RegexMatchTimeoutException) { }
                }
                return null;
            case "is":
                // Only a real bool equal to spec.Is matches; a string value "true" does not.
                return v is bool bv && bv == spec.Is ? (bv ? "true" : "false") : null;
            case "gte":
                return v is long lv && lv >= spec.Min ? lv.ToString(CultureInfo.InvariantCulture) : null;
            case "exists":
                return v switch
                {
                    null => null,
                    string s => string.IsNullOrEmpty(s) ? null : s,
                    IReadOnlyCollection<string> c => c.Count == 0 ? null : c.First(),
                    _ => Convert.ToString(v, CultureInfo.InvariantCulture),
                };
            default:
                return null;
        }
    }

    private static IEnumerable<string> AsStrings(object? v) => v switch
    {
        null => [],
        string s => [s],
        IEnumerable<string> e => e,
        bool b => [b ? "true" : "false"],
        _ => [Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""],
    };
}
