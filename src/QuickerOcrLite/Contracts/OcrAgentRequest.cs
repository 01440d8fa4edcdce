/*
 * One parsed agent request: Command picks the job and the remaining fields carry its image, model
 * folders and options.
 */
namespace QuickerOcrLite.Contracts;

internal sealed class OcrAgentRequest
{
    public int Version { get; init; }
    /// <summary>ping, exit, use_models, text (or empty), detect, table, cutout.</summary>
    public string? Command { get; init; }
    public string? FilePath { get; init; }
    public string? Base64 { get; init; }
    public string? ModelsDir { get; init; }
    public string? TableModelsDir { get; init; }
    public bool? EnableOrientationDetection { get; init; }
    public bool ReturnTextElements { get; init; }
}
