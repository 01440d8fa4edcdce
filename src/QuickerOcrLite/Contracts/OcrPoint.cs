namespace QuickerOcrLite.Contracts;

/// <summary>A corner in source image pixels.</summary>
internal sealed record OcrPoint(int X, int Y);
