/*
 * Turns a JsonNode tree into a single deterministic text with no whitespace, and ToBytes encodes
 * that text as UTF-8. Write recurses through the tree: objects emit their keys in ordinal order,
 * arrays keep their element order, and scalars go through WriteValue. Every key and string value
 * is escaped by WriteString. The generic ToBytes first serializes a contract object with
 * JsonDefaults.Options, so its snake_case names and omitted nulls carry into the canonical bytes.
 * A number that cannot be read as an integer throws instead of being written.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalraRex.Scanner.Core.Serialization;

/// <summary>
/// JSON canónico: claves ordenadas por ordinal case-sensitive, sin espacios, enteros sin
/// formato.
///
/// El orden ordinal (por UTF-16 code unit) es determinista entre plataformas, y distinto del
/// orden de Unicode por encima de U+FFFF: ahí conviene evitar caracteres fuera del BMP en
/// cadenas de reglas y detecciones.
/// </summary>
public static class CanonicalJson
{
    /// <summary>
    /// With no BOM, the bytes begin directly with the JSON text; a lone surrogate in a string makes
    /// GetBytes throw rather than substitute a replacement character.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static byte[] ToBytes(JsonNode node) => Utf8.GetBytes(ToText(node));

    public static string ToText(JsonNode node)
    {
        // The capacity of 4096 is only a starting size; the builder grows for larger trees.
        var sb = new StringBuilder(4096);
        Write(sb, node);
        return sb.ToString();
    }

    /// <summary>Serializa un DTO del contrato con las opciones por defecto y canonicaliza.</summary>
    public static byte[] ToBytes<T>(T value) => ToBytes(JsonSerializer.SerializeToNode(value, JsonDefaults.Options)!);

    private static void Write(StringBuilder sb, JsonNode? node)
    {
        switch (node)
        {
            // A property or array slot holding a C# null node is written as the literal null.
            case null:
                sb.Append("null");
                break;
            case JsonObject obj:
                sb.Append('{');
                bool first = true;
                // Ordinal order compares UTF-16 code units, so uppercase sorts first:
                // {"a":1,"B":2} is written as {"B":2,"a":1}.
                foreach (var kv in obj.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    // The first flag places a comma only between pairs, never before the first or
                    // after the last.
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                break;
            case JsonArray arr:
                sb.Append('[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Write(sb, arr[i]);
                }
                sb.Append(']');
                break;
            case JsonValue val:
                WriteValue(sb, val);
                break;
            default:
                throw new InvalidOperationException($"Nodo JSON no soportado: {node.GetType().Name}");
        }
    }

    private static void WriteValue(StringBuilder sb, JsonValue val)
    {
        switch (val.GetValueKind())
        {
            case JsonValueKind.String:
                WriteString(sb, val.GetValue<string>());
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            case JsonValueKind.Null:
                sb.Append("null");
                break;
            case JsonValueKind.Number:
                // The typed attempts run from widest to narrowest signed and unsigned types, and
                // the JsonElement case is a last attempt to read a parsed number as Int64. A value
                // such as 2.5 fails every branch and throws.
                if (val.TryGetValue<long>(out long l)) sb.Append(l.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<int>(out int i)) sb.Append(i.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<ulong>(out ulong ul)) sb.Append(ul.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<uint>(out uint ui)) sb.Append(ui.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<short>(out short s)) sb.Append(s.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<ushort>(out ushort us)) sb.Append(us.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<byte>(out byte by)) sb.Append(by.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<sbyte>(out sbyte sb8)) sb.Append(sb8.ToString(CultureInfo.InvariantCulture));
                else if (val.TryGetValue<JsonElement>(out var element) && element.TryGetInt64(out long big)) sb.Append(big.ToString(CultureInfo.InvariantCulture));
                else throw new InvalidOperationException($"El JSON canónico solo admite números enteros (valor: {val.ToJsonString()})");
                break;
            default:
                throw new InvalidOperationException($"Valor JSON no soportado: {val.GetValueKind()}");
        }
    }

    /// <summary>
    /// Only the quote, the backslash and control characters below U+0020 are escaped; '/' and every
    /// other character pass through unchanged.
    /// </summary>
    internal static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                default:
                    if (c < ' ')
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Los caracteres no ASCII se escriben tal cual, sin \uXXXX.
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
    }
}
