/*
 * Covers plugin start-up and the standalone restart helper. Plugin tests play a game, then read
 * the generated config file and the log. Helper tests write a CyroNex.launch request by hand and
 * run CyroNex.Restarter.exe as a child process. They then check its exit code, its .error file and
 * the arguments a recording Steam executable received. The last test calls RestarterSquirrel
 * directly to see which helper log file, if any, receives each line.
 */
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;
using CyroNex.Restarter;

namespace CyroNex.Tests;

public class LoadAndHelperTests
{
    /// <summary>
    /// The helper executable sits in the same build folder the game runs from.
    /// </summary>
    static readonly string Helper = Path.Combine(GameFolder.Bin, "CyroNex.Restarter.exe");

    /// <summary>
    /// Request files carry paths and arguments as UTF-8 Base64, which is the form the helper
    /// decodes.
    /// </summary>
    static string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Runs the Unix true command and waits for it to finish, returning the id of a process that
    /// has already exited, so the helper never waits on a live parent.
    /// </summary>
    static int ExitedProcessId()
    {
        using var process = Process.Start("true");
        process.WaitForExit();
        return process.Id;
    }

    [Fact]
    public void PluginLoadWritesEverySettingWithItsDefaultAndLogsLoaded()
    {
        var game = new GameFolder();
        game.Play("quit");

        var config = File.ReadAllText(game.ConfigFile);
        foreach (var section in new[] { "Restart", "Safety", "Hotkeys", "Compatibility", "Logging", "Diagnostics", "Save Backups", "Storage" })
            Assert.Contains("[" + section + "]", config);
        // The expected default for every setting; changing a default in the plugin means changing
        // it here too.
        var defaults = new Dictionary<string, string>
        {
            ["CountdownSeconds"] = "5", ["AutoResumeLocalWorld"] = "true", ["ResumeHostedSession"] = "true",
            ["AutoReconnectRemoteServer"] = "false", ["RequireNoOtherPlayers"] = "true", ["MaximumResumeAgeSeconds"] = "180",
            ["Restart"] = "F8 + LeftControl", ["SteamExecutableOverride"] = "", ["BackupSessionLog"] = "true",
            ["GeneralDiagnostics"] = "false", ["SaveDiagnostics"] = "false", ["BackupDiagnostics"] = "false",
            ["SessionLogDiagnostics"] = "false", ["RestartDiagnostics"] = "false", ["HelperDiagnostics"] = "false",
            ["GuestReturnDiagnostics"] = "false", ["AuthenticationDiagnostics"] = "false", ["BackupMode"] = "Disabled", ["DataDirectory"] = "",
        };
        // Each entry must follow the BepInEx config layout: a ## description line, a Setting type
        // line, a Default value line, any further # lines, then the key set to that same value.
        foreach (var (key, value) in defaults)
            Assert.Matches("\n## [^\n]+\n# Setting type: [^\n]+\n# Default value: " + Regex.Escape(value) + "\n(#[^\n]*\n)*" + key + " = " + Regex.Escape(value) + "\n", config);
        Assert.Contains("CyroNex 1.1.0 loaded.", game.Log);
        // Every diagnostics switch defaults to false, so no [Squirrel/ channel line may be logged.
        Assert.DoesNotContain("[Squirrel/", game.Log);
    }

    [Fact]
    public void EditedSettingsTakeEffectAtTheNextStartAndTheSaveHooksAreApplied()
    {
        // CountdownSeconds=99 is written back to the file as 30 after the run, while
        // BackupMode=Both and the diagnostics switches make the hook lines below appear.
        var game = new GameFolder().Configure("BackupMode=Both", "BackupDiagnostics=true", "SaveDiagnostics=true", "CountdownSeconds=99");
        game.Play("start Hero Midgard", "quit");

        Assert.Contains("Exit backup receipt hooks installed; BackupMode=Both.", game.Log);
        // The NativeObserver lines show the save hooks saw a character save start and a local
        // world save end.
        Assert.Contains("[NativeObserver] PlayerProfile.SavePlayerToDisk entered", game.Log);
        Assert.Contains("[NativeObserver] SaveSystem.EndSave returned; source=Local", game.Log);
        Assert.Contains("\nCountdownSeconds = 30\n", File.ReadAllText(game.ConfigFile));
    }

    [Fact]
    public void HelperRefusesAMissingOrMalformedRequestAndWritesTheErrorFile()
    {
        var game = new GameFolder();
        Directory.CreateDirectory(game.ConfigDir);
        var request = Path.Combine(game.ConfigDir, "CyroNex.launch");
        // Keys are the expected error text and values the request body; null means no request file
        // exists. A V1 header is unsupported, and V2 bodies without a parent id or with an empty
        // Steam path are refused.
        var bodies = new Dictionary<string, string>
        {
            ["Restart request file was not found."] = null,
            ["Unsupported restart request."] = "CYRONEX_LAUNCH_V1\nParentProcessId=1\nSteamExecutablePath=" + B64("/bin/true") + "\n",
            ["Missing parent process id."] = "CYRONEX_LAUNCH_V2\nSteamExecutablePath=" + B64("/bin/true") + "\n",
            ["Missing Steam executable path."] = "CYRONEX_LAUNCH_V2\nParentProcessId=1\nSteamExecutablePath=\n",
        };
        foreach (var (message, body) in bodies)
        {
            // The previous case's error file is removed so each check reads only this run's
            // message. The null case comes first, before any request file has been written.
            File.Delete(request + ".error");
            if (body != null) File.WriteAllText(request, body);
            Assert.Equal(1, GameFolder.Run(Helper, new[] { request }).ExitCode);
            Assert.Contains(message, File.ReadAllText(request + ".error"));
        }
    }

    [Fact]
    public void HelperLaunchesSteamWithEveryArgumentIntactOnceTheGameHasExited()
    {
        var game = new GameFolder();
        Directory.CreateDirectory(game.ConfigDir);
        var steam = game.RecordingSteam();
        // A leading slash, embedded quotes, a trailing backslash and an empty string test that
        // each argument reaches Steam unchanged.
        var arguments = new[] { "/my game", "say \"hi\"", "C:\\My Mods\\", "", "--tordalia-resume=abc" };
        var request = Path.Combine(game.ConfigDir, "CyroNex.launch");
        File.WriteAllText(request, "CYRONEX_LAUNCH_V2\nParentProcessId=" + ExitedProcessId() + "\nSteamExecutablePath=" + B64(steam)
            + "\nHelperDiagnostics=0\n" + string.Concat(arguments.Select(a => "Argument=" + B64(a) + "\n")));

        Assert.Equal(0, GameFolder.Run(Helper, new[] { request }).ExitCode);

        // The recording executable writes one argument per line; the empty element after the final
        // newline is dropped.
        var received = GameFolder.WaitForFile(steam + ".args").Split('\n')[..^1];
        // Steam must receive -applaunch and 892970 first, then the request's arguments in their
        // original order. The request file must be consumed.
        Assert.Equal(new[] { "-applaunch", "892970" }.Concat(arguments), received);
        Assert.False(File.Exists(request));
    }

    [Fact]
    public void HelperLogGoesToAUsableDataDirectoryElseBesideTheConfigFolderAndOnlyForAConfigRequest()
    {
        var game = new GameFolder();
        var request = Path.Combine(game.ConfigDir, "CyroNex.launch");
        var custom = Path.Combine(game.Root, "data");
        var fallback = Path.Combine(game.BepInExDir, "CyroNex", "CyroNexHelper.log");

        // An absolute data directory receives CyroNexHelper.log.
        RestarterSquirrel.Initialize(request, true, custom);
        RestarterSquirrel.Info("to the data directory");
        Assert.Contains("to the data directory", File.ReadAllText(Path.Combine(custom, "CyroNexHelper.log")));

        // A relative data directory is refused. The refusal is logged, and output falls back to
        // the CyroNex folder under BepInEx, beside the config folder.
        RestarterSquirrel.Initialize(request, true, "relative/data");
        RestarterSquirrel.Info("to the default");
        Assert.Contains("Configured helper log directory was unavailable", File.ReadAllText(fallback));
        Assert.Contains("to the default", File.ReadAllText(fallback));

        // A request outside the config folder with no data directory, and a disabled logger, must
        // each write to neither log.
        RestarterSquirrel.Initialize(Path.Combine(game.Root, "elsewhere", "CyroNex.launch"), true, null);
        RestarterSquirrel.Info("nowhere");
        RestarterSquirrel.Initialize(request, false, custom);
        RestarterSquirrel.Info("disabled");
        Assert.DoesNotContain("nowhere", File.ReadAllText(fallback) + File.ReadAllText(Path.Combine(custom, "CyroNexHelper.log")));
        Assert.DoesNotContain("disabled", File.ReadAllText(fallback) + File.ReadAllText(Path.Combine(custom, "CyroNexHelper.log")));
    }
}
