// Sustituto (stand-in) del backend de CalraRex: no es el servicio real. Sirve por HTTP en 127.0.0.1
// las cuatro llamadas que hace ApiClient, con sesiones, envíos y reglas firmadas de verdad.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Reporting;
using CalraRex.Scanner.Core.Serialization;

namespace CalraRex.Scanner.Stubs;

/// <summary>Backend de sustitución: códigos de revisión emitidos, sesiones, informes recibidos y reglas firmadas.</summary>
public sealed class StandInBackend : IDisposable
{
    private sealed class Session
    {
        public required string Nonce { get; init; }
        public required byte[] Key { get; init; }
        public required DateTimeOffset ExpiresAt { get; set; }
        public bool Uploaded { get; set; }
    }

    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _codes;
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly string? _rulesFile;
    private readonly string? _appVersion;
    private readonly string? _appUrl;
    private readonly string _reportsDir;

    public StandInBackend(int port, IEnumerable<string> codes, string? rulesFile, string? appVersion, string? appUrl, string reportsDir)
    {
        Address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Address);
        _codes = codes.Select(ApiClient.NormalizeCode).ToHashSet(StringComparer.Ordinal);
        _rulesFile = rulesFile;
        _appVersion = appVersion;
        _appUrl = appUrl;
        _reportsDir = reportsDir;
    }

    public string Address { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        var method = ctx.Request.HttpMethod;
        try
        {
            if (method == "POST" && path == "/api/v1/sessions/open") OpenSession(ctx);
            else if (method == "POST" && path == "/api/v1/reports") ReceiveReport(ctx);
            else if (method == "GET" && path == "/api/v1/rules/latest") LatestRules(ctx);
            else if (method == "GET" && path == "/api/v1/app/latest" && _appVersion != null && _appUrl != null)
                Reply(ctx, 200, new AppVersionResponse { Version = _appVersion, Url = _appUrl });
            else Error(ctx, 404, "no_encontrado", "No existe ese recurso.");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{method} {path}: {ex.Message}");
            Error(ctx, 500, "interno", "Error interno del servidor.");
        }
    }

    private void OpenSession(HttpListenerContext ctx)
    {
        var request = JsonSerializer.Deserialize<OpenSessionRequest>(ReadBody(ctx.Request, 64 * 1024) ?? [], JsonDefaults.Options);
        var code = ApiClient.NormalizeCode(request?.Code ?? "");
        // A code opens one session only: it is spent here.
        lock (_codes)
            if (!_codes.Remove(code)) { Error(ctx, 404, "codigo_no_valido", "Código de revisión no válido o ya usado."); return; }
        var session = new Session
        {
            Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
            Key = RandomNumberGenerator.GetBytes(32),
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30),
        };
        var id = Guid.NewGuid().ToString("N");
        lock (_sessions) _sessions[id] = session;
        Reply(ctx, 200, new OpenSessionResponse
        {
            SessionId = id, Nonce = session.Nonce, Key = Convert.ToBase64String(session.Key), ExpiresAt = Timestamps.Iso(session.ExpiresAt),
        });
    }

    private void ReceiveReport(HttpListenerContext ctx)
    {
        Session? session;
        lock (_sessions) _sessions.TryGetValue(ctx.Request.Headers["X-Session-Id"] ?? "", out session);
        if (session is null) { Error(ctx, 404, "sesion_desconocida", "La sesión de revisión no existe."); return; }
        if (session.ExpiresAt < DateTimeOffset.UtcNow) { Error(ctx, 410, "sesion_caducada", "La sesión de revisión ha caducado. Pide un código nuevo al Staff."); return; }
        var body = ReadBody(ctx.Request, ApiClient.MaxReportBytes);
        if (body is null) { Error(ctx, 413, "demasiado_grande", "El informe pasa de 5 MB."); return; }
        lock (session)
        {
            if (session.Uploaded) { Error(ctx, 409, "ya_enviado", "Esta sesión ya tiene un informe."); return; }
            session.Uploaded = true;
        }

        var verification = ReportVerifier.Verify(body, session.Key);
        string? nonce = null, status = null;
        try
        {
            var root = JsonNode.Parse(body);
            nonce = root?["session"]?["nonce"]?.GetValue<string>();
            status = root?["summary"]?["status"]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }

        var reportId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(_reportsDir);
        File.WriteAllBytes(Path.Combine(_reportsDir, reportId + ".json"), body);
        Reply(ctx, 200, new UploadResponse
        {
            ReportId = reportId,
            ReceivedAt = Timestamps.Iso(DateTimeOffset.UtcNow),
            ServerStatus = status,
            MatchesClient = verification.Ok && verification.SignatureOk == true && nonce == session.Nonce,
        });
    }

    /// <summary>El paquete de --reglas, validado y firmado con la clave de stubs/rules-signing-key.pem.</summary>
    private void LatestRules(HttpListenerContext ctx)
    {
        if (_rulesFile is null) { Error(ctx, 404, "sin_reglas", "No hay reglas publicadas."); return; }
        var pack = File.ReadAllBytes(_rulesFile);
        var parsed = RulePack.Parse(pack);
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rules-signing-key.pem")));
        Reply(ctx, 200, new RulesResponse
        {
            Version = parsed.Version,
            Pack = Convert.ToBase64String(pack),
            Signature = Convert.ToBase64String(key.SignData(pack, HashAlgorithmName.SHA256)),
        });
    }

    /// <summary>Cuerpo entero, o null si pasa del límite.</summary>
    private static byte[]? ReadBody(HttpListenerRequest request, long limit)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = request.InputStream.Read(buffer)) > 0)
        {
            ms.Write(buffer, 0, n);
            if (ms.Length > limit) return null;
        }
        return ms.ToArray();
    }

    private static void Error(HttpListenerContext ctx, int status, string error, string mensaje) =>
        Reply(ctx, status, new Dictionary<string, string> { ["error"] = error, ["mensaje"] = mensaje });

    private static void Reply<T>(HttpListenerContext ctx, int status, T body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonDefaults.Options);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
