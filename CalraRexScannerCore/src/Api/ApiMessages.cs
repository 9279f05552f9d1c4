/*
 * Defines the request and response shapes exchanged with the server API, and the exception that
 * carries its failures. The DTOs use settable properties. Required strings default to "", so a
 * member missing from the JSON leaves "" rather than null, while optional members are nullable.
 * ApiError reads an error body and is the only type here that fixes its JSON member names
 * explicitly.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalraRex.Scanner.Core.Serialization;

namespace CalraRex.Scanner.Core.Api;

/// <summary>Fallo de la API con mensaje ya formateado para mostrar tal cual.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Status is optional, so a failure with no HTTP status can still carry its display message.
    /// The inner exception is passed to the base for diagnostics.
    /// </summary>
    public ApiException(string userMessage, HttpStatusCode? status = null, Exception? inner = null)
        : base(userMessage, inner)
    {
        Status = status;
    }

    /// <summary>
    /// These standard constructors always leave Status null.
    /// </summary>
    public ApiException() { }
    public ApiException(string message) : base(message) { }
    public ApiException(string message, Exception inner) : base(message, inner) { }

    public HttpStatusCode? Status { get; }
}

public sealed class OpenSessionRequest
{
    public string Code { get; set; } = "";

    public string ToolVersion { get; set; } = "";

    public string ToolBuildSha256 { get; set; } = "";
}

public sealed class OpenSessionResponse
{
    public string SessionId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Key { get; set; } = "";
    public string? ExpiresAt { get; set; }
}

public sealed class UploadResponse
{
    public string ReportId { get; set; } = "";
    public string? ReceivedAt { get; set; }
    public string? ServerStatus { get; set; }
    public bool? MatchesClient { get; set; }
}

public sealed class RulesResponse
{
    public string Version { get; set; } = "";
    public string Pack { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class AppVersionResponse
{
    public string Version { get; set; } = "";
    public string? Sha256 { get; set; }
    public string Url { get; set; } = "";
    public string? Notes { get; set; }
}

/// <summary>
/// The "error" and "mensaje" names are bound explicitly, so they hold whatever naming policy the
/// serializer options apply to the other types.
/// </summary>
internal sealed class ApiError
{
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("mensaje")] public string? Mensaje { get; set; }
}
