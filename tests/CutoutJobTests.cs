/*
 * Drives the cutout command with an ONNX model written at test time through OnnxModels. The
 * model's mask is the mean of the three input channels, so bright pixels come out opaque.
 * CutoutAsync sends the circle fixture inline as base64 with a models folder, checks the reported
 * size and decodes the returned PNG. The tests cover transparency, unloading after idle time and
 * reloading on the next use, and the errors the agent answers.
 */
using Onnx;
using SkiaSharp;
using Xunit;
using static QuickerOcrLite.Agent.Tests.OnnxModels;

namespace QuickerOcrLite.Agent.Tests;

public class CutoutJobTests
{
    /// <summary>
    /// The image is read once as base64, because each cutout request carries it inline.
    /// </summary>
    private static readonly string Circle = Convert.ToBase64String(File.ReadAllBytes(AgentProcess.Fixture("cutout-circle.png")));

    /// <summary>A stand-in segmentation model: the mean of the three channels, so the mask follows brightness.</summary>
    private static string CutoutModelsDir() =>
        Write(Path.Combine(Directory.CreateTempSubdirectory("qk-cutout-").FullName, "mask.onnx"), Float("input", 1, 3, 64, 64), [Float("mask", 1, 1, 64, 64)],
        [
            new NodeProto
            {
                // ReduceMean over axis 1 (the channels) with the default keepdims of 1 turns
                // 1x3x64x64 into the declared 1x1x64x64 mask.
                OpType = "ReduceMean", Input = { "input" }, Output = { "mask" },
                Attribute = { new AttributeProto { Name = "axes", Type = AttributeProto.Types.AttributeType.Ints, Ints = { 1 } } },
            },
        ]);

    private static async Task<SKBitmap> CutoutAsync(AgentProcess agent, string modelsDir)
    {
        var data = AgentProcess.Data(await agent.SendAsync(new { Version = 4, Command = "cutout", Base64 = Circle, ModelsDir = modelsDir }));
        // The model works at 64x64, yet the answer must report 96x64, so the mask is brought back
        // to that size.
        Assert.Equal((96, 64), (data.GetProperty("Width").GetInt32(), data.GetProperty("Height").GetInt32()));
        return SKBitmap.Decode(Convert.FromBase64String(data.GetProperty("PngBase64").GetString()!));
    }

    [Fact]
    public async Task Cutout_keeps_the_bright_shape_and_clears_the_ground()
    {
        using var agent = new AgentProcess();
        using var png = await CutoutAsync(agent, CutoutModelsDir());
        Assert.Equal((96, 64), (png.Width, png.Height));
        // The centre pixel at (48, 32) must be nearly opaque and the corner at (4, 4) nearly
        // clear.
        Assert.True(png.GetPixel(48, 32).Alpha > 220);
        Assert.True(png.GetPixel(4, 4).Alpha < 30);
    }

    [Fact]
    public async Task Idle_cutout_engine_is_unloaded_and_reloaded_on_use()
    {
        // The agent runs as "dotnet", so watching that host never ends it, and its 1 s polls wake the loop.
        using var agent = new AgentProcess("--cutout-idle", "1", "--watch-host", "dotnet", "--host-poll", "1");
        // The same folder is used for both requests, so the second load only comes from the idle
        // unload.
        var models = CutoutModelsDir();
        (await CutoutAsync(agent, models)).Dispose();
        // Polls every 200 ms, up to 50 times (about 10 s), for the unload line.
        for (var i = 0; i < 50 && !agent.Log.Contains("cutout engine unloaded after 1s idle"); i++)
        {
            await Task.Delay(200);
        }

        Assert.Contains("cutout engine unloaded after 1s idle", agent.Log);
        (await CutoutAsync(agent, models)).Dispose();
        // Split gives one more piece than there are matches, so 2 means the engine was loaded
        // again after it was unloaded.
        Assert.Equal(2, agent.Log.Split("cutout engine loaded").Length - 1);
    }

    [Fact]
    public async Task Cutout_errors_are_answered()
    {
        using var agent = new AgentProcess();
        async Task<string> Error(string modelsDir, string base64) =>
            (await agent.SendAsync(new { Version = 4, Command = "cutout", Base64 = base64, ModelsDir = modelsDir })).GetProperty("Error").GetString()!;

        // A new empty folder holds no .onnx file.
        Assert.StartsWith("No cutout model (.onnx)", await Error(Directory.CreateTempSubdirectory("qk-cutout-").FullName, Circle));
        // This is valid base64, but its bytes are not an image.
        Assert.StartsWith("Cannot decode base64 image", await Error(CutoutModelsDir(), "AAECAw=="));
    }
}
