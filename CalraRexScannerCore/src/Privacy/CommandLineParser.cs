/*
 * Splits a command line into its arguments without running it, and returns an empty list for null
 * or blank input. The first entry is always the program token. A quoted program name runs to the
 * next quote, with no escape handling. Every later argument follows the backslash and quote rules
 * below, so quotes group words that contain spaces.
 */
using System.Text;

namespace CalraRex.Scanner.Core.Privacy;

/// <summary>Parte una línea de comandos en sus argumentos sin ejecutarla.</summary>
public static class CommandLineParser
{
    public static List<string> Split(string? commandLine)
    {
        var args = new List<string>();
        if (string.IsNullOrWhiteSpace(commandLine))
            return args;

        string line = commandLine;
        int i = 0;
        while (i < line.Length && char.IsWhiteSpace(line[i])) i++;

        var program = new StringBuilder();
        if (i < line.Length && line[i] == '"')
        {
            i++;
            while (i < line.Length && line[i] != '"') program.Append(line[i++]);
            // An unclosed quote leaves the rest of the line in the program token.
            if (i < line.Length) i++;
        }
        else
        {
            while (i < line.Length && !char.IsWhiteSpace(line[i])) program.Append(line[i++]);
        }
        args.Add(program.ToString());

        while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
        while (i < line.Length)
        {
            var cur = new StringBuilder();
            bool inQuotes = false;
            while (i < line.Length)
            {
                char c = line[i];
                if (c == '\\')
                {
                    int backslashes = 0;
                    // Backslashes count only when a quote follows. For example, three backslashes
                    // and a quote give one backslash plus a literal quote, while two give one
                    // backslash and the quote toggles quoting.
                    while (i < line.Length && line[i] == '\\') { backslashes++; i++; }
                    if (i < line.Length && line[i] == '"')
                    {
                        cur.Append('\\', backslashes / 2);
                        if (backslashes % 2 == 1) { cur.Append('"'); i++; }
                    }
                    else
                        cur.Append('\\', backslashes);
                    continue;
                }
                if (c == '"')
                {
                    // Inside quotes, two quotes in a row give one literal quote and quoting stays
                    // on.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i += 2; }
                    else { inQuotes = !inQuotes; i++; }
                    continue;
                }
                if (!inQuotes && char.IsWhiteSpace(c))
                    break;
                cur.Append(c);
                i++;
            }
            // A bare pair of quotes still adds an argument, which is an empty string.
            args.Add(cur.ToString());
            while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
        }
        return args;
    }
}
