using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

// Runs the helper as its users do, beside the Discord and game stand-ins. The tests of one
// class run one at a time, as the helper's mutex needs.
public class HelperTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own socket directory.
    /// </summary>
    readonly string runtimeDir = Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> started = new();
    /// <summary>
    /// Filled on the output-reading thread and taken on the test thread, so a take can wait for an
    /// activity.
    /// </summary>
    readonly BlockingCollection<JsonNode> activities = new();
    readonly Process game;
    readonly Process helper;

    public HelperTests()
    {
        Start("Discord").OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
                activities.Add(JsonNode.Parse(e.Data)!);
        };
        started[0].BeginOutputReadLine();
        while (!File.Exists(Path.Combine(runtimeDir, "discord-ipc-0")))
            Thread.Sleep(50);
        game = Start("Conquer");
        helper = Start("RPC");
    }

    Process Start(string name)
    {
        // Redirected input keeps the game's input open until a test closes it, and lets Send write
        // to it.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, name)) { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["XDG_RUNTIME_DIR"] = runtimeDir;
        started.Add(Process.Start(info)!);
        return started[^1];
    }

    JsonNode NextActivity()
    {
        Assert.True(activities.TryTake(out var activity, TimeSpan.FromSeconds(10)), "no presence shown");
        return activity!;
    }

    void Send(string line) => game.StandardInput.WriteLine(line);

    [Fact]
    public void StartShowsTheStartingPresence()
    {
        // The helper shows this presence on start, before any game line.
        var activity = NextActivity();
        Assert.Equal("#1 Conquer Private Server", (string?)activity["details"]);
        Assert.Equal("Playing..", (string?)activity["state"]);
        Assert.Equal("100", (string?)activity["assets"]!["small_image"]);
        Assert.Equal("logo", (string?)activity["assets"]!["large_image"]);
        Assert.Equal(2, activity["buttons"]!.AsArray().Count);
    }

    [Fact]
    public void GameLineBecomesThePresence()
    {
        // The starting presence is taken first, so the next take is the presence of the sent line.
        NextActivity();
        Send("Hunting//Map 2//100//");
        var activity = NextActivity();
        Assert.Equal("Hunting", (string?)activity["details"]);
        Assert.Equal("Map 2", (string?)activity["state"]);
        Assert.Equal("100", (string?)activity["assets"]!["small_image"]);
        Assert.Null(activity["assets"]!["small_text"]);
    }

    [Fact]
    public void LineOfAnotherShapeIsIgnored()
    {
        NextActivity();
        Send("Hunting//Map 2");
        Send("Boss//Map 3//100//Guard");
        // "Hunting//Map 2" has two parts, not four, so no presence is shown for it and the next
        // one is Boss.
        Assert.Equal("Boss", (string?)NextActivity()["details"]);
    }

    [Fact]
    public void LineThePresenceRefusesLeavesLaterLinesShown()
    {
        NextActivity();
        Send(new string('a', 200) + "//Map 2//100//");
        Send("Boss//Map 3//100//Guard");
        Assert.Equal("Boss", (string?)NextActivity()["details"]);
    }

    [Fact]
    public void DiscordImageLinkGoesThroughTheProxy()
    {
        NextActivity();
        Send("Boss//Map 3//https://cdn.discordapp.com/attachments/1/2/boss.png//Guard");
        Assert.Equal("https://customrp.xyz/proxy/attachments/1/2/boss.png", (string?)NextActivity()["assets"]!["small_image"]);
    }

    [Fact]
    public void SecondCopyReturnsAtOnce()
    {
        NextActivity();
        // The copy started while the first helper runs should exit within three seconds, leaving
        // the first running.
        Assert.True(Start("RPC").WaitForExit(3000));
        Assert.False(helper.HasExited);
    }

    [Fact]
    public void HelperEndsAfterTheGame()
    {
        NextActivity();
        game.StandardInput.Close();
        Assert.True(helper.WaitForExit(10000));
    }

    public void Dispose()
    {
        foreach (var process in started)
            process.Kill(true);
        Directory.Delete(runtimeDir, true);
    }
}
