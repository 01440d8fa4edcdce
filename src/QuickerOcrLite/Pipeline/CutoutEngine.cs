/*
 * Removes an image's background with a single ONNX segmentation model. The picture is stretched to
 * the model's input size, and the predicted mask is rescaled to 0..255 and back to the original
 * size. That mask becomes the alpha channel of the unchanged original pixels, and the result is
 * returned as PNG. LastUsedUtc lets the cache unload an idle engine.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using QuickerOcrLite.Contracts;
using SkiaSharp;

namespace QuickerOcrLite.Pipeline;

/// <summary>Background removal: a segmentation model's mask becomes the alpha of the original pixels.</summary>
internal sealed class CutoutEngine : IDisposable
{
    private const int DefaultSide = 1024;
    private static readonly SKSamplingOptions Linear = new(SKFilterMode.Linear);
    private readonly InferenceSession _session;

    public CutoutEngine(string modelsDir, SessionOptions options)
    {
        // Takes the first .onnx file in sorted order; a missing folder or no model throws
        // FileNotFoundException.
        var model = Directory.Exists(modelsDir) ? Directory.GetFiles(modelsDir, "*.onnx").Order().FirstOrDefault() : null;
        _session = new InferenceSession(model ?? throw new FileNotFoundException($"No cutout model (.onnx) in {modelsDir}."), options);
        ModelsDir = modelsDir;
    }

    public string ModelsDir { get; }
    public DateTime LastUsedUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>Throws when the image cannot be decoded.</summary>
    public CutoutResult Cutout(byte[] bytes)
    {
        // Stamped before decoding, so a request that fails still counts as use.
        LastUsedUtc = DateTime.UtcNow;
        using var bitmap = OcrEngine.Decode(null, bytes);
        var (inputName, meta) = _session.InputMetadata.First();
        // The input is read as NCHW; a dynamic height or width (zero or negative) falls back to
        // 1024.
        int height = meta.Dimensions[2] > 0 ? meta.Dimensions[2] : DefaultSide, width = meta.Dimensions[3] > 0 ? meta.Dimensions[3] : DefaultSide;
        // Stretched without keeping the aspect ratio.
        using var resized = bitmap.Resize(new SKImageInfo(width, height), Linear);
        var input = new DenseTensor<float>([1, 3, height, width]);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var c = resized.GetPixel(x, y);
                // Each channel becomes value/255 - 0.5, so 0 maps to -0.5 and 255 to 0.5.
                input[0, 0, y, x] = c.Red / 255f - 0.5f;
                input[0, 1, y, x] = c.Green / 255f - 0.5f;
                input[0, 2, y, x] = c.Blue / 255f - 0.5f;
            }
        }

        using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(inputName, input)]);
        var output = outputs.First().AsTensor<float>();
        int maskHeight = output.Dimensions[^2], maskWidth = output.Dimensions[^1];
        // Only the first plane of the output is used.
        var mask = output.ToArray().Take(maskHeight * maskWidth).ToArray();
        float min = mask.Min(), range = mask.Max() - min;
        using var small = new SKBitmap(maskWidth, maskHeight);
        for (var i = 0; i < mask.Length; i++)
        {
            // Min-max scaling: for a mask from 0.2 to 0.8, a value of 0.5 gives 127.5, which
            // rounds to 128. A flat mask comes out fully opaque.
            var v = (byte)Math.Round(range > 0 ? (mask[i] - min) / range * 255 : 255);
            // Row-major index: i becomes x = i % width and y = i / width.
            small.SetPixel(i % maskWidth, i / maskWidth, new SKColor(v, v, v));
        }

        using var alpha = small.Resize(new SKImageInfo(bitmap.Width, bitmap.Height), Linear);
        // Unpremultiplied, so setting alpha leaves the colour values as they were.
        using var cut = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                cut.SetPixel(x, y, bitmap.GetPixel(x, y).WithAlpha(alpha.GetPixel(x, y).Red));
            }
        }

        using var png = cut.Encode(SKEncodedImageFormat.Png, 100);
        return new CutoutResult { Width = bitmap.Width, Height = bitmap.Height, PngBase64 = Convert.ToBase64String(png.ToArray()) };
    }

    public void Dispose() => _session.Dispose();
}
