/*
 * Wraps one RapidOcr instance loaded from a models folder and turns its output into contract
 * results. Each entry point decodes through WithImageAsync, so an unreadable image becomes a
 * result with Error set rather than an exception. Each run derives its options from a per-family
 * preset. It then runs detection (with recognition unless only regions are asked for), tightens
 * blocks to their word boxes and orders them into rows with Layout. The static helpers are shared
 * with the table and cutout engines.
 */
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using QuickerOcrLite.Agent;
using QuickerOcrLite.Contracts;
using QuickerOcrLite.Logging;
using RapidOcrNet;
using SkiaSharp;

namespace QuickerOcrLite.Pipeline;

/// <summary>PP-OCR det + cls + rec over one models folder, then box tightening and reading-order layout.</summary>
internal sealed class OcrEngine : IDisposable
{
    /// <summary>
    /// Used when the models folder has no cls.onnx of its own.
    /// </summary>
    private const string BundledClassifier = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";
    private readonly RapidOcr _ocr = new();
    private readonly AgentCliOptions _options;
    /// <summary>
    /// Base options for the model family; each run derives its own copy with a with-expression and
    /// never changes this one.
    /// </summary>
    private readonly RapidOcrOptions _preset;

    public OcrEngine(string modelsDir, AgentCliOptions options)
    {
        _options = options;
        // A folder path containing ppocrv6 in any case, such as models/PPOCRv6-tiny, selects the
        // v6 set and preset; any other path gets the v5 Latin set.
        var v6 = modelsDir.Contains("ppocrv6", StringComparison.OrdinalIgnoreCase);
        var cls = Path.Combine(modelsDir, "cls.onnx");
        // PP-OCRv6 sets ship no classifier: fall back to the package's bundled one beside the binary.
        var set = (v6 ? RapidOcrModelSet.PPOCRv6Tiny : RapidOcrModelSet.PPOCRv5Latin) with
        {
            DetModelPath = Path.Combine(modelsDir, "det.onnx"),
            ClsModelPath = File.Exists(cls) ? cls : Path.Combine(AppContext.BaseDirectory, "models", "v5", BundledClassifier),
            RecModelPath = Path.Combine(modelsDir, "rec.onnx"),
            KeysPath = Path.Combine(modelsDir, "dict.txt"),
        };
        // All four files are checked before loading, so a partial folder fails by naming the first
        // missing file.
        foreach (var file in new[] { set.DetModelPath, set.ClsModelPath, set.RecModelPath, set.KeysPath })
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException($"Model file missing: {file}", file);
            }
        }

        _preset = v6 ? RapidOcrOptions.PPOCRv6 : RapidOcrOptions.Default;
        // DirectML follows the options here, and the chosen provider is kept only for SessionInfo.
        using var session = CreateSessionOptions(options, false, out var provider);
        _ocr.InitModels(set, session);
        SessionInfo = $"{provider} {(v6 ? "PP-OCRv6" : "PP-OCRv5")} models={modelsDir}";
    }

    public string SessionInfo { get; }
    /// <summary>
    /// Set only by RecognizeAsync, so each recognising call overwrites them and region detection
    /// leaves them unchanged.
    /// </summary>
    public long LastTightenMilliseconds { get; private set; }
    public long LastLayoutMilliseconds { get; private set; }

    /// <summary>Warm-up run with the configured defaults.</summary>
    public Task<OcrRecognizeResult> RecognizeFileAsync(string path, CancellationToken token) =>
        RunAsync(path, null, bitmap => RecognizeAsync(bitmap, DetectionOptions(bitmap, _options.DoAngle), false, token));

    /// <summary>
    /// Host requests pass no token, so they run to completion.
    /// </summary>
    public Task<OcrRecognizeResult> RecognizeFileAsync(string path, bool doAngle, bool returnTextElements) =>
        RunAsync(path, null, bitmap => RecognizeAsync(bitmap, DetectionOptions(bitmap, doAngle), returnTextElements, CancellationToken.None));

    public Task<OcrRecognizeResult> RecognizeBytesAsync(byte[] bytes, bool doAngle, bool returnTextElements) =>
        RunAsync(null, bytes, bitmap => RecognizeAsync(bitmap, DetectionOptions(bitmap, doAngle), returnTextElements, CancellationToken.None));

    /// <summary>Text boxes only, no recognition.</summary>
    public Task<OcrRecognizeResult> DetectRegionsFileAsync(string path) =>
        RunAsync(path, null, async bitmap =>
        {
            // Angle detection is off here and no text is recognised, so blocks carry only scores
            // and corners, and Text stays empty.
            var boxes = await _ocr.DetectBoxesAsync(bitmap, DetectionOptions(bitmap, false), CancellationToken.None);
            var blocks = boxes.Select(b => new OcrTextBlock { Score = b.Score, Points = ToPoints(b.BoxPoints) }).ToList();
            return new OcrRecognizeResult { IsSuccess = true, Blocks = Layout(blocks).SelectMany(row => row).ToList() };
        });

    /// <summary>OCR for the table job: detection bounded by the table's short and long side settings.</summary>
    internal Task<OcrRecognizeResult> RecognizeTableTextAsync(SKBitmap bitmap, bool doAngle) =>
        RecognizeAsync(bitmap, _preset with
        {
            DoAngle = doAngle,
            ReturnWordBox = true,
            ImgResize = 0,
            LimitSideLen = _options.TableDetectMinSide,
            MaxSideLen = _options.TableDetectMaxSide,
        }, false, CancellationToken.None);

    /// <summary>Decodes a file or bytes; throws <see cref="InvalidDataException"/> naming the image when it cannot.</summary>
    internal static SKBitmap Decode(string? path, byte[]? bytes)
    {
        SKBitmap? bitmap = null;
        try
        {
            bitmap = path is null ? SKBitmap.Decode(bytes) : SKBitmap.Decode(path);
        }
        catch (Exception)
        {
            // reported below
        }

        // A thrown exception and a null bitmap both end here; null bytes give "Cannot decode
        // base64 image (0 bytes).".
        return bitmap ?? throw new InvalidDataException(path is null
            ? $"Cannot decode base64 image ({bytes?.Length ?? 0} bytes)."
            : $"Cannot read or decode image: {path}");
    }

    /// <summary>DirectML on the configured device when asked for (and not forced to CPU), else CPU.</summary>
    internal static SessionOptions CreateSessionOptions(AgentCliOptions options, bool forceCpu, out string provider)
    {
        var session = RapidOcr.GetDefaultSessionOptions();
        provider = "CPU";
        if (!options.UseDirectMl || forceCpu)
        {
            return session;
        }

        // Negative device ids are clamped, so -1 becomes 0.
        var device = Math.Max(0, options.DirectMlDeviceId);
        try
        {
            session.AppendExecutionProvider_DML(device);
            provider = $"DirectML:{device}";
        }
        catch (Exception ex)
        {
            // The session stays CPU-only and provider keeps reporting CPU.
            OcrLog.Warning("Engine", $"DirectML device {device} unavailable, using CPU: {ex.Message}");
        }

        return session;
    }

    internal static OcrPoint[] ToPoints(IEnumerable<SKPointI> points) => points.Select(p => new OcrPoint(p.X, p.Y)).ToArray();

    public void Dispose() => _ocr.Dispose();

    /// <summary>Runs on the decoded image, or answers <paramref name="failed"/> with the error that names it.</summary>
    internal static async Task<T> WithImageAsync<T>(string? path, byte[]? bytes, Func<string, T> failed, Func<SKBitmap, Task<T>> run)
    {
        SKBitmap bitmap;
        try
        {
            bitmap = Decode(path, bytes);
        }
        catch (InvalidDataException ex)
        {
            // Only decode failures become results; anything thrown by run propagates.
            return failed(ex.Message);
        }

        using (bitmap)
        {
            // Awaited inside the using, so the bitmap is disposed only after run has finished with
            // it.
            return await run(bitmap);
        }
    }

    private static Task<OcrRecognizeResult> RunAsync(string? path, byte[]? bytes, Func<SKBitmap, Task<OcrRecognizeResult>> run) =>
        WithImageAsync(path, bytes, error => new OcrRecognizeResult { Error = error }, run);

    /// <summary>Long side capped at LargeImageMaxSide for large images, else at MaxSide.</summary>
    private RapidOcrOptions DetectionOptions(SKBitmap bitmap, bool doAngle)
    {
        // Example with a threshold of 4000: a 5000x3000 image is capped at LargeImageMaxSide, a
        // 3000x2000 one at MaxSide.
        var cap = Math.Max(bitmap.Width, bitmap.Height) > _options.LargeImageThreshold ? _options.LargeImageMaxSide : _options.MaxSide;
        // Presets that resize by ImgResize get the cap there; the others get it as MaxSideLen.
        var sized = _preset.ImgResize > 0 ? _preset with { ImgResize = cap } : _preset with { MaxSideLen = cap };
        // ReturnWordBox is always on; Tighten and the optional elements read each block's
        // WordResults.
        return sized with { DoAngle = doAngle, ReturnWordBox = true };
    }

    private async Task<OcrRecognizeResult> RecognizeAsync(SKBitmap bitmap, RapidOcrOptions options, bool returnTextElements, CancellationToken token)
    {
        var ocr = await _ocr.DetectAsync(bitmap, options, token);
        // Times only the conversion and tightening below, not detection.
        var sw = Stopwatch.StartNew();
        // Blank blocks are dropped and text is trimmed. The score is the mean character score
        // (0.9, 0.8 and 1.0 give 0.9), or else the box score. Requested elements become an empty
        // list when a block has no word results.
        var blocks = ocr.TextBlocks.Where(b => !string.IsNullOrWhiteSpace(b.Text)).Select(b => new OcrTextBlock
        {
            Text = b.Text.Trim(),
            Score = b.CharScores is { Length: > 0 } scores ? scores.Average() : b.BoxScore,
            Points = Tighten(b.BoxPoints, b.WordResults),
            Elements = returnTextElements
                ? (b.WordResults ?? []).Select(w => new OcrTextBlock { Text = w.Text, Score = w.Score, Points = ToPoints(w.BoxPoints) }).ToList()
                : null,
        }).ToList();
        LastTightenMilliseconds = sw.ElapsedMilliseconds;
        sw.Restart();
        var rows = Layout(blocks);
        LastLayoutMilliseconds = sw.ElapsedMilliseconds;
        // Rows [[A, B], [C]] give the text "A B", a newline, then "C", and Blocks lists the blocks
        // in that same order.
        return new OcrRecognizeResult
        {
            IsSuccess = true,
            Text = string.Join("\n", rows.Select(row => string.Join(" ", row.Select(b => b.Text)))),
            Blocks = rows.SelectMany(row => row).ToList(),
        };
    }

    /// <summary>Shrinks a block's box to the union of its word boxes, so it hugs its text.</summary>
    private static OcrPoint[] Tighten(SKPointI[] box, WordBox[]? words)
    {
        if (words is not { Length: > 0 })
        {
            // Without word boxes, the detector's box is kept as it is.
            return ToPoints(box);
        }

        var points = words.SelectMany(w => w.BoxPoints).ToArray();
        // The axis-aligned rectangle around every word corner, clockwise from top-left: words
        // spanning x 10 to 50 and 60 to 90 over y 5 to 20 give (10,5), (90,5), (90,20), (10,20).
        int left = points.Min(p => p.X), top = points.Min(p => p.Y), right = points.Max(p => p.X), bottom = points.Max(p => p.Y);
        return [new(left, top), new(right, top), new(right, bottom), new(left, bottom)];
    }

    /// <summary>Reading order: rows top to bottom (a block joins a row when its centre lies above the row's first bottom), left to right.</summary>
    internal static List<List<OcrTextBlock>> Layout(IEnumerable<OcrTextBlock> blocks)
    {
        var rows = new List<List<OcrTextBlock>>();
        // Sorted by top edge; the sort is stable, so equal tops keep their input order.
        foreach (var block in blocks.OrderBy(b => b.Points.Min(p => p.Y)))
        {
            var centre = block.Points.Average(p => p.Y);
            // Compared only with the bottom of the row's first block: if that block spans y 10 to
            // 30, a block from 15 to 35 (centre 25) joins, and one from 28 to 48 (centre 38)
            // starts a new row.
            if (rows.Count > 0 && centre < rows[^1][0].Points.Max(p => p.Y))
            {
                rows[^1].Add(block);
            }
            else
            {
                rows.Add([block]);
            }
        }

        // Each row is then ordered by its blocks' left edges.
        return rows.Select(row => row.OrderBy(b => b.Points.Min(p => p.X)).ToList()).ToList();
    }
}
