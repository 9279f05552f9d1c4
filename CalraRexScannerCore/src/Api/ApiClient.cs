/*
 * Wraps the backend's JSON API: opening a review session from a staff code, uploading a report,
 * and fetching the latest rules and app version. Every call builds a request and passes through
 * SendAsync, which turns transport failures, error statuses and malformed bodies into ApiException
 * with a user-facing message. Base address, timeout and headers are set once in the constructor,
 * so one instance serves all calls until it is disposed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using CalraRex.Scanner.Core.Reporting;
using CalraRex.Scanner.Core.Serialization;

namespace CalraRex.Scanner.Core.Api;

/// <summary>Cliente HTTPS del backend de CalraRex. Todas las operaciones son JSON y nunca bloquean la interfaz.</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>Tamaño máximo del informe que se envía (5 MB).</summary>
    public const long MaxReportBytes = 5L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly bool _ownsClient;

    /// <summary>
    /// Crea su propio <c>HttpClient</c>; en tests se le puede pasar un handler propio.
    /// En ambos casos el cliente es suyo y se libera en <see cref="Dispose"/>.
    /// </summary>
    public ApiClient(Uri baseUri, string toolVersion, HttpMessageHandler? handler = null)
    {
        // Plain HTTP is accepted only for loopback addresses, so a local test server works while
        // any remote base URI must be HTTPS.
        if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
            throw new ArgumentException("La API solo se usa por HTTPS", nameof(baseUri));
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _ownsClient = true;
        _http.BaseAddress = baseUri;
        // When this timeout expires, the call fails with a TaskCanceledException while the
        // caller's token is not cancelled, and SendAsync reports it as an unresponsive server.
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CalraRexScanner", toolVersion));
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>Abre una sesión con un código de revisión del Staff. La clave viene en Base64.</summary>
    public async Task<ReviewSession> OpenSessionAsync(string code, ToolInfo tool, CancellationToken ct)
    {
        // The code is normalized first, so any accepted spelling reaches the server in the
        // SC-XXXX-XXXX form.
        var body = new OpenSessionRequest { Code = NormalizeCode(code), ToolVersion = tool.Version, ToolBuildSha256 = tool.BuildSha256 };
        var r = await SendJsonAsync<OpenSessionResponse>(HttpMethod.Post, "api/v1/sessions/open", body, ct).ConfigureAwait(false);
        byte[] key;
        try { key = Convert.FromBase64String(r.Key); }
        catch (FormatException e) { throw new ApiException("Respuesta no válida del servidor.", inner: e); }
        // The decoded key must be at least 32 bytes and both identifiers must be present;
        // otherwise the response is rejected instead of producing an unusable session.
        if (key.Length < 32 || string.IsNullOrEmpty(r.SessionId) || string.IsNullOrEmpty(r.Nonce))
            throw new ApiException("Respuesta no válida del servidor.");
        // ExpiresAt stays null when the server value is missing or cannot be parsed, and a
        // timestamp without an offset is read as UTC.
        return new ReviewSession
        {
            SessionId = r.SessionId,
            Nonce = r.Nonce,
            Key = key,
            ExpiresAt = DateTimeOffset.TryParse(r.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var exp) ? exp : null,
        };
    }

    /// <summary>Envía el informe JSON a la sesión indicada.</summary>
    public async Task<UploadResponse> UploadReportAsync(byte[] reportJson, string sessionId, CancellationToken ct)
    {
        // The comparison is strict, so a report of exactly 5,242,880 bytes is still sent, and a
        // larger one fails before any network call.
        if (reportJson.Length > MaxReportBytes)
            throw new ApiException("El informe es demasiado grande para enviarlo (más de 5 MB). Guárdalo y pásaselo al Staff.");
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/reports");
        req.Headers.Add("X-Session-Id", sessionId);
        req.Content = new ByteArrayContent(reportJson);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return await SendAsync<UploadResponse>(req, ct).ConfigureAwait(false);
    }

    public Task<RulesResponse> GetLatestRulesAsync(CancellationToken ct)
        => SendJsonAsync<RulesResponse>(HttpMethod.Get, "api/v1/rules/latest", null, ct);

    public Task<AppVersionResponse> GetLatestAppAsync(CancellationToken ct)
        => SendJsonAsync<AppVersionResponse>(HttpMethod.Get, "api/v1/app/latest", null, ct);

    /// <summary>Acepta el código mostrado (<c>SC-XXXX-XXXX</c>) o los 8 caracteres sueltos, en cualquier mayúscula.</summary>
    public static string NormalizeCode(string code)
    {
        // Separators are dropped and letters uppercased: sc-ab12-cd34 becomes SCAB12CD34, and
        // because it has ten characters and starts with SC, the prefix is removed to leave
        // AB12CD34.
        var raw = new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (raw.StartsWith("SC", StringComparison.Ordinal) && raw.Length == 10) raw = raw[2..];
        // Only an eight-character result is reformatted, so both ab12cd34 and the example above
        // give SC-AB12-CD34. Any other length is returned stripped but unformatted, and an
        // eight-character input that starts with SC keeps it, so SC12ABCD gives SC-SC12-ABCD.
        return raw.Length == 8 ? "SC-" + raw[..4] + "-" + raw[4..] : raw;
    }

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // The runtime type is used, so the serializer writes the concrete request's properties
            // with the shared JSON options.
            req.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), JsonDefaults.Options));
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        return await SendAsync<T>(req, ct).ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        // A cancellation requested by the caller propagates unchanged. Only the client timeout and
        // connection failures are wrapped in ApiException.
        HttpResponseMessage resp;
        // ResponseContentRead buffers the whole body before returning, so the timeout also covers
        // reading it.
        try { resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false); }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        { throw new ApiException("El servidor de CalraRex no responde. Inténtalo de nuevo en un momento.", inner: e); }
        catch (HttpRequestException e)
        { throw new ApiException("No se pudo conectar con CalraRex. Comprueba tu conexión a internet.", inner: e); }

        using (resp)
        {
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                string? msg = null;
                // An error body may carry a server message in Mensaje. A body that is not JSON is
                // ignored, and the status-based default is used instead.
                try { msg = JsonSerializer.Deserialize<ApiError>(bytes)?.Mensaje; }
                catch (JsonException) { /* cuerpo no JSON */ }
                throw new ApiException(msg ?? DefaultMessage(resp.StatusCode), resp.StatusCode);
            }
            try
            {
                // A body that deserializes to null, such as the literal null, counts as an empty
                // response. Malformed JSON becomes an invalid-response error that keeps the
                // status.
                return JsonSerializer.Deserialize<T>(bytes, JsonDefaults.Options)
                       ?? throw new ApiException("Respuesta vacía del servidor.", resp.StatusCode);
            }
            catch (JsonException e) { throw new ApiException("Respuesta no válida del servidor.", resp.StatusCode, e); }
        }
    }

    /// <summary>
    /// Unmapped codes such as 503 get the generic text with the numeric code.
    /// </summary>
    private static string DefaultMessage(HttpStatusCode s) => s switch
    {
        HttpStatusCode.NotFound => "Código de revisión no válido o ya usado.",
        HttpStatusCode.Gone => "El código de revisión ha caducado. Pide uno nuevo al Staff.",
        HttpStatusCode.Conflict => "Este código de revisión ya se ha usado para enviar un informe.",
        HttpStatusCode.TooManyRequests => "Demasiados intentos. Espera un minuto y vuelve a probar.",
        HttpStatusCode.RequestEntityTooLarge => "El informe es demasiado grande para enviarlo.",
        HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => "El servidor ha rechazado el informe.",
        _ => $"Error del servidor ({(int)s}). Inténtalo de nuevo más tarde.",
    };

    public void Dispose() { if (_ownsClient) _http.Dispose(); }
}
