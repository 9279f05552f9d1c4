using System.Net;
using System.Net.Sockets;
using System.Text;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Reporting;
using CalraRex.Scanner.Core.Update;
using CalraRex.Scanner.Stubs;
using Xunit;

namespace CalraRex.Scanner.Tests;

public class BackendTests
{
    private static readonly ToolInfo Tool = new("1.0.0", "");

    /// <summary>Un puerto de 127.0.0.1 libre en este momento.</summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static StandInBackend Backend(TestWorld world, string? code = null, string? rulesFile = null)
    {
        var backend = new StandInBackend(FreePort(), code is null ? [] : [code], rulesFile, null, null, Path.Combine(world.Root, "recibidos"));
        backend.Start();
        return backend;
    }

    /// <summary>Responde siempre lo mismo; cuenta las peticiones que le llegan.</summary>
    private sealed class FixedHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private static ApiClient Client(FixedHandler handler) => new(new Uri("https://api.example/"), "1.0.0", handler);

    [Fact]
    public void Review_session_uploads_the_signed_report_and_a_spent_code_is_refused()
    {
        using var world = new TestWorld();
        world.AddVersion(intact: false);
        using var backend = Backend(world, code: "SC-AB12-CD34");

        var (code, output) = world.RunProgram("--api", backend.Address, "--codigo", "sc-ab12-cd34", "--salida", Path.Combine(world.Root, "a.json"));
        var (again, againOutput) = world.RunProgram("--api", backend.Address, "--codigo", "SC-AB12-CD34");

        Assert.Equal(0, code);
        Assert.Contains("Estado en el servidor: evidencia_modificacion. El servidor confirma que coincide con el tuyo.", output);
        Assert.Single(Directory.GetFiles(Path.Combine(world.Root, "recibidos")));
        Assert.Equal(1, again);
        Assert.Contains("Código de revisión no válido o ya usado.", againOutput);
        Assert.DoesNotContain("Resultado:", againOutput);
    }

    [Fact]
    public async Task Newer_signed_rules_are_cached_and_used_by_the_next_load()
    {
        using var world = new TestWorld();
        var packFile = Path.Combine(world.Root, "reglas.json");
        File.WriteAllBytes(packFile, RulesTests.SignedPack("1.1.0").Pack);
        using var backend = Backend(world, rulesFile: packFile);
        var cache = Path.Combine(world.Root, "cache");
        var store = new RuleStore(cache, RuleStore.TryCreateVerifier(NullLog.Instance), NullLog.Instance);
        using var api = new ApiClient(new Uri(backend.Address), "1.0.0");

        var updated = await store.TryUpdateAsync(api, store.LoadBest(), CancellationToken.None);

        Assert.Equal("1.1.0", updated?.Pack.Version);
        var next = new RuleStore(cache, RuleStore.TryCreateVerifier(NullLog.Instance), NullLog.Instance).LoadBest();
        Assert.Equal(("1.1.0", "downloaded"), (next.Pack.Version, next.Source));
    }

    [Fact]
    public async Task Rules_whose_signature_does_not_verify_are_refused()
    {
        using var world = new TestWorld();
        var (pack, signature) = RulesTests.SignedPack("1.1.0");
        signature[0] ^= 0xFF;
        using var api = Client(new FixedHandler(HttpStatusCode.OK,
            $"{{\"version\":\"1.1.0\",\"pack\":\"{Convert.ToBase64String(pack)}\",\"signature\":\"{Convert.ToBase64String(signature)}\"}}"));
        var store = new RuleStore(world.Root, RuleStore.TryCreateVerifier(NullLog.Instance), NullLog.Instance);

        Assert.Null(await store.TryUpdateAsync(api, store.LoadBest(), CancellationToken.None));
        Assert.Equal("1.0.0", store.LoadBest().Pack.Version);
    }

    [Theory]
    [InlineData("https://example.com/nuevo.zip", true)]
    [InlineData("http://example.com/nuevo.zip", false)]
    public async Task Update_check_reports_a_newer_version_only_with_an_https_link(string url, bool reported)
    {
        using var api = Client(new FixedHandler(HttpStatusCode.OK, $"{{\"version\":\"9.0.0\",\"url\":\"{url}\"}}"));

        Assert.Equal(reported, await UpdateChecker.CheckAsync(api, CancellationToken.None) is not null);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", "Código de revisión no válido o ya usado.")]
    [InlineData(HttpStatusCode.Gone, "", "El código de revisión ha caducado. Pide uno nuevo al Staff.")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "<html>", "Error del servidor (503). Inténtalo de nuevo más tarde.")]
    [InlineData(HttpStatusCode.BadRequest, "{\"error\":\"x\",\"mensaje\":\"Mensaje del servidor.\"}", "Mensaje del servidor.")]
    [InlineData(HttpStatusCode.OK, "no es json", "Respuesta no válida del servidor.")]
    [InlineData(HttpStatusCode.OK, "{\"session_id\":\"s\",\"nonce\":\"n\",\"key\":\"AAAA\"}", "Respuesta no válida del servidor.")]
    public async Task Api_errors_become_the_message_shown_to_the_user(HttpStatusCode status, string body, string message)
    {
        using var api = Client(new FixedHandler(status, body));

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.OpenSessionAsync("SC-AB12-CD34", Tool, CancellationToken.None));

        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public async Task Api_refuses_an_oversized_report_before_sending_and_reports_an_unreachable_server()
    {
        var handler = new FixedHandler(HttpStatusCode.OK, "{}");
        using var api = Client(handler);
        using var offline = new ApiClient(new Uri($"http://127.0.0.1:{FreePort()}/"), "1.0.0");

        var big = await Assert.ThrowsAsync<ApiException>(() => api.UploadReportAsync(new byte[ApiClient.MaxReportBytes + 1], "s", CancellationToken.None));
        var down = await Assert.ThrowsAsync<ApiException>(() => offline.GetLatestAppAsync(CancellationToken.None));

        Assert.StartsWith("El informe es demasiado grande", big.Message);
        Assert.Equal(0, handler.Requests);
        Assert.StartsWith("No se pudo conectar con CalraRex", down.Message);
    }
}
