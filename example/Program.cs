// The host's part: loads the plug-in as BepInEx does into the game stand-in, shows the main menu,
// then runs frames while reading the player's actions from standard input, one a line.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Returns 2 when the game folder is missing, counting a first argument that starts with a dash
    /// as missing. Returns 0 once input ends or the game quits.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith("-", StringComparison.Ordinal))
        {
            Console.Error.WriteLine("usage: CyroNex.Example <game folder>   (actions on stdin: start <character> <world> [cloud] [public] [crossplay], esc, keys LeftControl+F8, click <name>, join <player>, wait <seconds>, look, quit)");
            return 2;
        }
        // This must run before the disk log and the plug-ins are created. Both build their paths
        // from the loader root, and reading that root throws while the game folder is unset.
        Paths.SetGameRootPath(args[0]);
        SaveSystem.SaveRoot = System.IO.Path.Combine(Paths.GameRootPath, "saves");
        SteamRemoteStorage.Root = System.IO.Path.Combine(Paths.GameRootPath, "steam-cloud");
        var diskLog = new DiskLogListener();
        BepInEx.Logging.Logger.Listeners.Add(diskLog);

        // Only types that derive from BaseUnityPlugin and carry the BepInPlugin attribute are
        // added; other types in the assembly are left alone.
        var plugins = Assembly.Load("CyroNex").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        var manager = new GameObject("BepInEx_Manager");
        foreach (var plugin in plugins) manager.AddComponent(plugin);
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        Console.WriteLine("Main menu.");
        PlayerLoop.RunFrame();

        string line;
        // Reading stops at end of input or as soon as the player loop has ended.
        while (!PlayerLoop.Ended && (line = Console.ReadLine()) != null)
        {
            Act(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // Two frames, so what one behaviour changed is seen by the others (no update order is promised).
            PlayerLoop.RunFrame();
            PlayerLoop.RunFrame();
        }
        while (!PlayerLoop.Ended && PlayerLoop.HasPendingCoroutines) Frames(0.02);
        Application.Quit();
        // This last frame runs while the log is still open, so lines logged during it reach the
        // file. Once disposed, the listener drops every line.
        PlayerLoop.RunFrame();
        diskLog.Dispose();
        return 0;
    }

    /// <summary>
    /// Always runs at least one frame, even for zero or negative seconds, and sleeps 20 ms before
    /// each one. So wait 1 gives at most about 50 frames.
    /// </summary>
    static void Frames(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do { Thread.Sleep(20); PlayerLoop.RunFrame(); } while (!PlayerLoop.Ended && DateTime.UtcNow < until);
    }

    /// <summary>
    /// A case whose when-guard fails falls through to default. So start before the menu exists or
    /// after a world has started, or join before one has, prints the unknown-or-unavailable
    /// message.
    /// </summary>
    static void Act(string[] words)
    {
        if (words.Length == 0) return;
        switch (words[0])
        {
            case "start" when words.Length >= 3 && FejdStartup.instance != null:
                var menu = FejdStartup.instance;
                // Any word equal to cloud, public or crossplay counts wherever it stands, so a
                // character or world named cloud also selects the cloud.
                var source = words.Contains("cloud") ? FileHelpers.FileSource.Cloud : FileHelpers.FileSource.Local;
                // Profiles are reloaded before their lookup, and worlds by ShowStartGame before
                // theirs, so files saved earlier are found instead of being created again.
                menu.OnStartGame();
                var profile = menu.m_profiles.FirstOrDefault(p => p.GetFilename() == words[1] && p.m_fileSource == source) ?? menu.CreateCharacter(words[1], source);
                menu.SelectCharacter(profile.GetFilename(), source);
                menu.ShowStartGame();
                menu.m_world = menu.m_worlds.FirstOrDefault(w => w.m_worldName == words[2] && w.m_fileSource == source) ?? menu.CreateWorld(words[2], source);
                menu.m_publicServerToggle.isOn = words.Contains("public");
                menu.m_crossplayServerToggle.isOn = words.Contains("crossplay");
                menu.OnWorldStart();
                break;
            case "esc":
                Input.Press(new[] { KeyCode.Escape });
                break;
            case "keys" when words.Length == 2:
                // Key names are matched without regard to case, so leftcontrol+f8 presses
                // LeftControl and F8 together.
                Input.Press(words[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)));
                break;
            case "click" when words.Length == 2:
                // This is null both when no object has that name and when the object found has no
                // Button.
                var button = GameObject.Find(words[1])?.GetComponent<Button>();
                if (button == null) Console.WriteLine("Nothing to click named " + words[1] + ".");
                else button.onClick.Invoke();
                break;
            case "join" when words.Length == 2 && ZNet.instance != null:
                ZNet.instance.AddPeer(words[1]);
                Console.WriteLine(words[1] + " joined.");
                break;
            case "wait" when words.Length == 2:
                // Invariant culture, so a dot is the decimal mark whatever the system locale, as
                // in wait 0.5.
                Frames(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "look":
                Look();
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("Unknown or unavailable action: " + string.Join(" ", words));
                break;
        }
    }

    /// <summary>Prints what is on screen: each active text with the object (or button) that shows it, and each image.</summary>
    static void Look()
    {
        // Objects with no Graphic are skipped. A text is labelled with the name of a Button on it
        // or on a parent, else with its own name, so the menu's quit label prints as Quit: QUIT.
        // Line breaks become " / " so that each object stays on one line.
        var shown = 0;
        foreach (var item in GameObject.Scene().Where(o => o.activeInHierarchy))
        {
            var text = item.GetComponent<TMP_Text>();
            var graphic = item.GetComponent<Graphic>();
            if (graphic == null) continue;
            var owner = text?.GetComponentInParent<Button>(false)?.name ?? item.name;
            Console.WriteLine(text != null ? owner + ": " + text.text.Replace("\n", " / ") : item.name + " [image]");
            shown++;
        }
        // When nothing was printed, the message still names the main menu while it exists.
        if (shown == 0) Console.WriteLine(FejdStartup.instance != null ? "(main menu, nothing else on screen)" : "(nothing on screen)");
    }
}
