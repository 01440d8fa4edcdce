/*
 * Runs the built agent as a child process through AgentProcess and checks its answers to the ping,
 * text, detect, use_models and exit commands, and the ways it shuts itself down. Each test starts
 * its own agent and sends version-4 JSON requests over its pipe. For job commands, the response's
 * Data string is parsed again as a second JSON document. The OCR tests all read one settings
 * screenshot and expect the same two lines of text. The lifetime tests wait for the exit code and
 * then search the agent's log folder for the line it wrote on leaving.
 */
using System.Text.Json;
using Xunit;

namespace QuickerOcrLite.Agent.Tests;

public class AgentJobTests
{
    /// <summary>
    /// Every OCR test here reads this screenshot and expects the text "Settings\nSave Cancel" from
    /// it.
    /// </summary>
    private static readonly string WarmImage = AgentProcess.Fixture("ui-06-small-settings.png");

    [Fact]
    public async Task Ping_answers_pong()
    {
        using var agent = new AgentProcess();
        // For ping, Data is a plain string rather than nested JSON, so it is read with GetString
        // instead of AgentProcess.Data.
        var response = await agent.SendAsync(new { Version = 4, Command = "ping" });
        Assert.True(response.GetProperty("IsSuccess").GetBoolean());
        Assert.Equal("pong", response.GetProperty("Data").GetString());
    }

    [Fact]
    public async Task Text_reads_the_words_from_file_and_base64_with_elements_only_when_asked()
    {
        using var agent = new AgentProcess();
        var fromFile = AgentProcess.Data(await agent.SendAsync(new { Version = 4, Command = "text", FilePath = WarmImage }));
        Assert.Equal("Settings\nSave Cancel", fromFile.GetProperty("Text").GetString());
        // Without ReturnTextElements, a block carries no Elements property at all, not even an
        // empty one.
        Assert.False(fromFile.GetProperty("Blocks")[0].TryGetProperty("Elements", out _));

        var base64 = Convert.ToBase64String(await File.ReadAllBytesAsync(WarmImage));
        // The request names no Command, yet it returns the same text, so the text job runs here.
        var fromBytes = AgentProcess.Data(await agent.SendAsync(new { Version = 4, Base64 = base64, ReturnTextElements = true }));
        Assert.Equal("Settings\nSave Cancel", fromBytes.GetProperty("Text").GetString());
        // Block 1 holds the "Save" word; its first element must be exactly that word.
        var save = fromBytes.GetProperty("Blocks")[1];
        Assert.Equal("Save", save.GetProperty("Elements")[0].GetProperty("Text").GetString());
        // tightened to the word: the block's box lies inside the grey button (24..144 x 120..170)
        Assert.All(save.GetProperty("Points").EnumerateArray(), p => Assert.InRange(p.GetProperty("X").GetInt32(), 24, 144));
    }

    [Fact]
    public async Task Detect_returns_boxes_without_text()
    {
        using var agent = new AgentProcess();
        var data = AgentProcess.Data(await agent.SendAsync(new { Version = 4, Command = "detect", FilePath = WarmImage }));
        var blocks = data.GetProperty("Blocks").EnumerateArray().ToList();
        // Three boxes are expected, each with Text present but empty, since detect does no
        // recognition.
        Assert.Equal(3, blocks.Count);
        Assert.All(blocks, b => Assert.Equal("", b.GetProperty("Text").GetString()));
        // The first box starts above y = 60, near the top of the image.
        Assert.True(blocks[0].GetProperty("Points")[0].GetProperty("Y").GetInt32() < 60);
    }

    [Fact]
    public async Task Use_models_loads_cold_then_cached_and_text_runs_on_it()
    {
        // A fresh temporary copy of the ch models gives this new agent a folder it has not loaded,
        // so the first use_models must be a cold load.
        var copy = Directory.CreateTempSubdirectory("qk-models-").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AgentProcess.OutputDir, "models", "ch")))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }

        using var agent = new AgentProcess();
        var first = AgentProcess.Data(await agent.SendAsync(new { Version = 4, Command = "use_models", ModelsDir = copy }));
        Assert.True(first.GetProperty("ColdLoad").GetBoolean());
        Assert.Equal(2, first.GetProperty("CachedCount").GetInt32());
        // Sending the same folder a second time must be served from the cache, so ColdLoad turns
        // false and the folder stays active.
        var second = AgentProcess.Data(await agent.SendAsync(new { Version = 4, Command = "use_models", ModelsDir = copy }));
        Assert.False(second.GetProperty("ColdLoad").GetBoolean());
        Assert.Equal(copy, second.GetProperty("ActiveModelsDir").GetString());

        // A text request with no Command, sent after the switch, runs on the copied models and
        // must give the same words.
        var text = AgentProcess.Data(await agent.SendAsync(new { Version = 4, FilePath = WarmImage }));
        Assert.Equal("Settings\nSave Cancel", text.GetProperty("Text").GetString());
    }

    [Fact]
    public async Task Exit_ends_the_process_with_zero()
    {
        using var agent = new AgentProcess();
        // The agent answers "bye" before it ends, and then it must exit with code 0.
        Assert.Equal("bye", (await agent.SendAsync(new { Version = 4, Command = "exit" })).GetProperty("Data").GetString());
        Assert.Equal(0, await agent.ExitCodeAsync());
    }

    [Fact]
    public async Task Missing_models_folder_is_reported_to_the_waiting_client()
    {
        // With a models folder that does not exist, the agent still answers the first client with
        // an error naming that path, and then exits with 1.
        using var agent = new AgentProcess("--models", "/nonexistent/models");
        var response = await agent.SendAsync(new { Version = 4, Command = "ping" });
        Assert.False(response.GetProperty("IsSuccess").GetBoolean());
        Assert.Contains("/nonexistent/models", response.GetProperty("Error").GetString());
        Assert.Equal(1, await agent.ExitCodeAsync());
    }

    [Theory]
    [InlineData("Idle timeout, exiting.", "--idle", "1")]
    [InlineData("Host 'no-such-host-process' gone, exiting.", "--watch-host", "no-such-host-process")]
    public async Task Agent_shuts_itself_down(string logLine, params string[] args)
    {
        using var agent = new AgentProcess(args);
        Assert.Equal(0, await agent.ExitCodeAsync());
        Assert.Contains(logLine, agent.Log);
    }

    [Fact]
    public async Task Watched_agent_waits_out_its_idle_time()
    {
        // The agent runs as "dotnet", so the host stays alive; a 1 s host poll must not end a 4 s idle time.
        using var agent = new AgentProcess("--idle", "4", "--watch-host", "dotnet", "--host-poll", "1");
        await agent.SendAsync(new { Version = 4, Command = "ping" });
        // 2.5 s is past two 1 s host polls but under the 4 s idle time, so the agent must still be
        // running; ExitCodeAsync then waits for the idle exit.
        await Task.Delay(2500);
        Assert.False(agent.Process.HasExited);
        Assert.Equal(0, await agent.ExitCodeAsync());
        Assert.Contains("Idle timeout, exiting.", agent.Log);
    }
}
