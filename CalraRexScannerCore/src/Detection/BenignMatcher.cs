using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Detection;

/// <summary>Casa una entrada de la lista de benignos: TODOS sus indicadores presentes. La entrada sin
/// indicadores no casa nunca. <c>known_benign</c> es de salida (se rellena tras el casamiento), no es una
/// huella: se omite.</summary>
public static class BenignMatcher
{
    /// <summary>
    /// Entries are tried in order and the first full match wins.
    /// </summary>
    public static BenignEntry? Match(IEnumerable<BenignEntry> entries, string target, IReadOnlyDictionary<string, object?> values)
    {
        foreach (var e in entries)
        {
            // Indicators on the known_benign field are skipped; an entry with nothing else never matches.
            if (e.Match.All(i => i.Field == "known_benign")) continue;
            if (e.Match.All(i => i.Field == "known_benign" || IndicatorEvaluator.Evaluate(i, values) is not null)) return e;
        }
        return null;
    }
}
