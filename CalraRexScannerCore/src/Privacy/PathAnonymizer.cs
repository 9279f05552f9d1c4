using System.Text.RegularExpressions;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Core.Privacy;

/// <summary>
/// Ningún dato personal puede salir en un reporte: el nombre de Windows y la carpeta del
/// usuario aparecen en CUALQUIER ruta. Este anonimizador sustituye las carpetas del usuario
/// por TOKENS NEUTROS, de modo que el bundle sigue siendo interpretable: un experto entiende
/// "%APPDATA%\.minecraft\mods" igual que la ruta real.
/// 
/// Se prueba primero la ruta MÁS LARGA para que "%APPDATA%" gane sobre "%USERPROFILE%"
/// — al revés se perdería el contexto.
/// </summary>
public sealed partial class PathAnonymizer
{
    /// <summary>Prefijo normalizado con "\" → token. Orden: de mayor longitud a menor.</summary>
    private readonly List<(string Prefix, string Token)> _prefixes;

    /// <summary>
    /// Cada carpeta llega con su token. El nombre de usuario, si se da, se borra además en
    /// cualquier parte del texto, porque no todas las carpetas lo escriben igual.
    /// </summary>
    public PathAnonymizer(IEnumerable<KeyValuePair<string, string>> folders, string? userName = null)
    {
        // El nombre de usuario solo se usa si es lo bastante largo y no es una palabra
        // genérica: uno corto o común acabaría reemplazado dentro de rutas y palabras ajenas.
        _userName = userName is not null && userName.Length >= 3 && !TooGeneric.Contains(userName) ? userName : null;
        // Distinct drops only identical folder/token pairs. Blank folders are skipped, and the
        // trailing "\" is removed so the boundary check below works.
        var pairs =
            (from kv in folders
             where !string.IsNullOrWhiteSpace(kv.Key)
             select (Normalize(kv.Key).TrimEnd('\\'), kv.Value)).Distinct();

        _prefixes = pairs.OrderByDescending(p => p.Item1.Length).ToList();
        _inText = _prefixes.Select(p => (
            new Regex(
                "(?i)" + string.Join(@"[\\/]", p.Item1.Split('\\').Select(Regex.Escape)) + @"(?=[\\/;""',=:\s]|$)",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)),
            p.Token)).ToList();
    }

    /// <summary>
    /// Nombres que no identifican a nadie por sí solos y que, reemplazados, romperían rutas
    /// y palabras corrientes.
    /// </summary>
    private static readonly HashSet<string> TooGeneric = new(StringComparer.OrdinalIgnoreCase)
    {
        "user", "users", "admin", "administrator", "administrador", "usuario",
        "public", "default", "java", "minecraft", "windows", "program", "files",
        "appdata", "local", "roaming", "temp", "mods", "versions", "libraries",
    };
    private readonly string? _userName;

    /// <summary>
    /// Folders that resolve to empty are dropped. The user name is the last segment of UserProfile,
    /// with either slash style accepted.
    /// </summary>
    public static PathAnonymizer ForCurrentUser(KnownFolders f) => new(new Dictionary<string, string>
    {
        [f.Temp] = "%TEMP%",
        [f.LocalAppData] = "%LOCALAPPDATA%",
        [f.RoamingAppData] = "%APPDATA%",
        [f.Downloads] = "%DOWNLOADS%",
        [f.Desktop] = "%DESKTOP%",
        [f.UserProfile] = "%USERPROFILE%",
        [f.ProgramFiles] = "%PROGRAMFILES%",
        [f.ProgramFilesX86] = "%PROGRAMFILES(X86)%",
        [f.ProgramData] = "%PROGRAMDATA%",
        [f.Windows] = "%WINDIR%",
    }.Where(kv => !string.IsNullOrEmpty(kv.Key)),
    string.IsNullOrEmpty(f.UserProfile) ? null : System.IO.Path.GetFileName(f.UserProfile.Replace('\\', '/').TrimEnd('/')));

    /// <summary>
    /// Anonimiza una RUTA al completo. Si no empieza por ninguna carpeta conocida, aún se
    /// oculta el perfil de cualquier otro usuario del equipo que aparezca en ella.
    /// </summary>
    public string Anonymize(string path)
    {
        // A null path comes back as "", not null.
        if (string.IsNullOrEmpty(path)) return path ?? "";
        var n = Normalize(path);
        foreach (var (prefix, token) in _prefixes)
        {
            if (n.Length >= prefix.Length && n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (n.Length == prefix.Length || n[prefix.Length] == '\\'))
            {
                // The first match wins, and the rest of the path keeps its original text. The user
                // name is stripped afterwards, wherever it appears.
                return TextSafety.Clean(StripUserName(token + n[prefix.Length..]));
            }
        }

        // Sin prefijo conocido: se tapa el perfil de otro usuario en CADA ocurrencia.
        return TextSafety.Clean(StripUserName(OtherUserProfile().Replace(n, "%OTHERUSER%\\")));
    }

    /// <summary>Prefijos reescritos como texto normal, con la misma precedencia que las rutas.</summary>
    private readonly List<(Regex Rx, string Token)> _inText;

    /// <summary>
    /// Anonimiza las rutas que aparecen DENTRO de un texto, p. ej. en los argumentos:
    /// "--gameDir %APPDATA%\.minecraft". Si una expresión tarda demasiado, el texto
    /// entero se sustituye.
    /// </summary>
    public string AnonymizeText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var s = text;
        foreach (var (rx, token) in _inText)
            try { s = rx.Replace(s, token.Replace("$", "$$", StringComparison.Ordinal)); }
            catch (RegexMatchTimeoutException) { return "<texto no anonimizable>"; }
        // Se conserva el separador final ("\" o "/") tal como venía.
        return TextSafety.Clean(StripUserName(OtherUserProfile().Replace(s, m => "%OTHERUSER%" + m.Value[^1])));
    }

    /// <summary>%USERPROFILE% se resuelve como usuario ACTIVO; si el anonimizador se construye
    /// desde otro proceso no casa y el nombre sale en claro. Se quita aunque la ruta no case.</summary>
    private string StripUserName(string s)
    {
        // The replacement ignores case and runs anywhere, even inside words. That is why the
        // constructor requires a name of at least 3 chars that is not in TooGeneric.
        return _userName is null ? s : s.Replace(_userName, "%USERNAME%", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string p) => p.Replace('/', '\\');

    /// <summary>Carpeta del PERFIL de un SEGUNDO usuario — Atlauncher la empotra en sus logs
    /// aunque la instancia esté en otro disco.</summary>
    [GeneratedRegex(@"(?i)\b[A-Z]:[\\/]Users[\\/][^\\/%;""]+[\\/]")]
    private static partial Regex OtherUserProfile();
}

/// <summary>
/// UN solo saneado de texto para todo lo que sale del scanner: repara pares sustitutos
/// partidos, que de otro modo llegan a la firma y al reporte.
/// </summary>
public static class TextSafety
{
    public static string Clean(string s)
    {
        // Camino del 99,99%: sin un solo sustituto no hay nada que revisar y la línea
        // se devuelve tal cual, sin pasarla carácter a carácter ni armar un StringBuilder.
        for (var i = 0; i < s.Length; i++)
            if (char.IsSurrogate(s[i])) return Rebuild(s);
        return s;
    }

    private static string Rebuild(string s)
    {
        // Output length always equals input length, because each char maps to exactly one char.
        var sb = new System.Text.StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A high surrogate is kept only when a low surrogate follows it immediately. ++i
            // consumes both chars of the pair.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                sb.Append(c).Append(s[++i]);      // par válido: intacto
            else if (char.IsSurrogate(c))
                sb.Append('\uFFFD');              // suelto — partido o invertido
            else
                sb.Append(c);
        }
        return sb.ToString();
    }
}
