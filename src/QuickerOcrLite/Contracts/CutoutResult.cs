namespace QuickerOcrLite.Contracts;

internal sealed class CutoutResult
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>The cut-out image: PNG with an alpha channel, base64.</summary>
    public string PngBase64 { get; init; } = string.Empty;
}
