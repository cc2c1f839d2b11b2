global using Xunit;
using System.Diagnostics;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CyroNex;
using Steamworks;

namespace CyroNex.Tests;

/// <summary>A new game folder, and the example (the game with the plug-in) run on it as a separate process.</summary>
internal sealed class GameFolder
{
    internal static readonly string Bin = AppContext.BaseDirectory;
    internal string Root { get; } = Directory.CreateTempSubdirectory("cyronex-game-").FullName;
    internal string BepInExDir => Path.Combine(Root, "BepInEx");
    internal string ConfigDir => Path.Combine(BepInExDir, "config");
    internal string ConfigFile => Path.Combine(ConfigDir, "ZallaTra.CyroNex.cfg");
    internal string Log => File.ReadAllText(Path.Combine(BepInExDir, "LogOutput.log"));
    internal string BackupSaves => Path.Combine(BepInExDir, "CyroNex", "BackupSaves");

    /// <summary>Starts the game once so the .cfg file exists, then sets each "Key=value" in it.</summary>
    internal GameFolder Configure(params string[] settings)
    {
        if (!File.Exists(ConfigFile)) Play("quit");
        var text = File.ReadAllText(ConfigFile);
        foreach (var setting in settings)
        {
            var parts = setting.Split('=', 2);
            text = Regex.Replace(text, "^" + parts[0] + " = .*$", parts[0] + " = " + parts[1], RegexOptions.Multiline);
        }
        File.WriteAllText(ConfigFile, text);
        return this;
    }

    /// <summary>Plays the actions, one a line, and returns all the output, read to the end.</summary>
    internal string Play(params string[] actions) => PlayIn(Bin, new[] { Root }, actions);

    internal string PlayIn(string folder, IEnumerable<string> arguments, params string[] actions) =>
        Run(Path.Combine(folder, "CyroNex.Example"), arguments, string.Join("\n", actions) + "\n").Output;

    internal static (int ExitCode, string Output) Run(string program, IEnumerable<string> arguments, string input = "")
    {
        var start = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(output.Wait(TimeSpan.FromSeconds(120)), "the game did not finish: " + program);
        process.WaitForExit();
        return (process.ExitCode, output.Result);
    }

    /// <summary>Waits for a file that a process started in the background writes.</summary>
    internal static string WaitForFile(string path)
    {
        for (var i = 0; i < 300 && !File.Exists(path); i++) Thread.Sleep(50);
        Thread.Sleep(100);
        return File.ReadAllText(path);
    }

    /// <summary>An executable script that records the arguments it gets, one a line, as a Steam client would receive them.</summary>
    internal string RecordingSteam()
    {
        var script = Path.Combine(Root, "steam-recorder");
        File.WriteAllText(script, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > \"$0.args\"\n");
        File.SetUnixFileMode(script, (UnixFileMode)0x1ED);
        return script;
    }

    internal string[] Backups(string kind) => Directory.GetDirectories(Directory.GetDirectories(Path.Combine(BackupSaves, kind)).Single(), "Backup-*").Select(Path.GetFileName).Order().ToArray();
}

/// <summary>
/// The loader's and the game's global state for tests that call the plug-in's code in this process:
/// one game folder, a config file and a capture of the log. Such tests share one collection.
/// </summary>
internal sealed class InProcessHost : ILogListener
{
    internal static readonly InProcessHost Instance = new InProcessHost();
    internal readonly List<string> Lines = new List<string>();
    internal string Root { get; } = Directory.CreateTempSubdirectory("cyronex-host-").FullName;

    InProcessHost()
    {
        Paths.SetGameRootPath(Root);
        SaveSystem.SaveRoot = Path.Combine(Root, "saves");
        SteamRemoteStorage.Root = Path.Combine(Root, "steam-cloud");
        Logger.Listeners.Add(this);
        Configure();
    }

    /// <summary>Binds the plug-in's storage and diagnostics settings (all diagnostics on) from a .cfg file.</summary>
    internal void Configure(string backupMode = "Disabled", string dataDirectory = "")
    {
        var path = Path.Combine(Paths.ConfigPath, "test.cfg");
        File.WriteAllText(path, "[Save Backups]\nBackupMode = " + backupMode + "\n[Storage]\nDataDirectory = " + dataDirectory
            + "\n[Diagnostics]\nSaveDiagnostics = true\nBackupDiagnostics = true\nSessionLogDiagnostics = true\n");
        var config = new ConfigFile(path, new BepInPlugin("test", "CyroNex", "1.1.0"));
        Squirrel.Initialize(new ManualLogSource("CyroNex"), config);
        SaveBackupCoordinator.Initialize(config, message => Lines.Add("STORAGE " + message));
        Lines.Clear();
    }

    public void LogEvent(string sourceName, LogLevel level, object data) { lock (Lines) Lines.Add(data?.ToString()); }
}

[CollectionDefinition("in-process", DisableParallelization = true)]
public sealed class InProcessCollection { }
