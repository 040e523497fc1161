// Job 14: the quota probe, started as the game is: the example as its own process, with or without the QA profile.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class ProbeTests
{
    // Runs the example on a fresh profile whose persistent data folder holds `ready` in qa-ready; `elsewhere`
    // points PINGI_QA_DATA at another folder with the same file. Returns the exit code, the output and the log folder.
    private static (int Code, string Output, string Logs) Run(string[] flags, string ready = "n0nce", bool elsewhere = false)
    {
        var root = Directory.CreateTempSubdirectory("valsafen-probe-").FullName;
        var config = Path.Combine(root, "config");
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var data = elsewhere ? Path.Combine(root, "other") : Application.persistentDataPath;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        var logs = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "qa-ready"), ready);

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(Harness.Folder, "ValsaFen.Example.dll"));
        foreach (var flag in flags) start.ArgumentList.Add(flag);
        start.ArgumentList.Add("-logFile");
        start.ArgumentList.Add(Path.Combine(logs, "log.txt"));
        start.Environment["HOME"] = root;
        start.Environment["XDG_CONFIG_HOME"] = config;
        start.Environment["PINGI_QA_DATA"] = data;
        start.Environment["PINGI_QA_NONCE"] = "n0nce";
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, logs);
    }

    private static void AssertExtracted(string output)
    {
        Assert.Matches(@"Probe PASS: native quota credited (\d+), haul 0 -> \1\.", output);
        Assert.Contains("Probe PASS: native extraction completed and consumed the player.", output);
        Assert.DoesNotContain("Probe FAIL", output);
    }

    [Fact]
    public void Probe_with_audio_monster_and_preview_passes_every_check_and_writes_the_four_previews()
    {
        var (code, output, logs) = Run(new[] { "-pingi-quota-probe", "-pingi-audio-probe", "-pingi-monster-probe", "-pingi-model-preview" });
        Assert.Equal(0, code);
        Assert.Contains("Probe: native spawn at", output);
        Assert.Contains("category Medium, active=True.", output);
        Assert.Contains("Probe PASS: rendered the spawned player model from front and top.", output);
        Assert.Contains("Probe PASS: native grab started the 3D clip", output);
        Assert.Contains("Probe PASS: captured the game view during a native grab.", output);
        Assert.Contains("Probe PASS: native monster 'Stand-in' received the player's investigation position.", output);
        var approach = Regex.Match(output, @"Probe PASS: native monster 'Stand-in' moved (\d+\.\d+)m closer");
        Assert.True(approach.Success && float.Parse(approach.Groups[1].Value) >= 1f);
        AssertExtracted(output);
        foreach (var view in new[] { "preview", "top", "in-game", "in-game-close" })
            Assert.True(new FileInfo(Path.Combine(logs, $"valsafen-0.31.7-{view}.png")).Length > 0, view);
    }

    [Fact]
    public void Edward_probe_grabs_Edward_from_a_Big_volume_and_extracts_it()
    {
        // With the model preview asked for too: Edward has no CD player shell to preview.
        var (code, output, logs) = Run(new[] { "-pingi-quota-probe", "-pingi-edward-probe", "-pingi-model-preview" });
        Assert.Equal(0, code);
        Assert.Contains("category Big, active=True.", output);
        Assert.Contains("Probe PASS: native grab and release of Edward plush.", output);
        AssertExtracted(output);
        foreach (var view in new[] { "edward-flash-in-game", "edward-spotlights-in-game" })
            Assert.True(new FileInfo(Path.Combine(logs, $"valsafen-0.31.7-{view}.png")).Length > 0, view);
    }

    [Fact]
    public void Without_the_QA_profile_the_probe_refuses_and_the_game_runs_on_untouched()
    {
        // PINGI_QA_DATA is not the game's persistent data folder.
        var (code, output, _) = Run(new[] { "-pingi-quota-probe" }, elsewhere: true);
        Assert.Equal(0, code);
        Assert.Contains("The quota probe requires the isolated QA profile.", output);
        Assert.DoesNotContain("] Probe", output);
        // The right folder, but qa-ready does not hold the nonce: refused once the wait runs out.
        (code, output, _) = Run(new[] { "-pingi-quota-probe" }, ready: "stale");
        Assert.Equal(0, code);
        Assert.Contains("The QA isolation check did not pass.", output);
        Assert.DoesNotContain("] Probe", output);
    }
}
