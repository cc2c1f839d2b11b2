/*
 * Checks the in-game menu additions through scripted play. The look command prints what is on
 * screen, so the tests match printed labels for the restart button, its notice, the ornament and
 * the quit dialog. Restart flow tests cover queueing by click or shortcut, cancelling by Escape or
 * a second click, a missing helper, the other-player block, and a countdown that ends with no
 * Steam. CountdownEndTests shares the steam collection so that only one test at a time sees Steam
 * present or absent.
 */
using System.Text.RegularExpressions;

namespace CyroNex.Tests;

public class MenuTests
{
    /// <summary>
    /// Notice shown each time a restart is queued; counting it tells how many times a restart was
    /// queued.
    /// </summary>
    const string Queued = "Restart queued. Press Escape to cancel. / Or click the button again.";

    /// <summary>
    /// Escaping the text makes the regex count literal occurrences.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void RestartButtonAndOrnamentShowBelowQuitOnlyWhileTheMenuIsOpen()
    {
        var output = new GameFolder().Play("look", "start Hero Midgard", "look", "esc", "look", "esc", "look");

        // Nothing is drawn before the menu opens; the Quit entry, restart button and ornament
        // appear only after Escape.
        Assert.StartsWith("Main menu.\n(main menu, nothing else on screen)\nWorld Midgard started with character Hero (Local).\n(nothing on screen)\n", output);
        Assert.Matches("Quit: QUIT\n(.*\n)*CyroNexRestartButton: SAVE & RESTART MODDED\n", output);
        Assert.Contains("CyroNexTopOrnament [image]", output);
        // The look after the menu closes shows nothing again.
        Assert.EndsWith("(nothing on screen)\nGame saved and closed.\n", output);
    }

    [Fact]
    public void ClickOrShortcutWithTheMenuOpenStartsTheCountdownAndEscapeOrASecondClickCancelsIt()
    {
        var game = new GameFolder().Configure("CountdownSeconds=30");
        // The shortcut is pressed before the menu opens and must do nothing. Then a click queues,
        // a second click cancels, the shortcut with the menu open queues again, and Escape cancels
        // that: two queue notices and two cancellations.
        var output = game.Play("start Hero Midgard", "keys LeftControl+F8", "esc", "click CyroNexRestartButton", "look",
            "click CyroNexRestartButton", "look", "keys LeftControl+F8", "look", "esc", "quit");

        // The label reads 30 or 29 depending on whether a second ticked before look ran.
        Assert.Matches("CyroNexRestartButton: CANCEL RESTART \\((30|29)\\)\nCyroNexRestartNotice: " + Regex.Escape(Queued), output);
        Assert.Contains("CyroNexRestartButton: SAVE & RESTART MODDED\nCyroNexRestartNotice: Restart cancelled.", output);
        Assert.Equal(2, Count(output, Queued));
        Assert.Equal(2, Count(game.Log, "Restart cancelled."));
    }

    [Fact]
    public void MissingHelperStopsTheRestartBeforeAnyCountdown()
    {
        var game = new GameFolder();
        var folder = Directory.CreateTempSubdirectory("cyronex-nohelper-").FullName;
        // Copies the plugin files and Harmony, but not the restarter, into a new folder, then sets
        // CyroNex.Example's file mode so the game can be run from there.
        foreach (var file in Directory.GetFiles(GameFolder.Bin, "CyroNex.*").Append(Path.Combine(GameFolder.Bin, "0Harmony.dll")).Where(f => !f.EndsWith("Restarter.exe")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        File.SetUnixFileMode(Path.Combine(folder, "CyroNex.Example"), (UnixFileMode)0x1ED);

        var output = game.PlayIn(folder, new[] { game.Root }, "start Hero Midgard", "esc", "click CyroNexRestartButton", "look");

        // The restart is refused before any countdown, with the notice naming the missing helper.
        Assert.Contains("CyroNexRestartButton: SAVE & RESTART MODDED\nCyroNexRestartNotice: CyroNex.Restarter.exe is missing from the plugin folder.", output);
        Assert.DoesNotContain("Restart queued", game.Log);
    }

    [Fact]
    public void AnotherPlayerBlocksTheRestartUnlessAllowed()
    {
        var game = new GameFolder().Configure("CountdownSeconds=30");
        // The first click queues and the second cancels. After Ann joins, the third click is
        // blocked, so only one queue is logged.
        game.Play("start Hero Midgard", "esc", "click CyroNexRestartButton", "click CyroNexRestartButton", "join Ann", "click CyroNexRestartButton", "quit");
        Assert.Equal(1, Count(game.Log, "Restart queued."));
        Assert.Equal(1, Count(game.Log, "Restart blocked while another player is connected."));

        // Allowing other players lets a click queue even with Ann connected.
        game.Configure("RequireNoOtherPlayers=false");
        game.Play("start Hero Midgard", "esc", "join Ann", "click CyroNexRestartButton", "quit");
        Assert.Contains("Restart queued.", game.Log);
        Assert.DoesNotContain("Restart blocked", game.Log);
    }

    [Fact]
    public void QuitDialogWarnsOfBackupsOnlyWhenAPlainQuitIsBackedUp()
    {
        // Opens the quit dialog, looks at it, then answers No.
        var actions = new[] { "start Hero Midgard", "esc", "click Quit", "look", "click No" };
        var backedUp = new GameFolder().Configure("BackupMode=NormalExitOnly").Play(actions);
        var notBackedUp = new GameFolder().Configure("BackupMode=TordaliaRestartOnly").Play(actions);

        // The wait notice appears under NormalExitOnly, which backs up a plain quit, and not under
        // TordaliaRestartOnly.
        Assert.Contains("Prompt: Quit the game?\nYes: YES\nNo: NO\nCyroNexQuitWaitNotice: CyroNex: Backups may take a moment. / If Valheim seems frozen, please wait.", backedUp);
        Assert.Contains("Prompt: Quit the game?", notBackedUp);
        Assert.DoesNotContain("CyroNexQuitWaitNotice", notBackedUp);
    }
}

/// <summary>Runs that end a countdown with Steam present or absent: one at a time, so no test sees another's Steam.</summary>
[Collection("steam")]
public class CountdownEndTests
{
    [Fact]
    public void CountdownEndingWithoutSteamReportsItAndTheButtonWorksAgain()
    {
        var game = new GameFolder().Configure("CountdownSeconds=1");
        // With no override and no Steam found, the countdown ends in failure and the button
        // returns to its normal label.
        var output = game.Play("start Hero Midgard", "esc", "click CyroNexRestartButton", "wait 1.5", "look", "click CyroNexRestartButton", "look", "esc", "quit");

        Assert.Contains("CyroNexRestartButton: SAVE & RESTART MODDED\nCyroNexRestartNotice: Restart failed: Steam.exe could not be located.", output);
        // Only output after the failure text is searched, so a CANCEL RESTART label there proves
        // the button queued a new restart.
        Assert.Contains("CyroNexRestartButton: CANCEL RESTART (1)\n", output.Substring(output.IndexOf("Restart failed", StringComparison.Ordinal)));
        Assert.EndsWith("Game saved and closed.\n", output);
    }
}

/// <summary>
/// DisableParallelization keeps the steam collection from running alongside any other collection.
/// </summary>
[CollectionDefinition("steam", DisableParallelization = true)]
public sealed class SteamCollection { }
