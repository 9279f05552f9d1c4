using System.Globalization;

namespace CalraRex.Scanner.Core.Update;

/// <summary>Compara versiones con puntos parte a parte como números: 1.10.0 es mayor que 1.9.0.</summary>
public static class VersionCompare
{
    /// <summary>Negativo si a es menor, 0 si son iguales, positivo si a es mayor.</summary>
    public static int Compare(string? a, string? b)
    {
        var x = Parts(a);
        var y = Parts(b);
        // A missing part counts as 0, so "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// Only the leading digits of each part count, so "2-beta" reads as 2 and a part without
    /// digits as 0.
    /// </summary>
    private static long[] Parts(string? v) =>
        (v ?? "").Split('.').Select(p =>
            long.TryParse(new string(p.Trim().TakeWhile(char.IsAsciiDigit).ToArray()), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
}
