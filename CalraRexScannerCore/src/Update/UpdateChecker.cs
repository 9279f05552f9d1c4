using System.Reflection;
using CalraRex.Scanner.Core.Api;

namespace CalraRex.Scanner.Core.Update;

public static class UpdateChecker
{
    /// <summary>Versión de este binario, sin el sufijo de metadatos del commit.</summary>
    public static string CurrentVersion()
    {
        // Falls back to the assembly version's first three parts, then to "0.0.0".
        string raw = typeof(UpdateChecker).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? typeof(UpdateChecker).Assembly.GetName().Version?.ToString(3)
            ?? "0.0.0";
        int plus = raw.IndexOf('+', StringComparison.Ordinal);   // "1.1.0+gabc123" → "1.1.0"
        return plus > 0 ? raw[..plus] : raw;
    }

    /// <summary>Comprueba si hay una versión más nueva. Devuelve la respuesta si la hay y hay enlace https; null si no.</summary>
    public static async Task<AppVersionResponse?> CheckAsync(ApiClient api, CancellationToken ct)
    {
        AppVersionResponse info = await api.GetLatestAppAsync(ct).ConfigureAwait(false);
        // Only an absolute https URL is accepted. Anything else returns null, even when a newer
        // version exists.
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        // Strictly newer only: an equal version returns null.
        return VersionCompare.Compare(info.Version, CurrentVersion()) > 0 ? info : null;
    }
}
