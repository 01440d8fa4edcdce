namespace QuickerOcrLite.Contracts;

/// <summary>A recognised line (or, in <see cref="Elements"/>, a word) with its four corners.</summary>
internal sealed class OcrTextBlock
{
    public string Text { get; init; } = string.Empty;
    public float Score { get; init; }
    public OcrPoint[] Points { get; init; } = [];
    /// <summary>Word elements; only when the request asks for them.</summary>
    public List<OcrTextBlock>? Elements { get; init; }
}
