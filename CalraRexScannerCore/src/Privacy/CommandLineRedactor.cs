using System.Text.RegularExpressions;

namespace CalraRex.Scanner.Core.Privacy;

/// <summary>
/// Borra SECRETOS de una línea de comandos. OJO: esto NO sirve para limpiar un archivo
/// de LOG — ahí ya no queda el comando. Este borrador es para lo que el proceso TIENE:
/// el command line de Java, y ahí siguen estando --accessToken, --session,
/// --userProperties y hasta los -D propios del cliente.
/// </summary>
public static partial class CommandLineRedactor
{
    public const string Redacted = "<borrado>";

    /// <summary>
    /// Flags que llevan un secreto en el SIGUIENTE argumento. Van en una lista aparte con
    /// igualdad OrdinalIgnoreCase — no en un patrón entre paréntesis — porque dentro de un
    /// character class "|" es un carácter literal: meter "refreshToken|accessToken" ahí
    /// no pide OPCIONAL estos nombres, manda a borrar cualquier argumento que tenga una P.
    /// </summary>
    private static readonly HashSet<string> SecretFlags = new(StringComparer.OrdinalIgnoreCase)
    {
        "--accessToken", "--session", "--sessionId", "--password", "--xuid",
        "--clientId", "--userProperties", "--profileProperties", "--auth-token", "--authToken",
        "--token", "--msaToken", "--refreshToken",
    };

    public static List<string> Redact(IReadOnlyList<string> args)
    {
        var output = new List<string>(args.Count);
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            var eq = arg.IndexOf('=', StringComparison.Ordinal);

            // Tres formas válidas de llevar un secreto en una línea de Java:
            // "--accessToken=abc", "--accessToken abc" y "-DaccessToken=abc".
            if (arg.StartsWith("--", StringComparison.Ordinal) && eq > 2 && SecretFlags.Contains(arg[..eq]))
                output.Add(arg[..(eq + 1)] + Redacted);
            else if (SecretFlags.Contains(arg))
            {
                output.Add(arg);
                // The flag is copied and its value replaced; i++ skips that value so nothing later
                // sees it. A secret flag that is the last argument stays alone.
                if (i + 1 < args.Count) { output.Add(Redacted); i++; }
            }
            else if (arg.Equals("--uuid", StringComparison.OrdinalIgnoreCase))
            {
                output.Add(arg);
                // The --uuid value is kept verbatim and skipped. Otherwise a 32-hex UUID without
                // dashes, standing alone, would match LongHex in RedactInline.
                if (i + 1 < args.Count) { output.Add(args[i + 1]); i++; }
            }
            else if (SecretProperty().Match(arg) is { Success: true } kv)
                output.Add(kv.Groups[1].Value + "=" + Redacted);
            else
                output.Add(RedactInline(arg));
        }
        return output;
    }

    /// <summary>
    /// Secreto escrito en formato propio: "{"accessToken":"eyJ..."}" no es un par clave=valor.
    /// Sin esto, profileProperties se queda con la firma en claro.
    /// </summary>
    public static string RedactInline(string s)
    {
        s = Jwt().Replace(s, Redacted);
        // Un hex de 32 seguido, sin barra delante, es casi siempre un token. No se mira el
        // nombre del campo. Las rutas con el hash pegado a la barra quedan intactas.
        s = LongHex().Replace(s, Redacted);
        return s;
    }

    /// <summary>
    /// Group 1 keeps "-D" plus the property name, so the output reads
    /// "-DauthToken=&lt;borrado&gt;". The match ignores case, so "-DMySessionKey=x" qualifies too.
    /// </summary>
    [GeneratedRegex("^(-D[^=]*(?:token|password|passwd|secret|session|auth|apikey|api_key)[^=]*)=.*$", RegexOptions.IgnoreCase)]
    private static partial Regex SecretProperty();

    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{5,}")]
    private static partial Regex Jwt();

    /// <summary>
    /// Neither side may be hex, so a run of 33 hex digits never matches. A run preceded by "/" or
    /// "\" is left alone, and so is a run followed by anything other than whitespace or the end.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9a-fA-F/\\])[0-9a-fA-F]{32}(?![0-9a-fA-F])(?=$|\s)")]
    private static partial Regex LongHex();
}
