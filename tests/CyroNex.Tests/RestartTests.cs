/*
 * Tests the full restart and resume cycle. A Save & Restart launches Steam with the game's
 * arguments plus a resume token; a later start carrying that token reads the CyroNex.resume marker
 * and reloads the same character and world. Helpers write markers by hand and start the game with
 * a chosen token, so freshness, token matching and world lookup can be checked on their own. The
 * class shares the steam collection because each run depends on which Steam executable is
 * configured or found.
 */
using System.Text;

namespace CyroNex.Tests;

[Collection("steam")]
public class RestartTests
{
    static string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    /// <summary>Writes the resume marker a Save &amp; Restart leaves, for the world named or with the UID given.</summary>
    static void WriteMarker(GameFolder game, string token, DateTime created, string worldName, string worldUid = "") =>
        File.WriteAllText(Path.Combine(game.ConfigDir, "CyroNex.resume"), "Header=CyroNex.Resume.v1\nResumeToken=" + token
            + "\nCreatedUtcTicks=" + created.Ticks + "\nTargetKind=LocalWorld\nCharacterName=" + B64("Hero") + "\nCharacterFileName=" + B64("Hero")
            + "\nWorldName=" + B64(worldName) + "\nWorldUid=" + B64(worldUid) + "\nRestoreHostedSession=0\nPublicServer=0\nCrossplayServer=0\n");

    /// <summary>
    /// Starts the game from the build folder with only the game root and a resume token as
    /// arguments, so any matching marker decides what happens.
    /// </summary>
    static string Resume(GameFolder game, string token) => game.PlayIn(GameFolder.Bin, new[] { game.Root, "--tordalia-resume=" + token });

    /// <summary>
    /// Reads the .fwl2 metadata by skipping an 8-byte prefix, two strings and an int32, then
    /// returns the int64 that follows.
    /// </summary>
    static long WorldUid(GameFolder game, string world)
    {
        var metadata = Directory.GetFiles(Path.Combine(game.Root, "saves", "worlds", world), "*.fwl2").Single();
        using var reader = new BinaryReader(File.OpenRead(metadata));
        reader.ReadBytes(8);
        reader.ReadString();
        reader.ReadString();
        reader.ReadInt32();
        return reader.ReadInt64();
    }

    [Fact]
    public void SaveAndRestartRelaunchesThroughSteamIntoTheSameCharacterAndPublicCrossplayWorld()
    {
        // Overriding Steam with the steam program in the build folder lets the relaunch actually
        // start the game again.
        var game = new GameFolder().Configure("SteamExecutableOverride=" + Path.Combine(GameFolder.Bin, "steam"), "CountdownSeconds=1");

        var output = game.Play("start Hero Midgard public crossplay", "esc", "click CyroNexRestartButton", "wait 1.5");

        // The launch keeps the game root, adds the older Doorstop switches with the BepInEx
        // preloader path, and ends with a fresh 32-hex-digit resume token.
        Assert.Matches("Steam: launching app -applaunch 892970 " + game.Root + " --doorstop-enable true --doorstop-target "
            + Path.Combine(game.BepInExDir, "core", "BepInEx.Preloader.dll") + " --tordalia-resume=[0-9a-f]{32}\n", output);
        // Split count minus one gives the number of starts: two, before and after the restart,
        // both keeping the public and crossplay options.
        Assert.Equal(2, output.Split("World Midgard started with character Hero (Local, public server, crossplay).").Length - 1);
        Assert.Contains("Restored character profile \"Hero\".", game.Log);
        Assert.False(File.Exists(Path.Combine(game.ConfigDir, "CyroNex.launch")));
        Assert.False(File.Exists(Path.Combine(game.ConfigDir, "CyroNex.resume.active")));
    }

    [Fact]
    public void AFailedHelperIsReportedAtTheNextStartAndItsReportRemoved()
    {
        var game = new GameFolder();
        game.Play("quit");
        var request = Path.Combine(game.ConfigDir, "CyroNex.launch");
        // A Steam path in a missing folder makes the helper exit with 1 and leave an error report
        // beside the request.
        File.WriteAllText(request, "CYRONEX_LAUNCH_V2\nParentProcessId=1\nSteamExecutablePath=" + B64(Path.Combine(game.Root, "gone", "steam")) + "\n");
        Assert.Equal(1, GameFolder.Run(Path.Combine(GameFolder.Bin, "CyroNex.Restarter.exe"), new[] { request }).ExitCode);

        // The next game start must log that report and delete it.
        game.Play("quit");

        Assert.Contains("Previous restart helper reported: System.IO.FileNotFoundException: Steam.exe was not found.", game.Log);
        Assert.False(File.Exists(request + ".error"));
    }

    [Fact]
    public void OnlyAFreshMarkerWithTheSameTokenResumes()
    {
        var game = new GameFolder();
        game.Play("start Hero Midgard", "quit");
        var marker = Path.Combine(game.ConfigDir, "CyroNex.resume");

        // A wrong token leaves the marker in place. A marker 200 seconds old, past the default
        // MaximumResumeAgeSeconds of 180, is discarded without resuming. A fresh marker with the
        // right token resumes the world and is consumed.
        WriteMarker(game, "token", DateTime.UtcNow, "Midgard");
        Assert.DoesNotContain("World Midgard started", Resume(game, "other"));
        Assert.True(File.Exists(marker));

        WriteMarker(game, "token", DateTime.UtcNow.AddSeconds(-200), "Midgard");
        Assert.DoesNotContain("World Midgard started", Resume(game, "token"));
        Assert.False(File.Exists(marker));

        WriteMarker(game, "token", DateTime.UtcNow, "Midgard");
        Assert.Contains("World Midgard started with character Hero", Resume(game, "token"));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void ResumeTakesTheWorldWithTheSameUidBeforeOneWithTheSameNameAndStopsWhenNoneMatches()
    {
        var game = new GameFolder();
        game.Play("start Hero Alpha", "quit");
        game.Play("start Hero Beta", "quit");
        var betaUid = WorldUid(game, "Beta").ToString();

        // The marker names Alpha but carries Beta's UID, and Beta is the world started. When
        // neither UID nor name matches, the game stays at the menu and logs both values.
        WriteMarker(game, "a", DateTime.UtcNow, "Alpha", betaUid);
        Assert.Contains("World Beta started", Resume(game, "a"));
        WriteMarker(game, "c", DateTime.UtcNow, "Nowhere", "1");
        Assert.DoesNotContain("started", Resume(game, "c"));
        Assert.Contains("Saved world could not be resolved; stopping at the menu. Name=\"Nowhere\" UID=\"1\".", game.Log);
    }

    [Fact]
    public void LaunchKeepsTheGamesArgumentsAndReplacesTokenAndLoaderSwitchesWithThisInstallationsOwn()
    {
        var game = new GameFolder();
        var steam = game.RecordingSteam();
        game.Configure("SteamExecutableOverride=" + steam, "CountdownSeconds=1");
        // The incoming arguments mix old loader switches and an old token among the game's own
        // -console and -window.
        var arguments = new[] { game.Root, "-console", "--doorstop-enable", "true", "--tordalia-resume=old", "--doorstop-target", "old.dll", "-window" };
        var preloader = Path.Combine(game.BepInExDir, "core", "BepInEx.Preloader.dll");
        string[] Launch()
        {
            File.Delete(steam + ".args");
            game.PlayIn(GameFolder.Bin, arguments, "start Hero Midgard", "esc", "click CyroNexRestartButton", "wait 1.5");
            return GameFolder.WaitForFile(steam + ".args").Split('\n')[..^1];
        }

        // A .doorstop_version file reading 4.3.0 selects the newer switch names; without the file
        // the older names are used.
        File.WriteAllText(Path.Combine(game.Root, ".doorstop_version"), "4.3.0");
        var modern = Launch();
        File.Delete(Path.Combine(game.Root, ".doorstop_version"));
        var older = Launch();

        var kept = new[] { "-applaunch", "892970", game.Root, "-console", "-window" };
        // The game's own arguments keep their order, the old switches and token are dropped, and
        // this installation's switches and preloader path are appended, with a new token last.
        Assert.Equal(kept.Concat(new[] { "--doorstop-enabled", "true", "--doorstop-target-assembly", preloader }), modern[..^1]);
        Assert.Equal(kept.Concat(new[] { "--doorstop-enable", "true", "--doorstop-target", preloader }), older[..^1]);
        Assert.Matches("^--tordalia-resume=[0-9a-f]{32}$", older[^1]);
    }
}
