using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraRex.Scanner.Core.Serialization;

/// <summary>Opciones de serialización del contrato: claves snake_case, null
/// omitidos. Sin escapado HTML para mantener los acentos tal cual.</summary>
public static class JsonDefaults
{
    /// <summary>
    /// CanonicalJson.ToBytes&lt;T&gt; serializes with these options, so changing naming or null
    /// handling changes the canonical bytes.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create(indented: false);
    public static readonly JsonSerializerOptions Indented = Create(indented: true);

    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,                    // las claves de diccionario se escriben literales
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = indented,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // escribe tal cual, sin \uXXXX de los acentos
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
}
