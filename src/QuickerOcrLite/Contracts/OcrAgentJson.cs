/*
 * Converts between agent JSON and the contract classes with one shared option set. Property names
 * match case-insensitively when reading, and null properties are left out when writing, so unset
 * optional fields such as Error or Elements do not appear.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuickerOcrLite.Contracts;

internal static class OcrAgentJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Null for text that is not a request object.</summary>
    public static OcrAgentRequest? DeserializeRequest(string json)
    {
        try
        {
            // Malformed JSON yields null rather than an exception, and the literal null also
            // deserializes to null.
            return JsonSerializer.Deserialize<OcrAgentRequest>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string SerializeResponse(OcrAgentResponse response) => JsonSerializer.Serialize(response, Options);
    public static string SerializeUseModelsResult(OcrAgentUseModelsResult result) => JsonSerializer.Serialize(result, Options);
    public static string SerializeRecognizeResult(OcrRecognizeResult result) => JsonSerializer.Serialize(result, Options);
    public static string SerializeTableRecognizeResult(TableRecognizeResult result) => JsonSerializer.Serialize(result, Options);
    public static string SerializeCutoutResult(CutoutResult result) => JsonSerializer.Serialize(result, Options);
}
