// Stand-in for the game's own classes (global namespace, as the plug-in names them): the main menu,
// the in-game menu, hosting a world, and saving characters and worlds to local files or to the
// Steam cloud stand-in, in the layouts the plug-in's backup code checks. Renders nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class FileHelpers
{
    public enum FileSource { Local = 2, Cloud = 4 }

    /// <summary>Publishes newPath as primaryPath; the former primary is kept as oldPath when asked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReplaceOldFile(string primaryPath, string newPath, string oldPath, bool keepOldFile, FileSource fileSource)
    {
        Delete(fileSource, oldPath);
        var previous = Read(fileSource, primaryPath);
        if (previous != null && keepOldFile) Write(fileSource, oldPath, previous);
        Write(fileSource, primaryPath, Read(fileSource, newPath));
        Delete(fileSource, newPath);
    }

    internal static void Write(FileSource source, string path, byte[] data)
    {
        if (source == FileSource.Cloud) { SteamRemoteStorage.FileWrite(path, data, data.Length); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    internal static byte[] Read(FileSource source, string path)
    {
        if (source != FileSource.Cloud) return File.Exists(path) ? File.ReadAllBytes(path) : null;
        var data = new byte[SteamRemoteStorage.GetFileSize(path)];
        return SteamRemoteStorage.FileExists(path) && SteamRemoteStorage.FileRead(path, data, data.Length) == data.Length ? data : null;
    }

    internal static void Delete(FileSource source, string path)
    {
        if (source == FileSource.Cloud) SteamRemoteStorage.FileDelete(path);
        else if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Paths (local) or keys (cloud) of the files under a folder, at any depth.</summary>
    internal static string[] List(FileSource source, string folder)
    {
        if (source != FileSource.Cloud) return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : Array.Empty<string>();
        var keys = new List<string>();
        for (int i = 0, count = SteamRemoteStorage.GetFileCount(); i < count; i++)
        {
            var key = SteamRemoteStorage.GetFileNameAndSize(i, out _);
            if (key.StartsWith(folder + "/", StringComparison.Ordinal)) keys.Add(key);
        }
        return keys.ToArray();
    }
}

public static class SaveSystem
{
    /// <summary>Where local saves live (<game>/saves), set by the host.</summary>
    public static string SaveRoot { get; set; }
    static uint s_saveNumber;
    static World s_savingWorld;

    public static uint GetSaveNumber() => s_saveNumber;

    public static string GetCharacterPath(FileHelpers.FileSource source, string filename) =>
        source == FileHelpers.FileSource.Cloud ? "characters/" + filename + ".fch" : Path.Combine(SaveRoot, "characters", filename + ".fch");

    internal static uint BeginSave(World world)
    {
        s_savingWorld = world;
        return s_saveNumber = world.LatestGeneration() + 1;
    }

    /// <summary>Completes the generation being saved: writes its .ok marker and drops older generations.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndSave(FileHelpers.FileSource source, bool writeOK)
    {
        var world = s_savingWorld;
        s_savingWorld = null;
        if (world == null || !writeOK) return;
        var directory = World.GetSaveDirectory(source, world.m_worldName);
        var generation = s_saveNumber.ToString();
        FileHelpers.Write(source, directory + "/_main." + generation + ".ok", World.Bytes(w => w.Write(World.FormatVersion)));
        foreach (var file in FileHelpers.List(source, directory))
        {
            var name = Path.GetFileName(file);
            if (!name.StartsWith("_main." + generation + ".", StringComparison.Ordinal) && !name.EndsWith("_" + generation + ".chunk", StringComparison.Ordinal)) FileHelpers.Delete(source, file);
        }
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); }
    public void Write(long value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GenerateHash() => SHA512.HashData(GetArray());
}

public class PlayerProfile
{
    public string m_filename;
    public string m_playerName;
    public long m_playerID;
    public FileHelpers.FileSource m_fileSource;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { m_filename = filename; m_fileSource = fileSource; }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    /// <summary>Writes int32 payload length, payload, int32 64 and the payload's SHA-512, then publishes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SavePlayerToDisk()
    {
        var package = new ZPackage();
        package.Write(m_playerID);
        package.Write(m_playerName);
        var payload = package.GetArray();
        var hash = package.GenerateHash();
        var primary = SaveSystem.GetCharacterPath(m_fileSource, m_filename);
        FileHelpers.Write(m_fileSource, primary + ".new", World.Bytes(w => { w.Write(payload.Length); w.Write(payload); w.Write(hash.Length); w.Write(hash); }));
        FileHelpers.ReplaceOldFile(primary, primary + ".new", primary + ".old", true, m_fileSource);
        return true;
    }

    internal static List<PlayerProfile> LoadAll()
    {
        var profiles = new List<PlayerProfile>();
        foreach (var source in new[] { FileHelpers.FileSource.Local, FileHelpers.FileSource.Cloud })
        {
            var folder = Path.GetDirectoryName(SaveSystem.GetCharacterPath(source, "x")).Replace('\\', '/');
            foreach (var file in FileHelpers.List(source, folder).Where(f => f.EndsWith(".fch", StringComparison.Ordinal)))
            {
                using var reader = new BinaryReader(new MemoryStream(FileHelpers.Read(source, file)));
                var payload = reader.ReadBytes(reader.ReadInt32());
                reader.ReadInt32();
                if (!reader.ReadBytes(64).SequenceEqual(SHA512.HashData(payload))) continue;
                using var fields = new BinaryReader(new MemoryStream(payload));
                profiles.Add(new PlayerProfile(Path.GetFileNameWithoutExtension(file), source) { m_playerID = fields.ReadInt64(), m_playerName = fields.ReadString() });
            }
        }
        return profiles;
    }
}

public class World
{
    internal const int FormatVersion = 42;
    public string m_name;
    public string m_worldName;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource;

    public static string GetSaveDirectory(FileHelpers.FileSource source, string name) =>
        source == FileHelpers.FileSource.Cloud ? "worlds/" + name : Path.Combine(SaveSystem.SaveRoot, "worlds", name);

    internal static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) write(writer);
        return stream.ToArray();
    }

    internal uint LatestGeneration() => FileHelpers.List(m_fileSource, GetSaveDirectory(m_fileSource, m_worldName))
        .Select(Path.GetFileName).Where(n => n.StartsWith("_main.", StringComparison.Ordinal) && n.EndsWith(".ok", StringComparison.Ordinal))
        .Select(n => uint.TryParse(n.Substring(6, n.Length - 9), out var generation) ? generation : 0u).DefaultIfEmpty(0u).Max();

    /// <summary>Writes a new generation: database, metadata, chunk map and its one chunk, then ends the save.</summary>
    internal void Save()
    {
        var generation = SaveSystem.BeginSave(this);
        var stem = GetSaveDirectory(m_fileSource, m_worldName) + "/_main." + generation;
        FileHelpers.Write(m_fileSource, stem + ".db2", Bytes(w => { w.Write(FormatVersion); w.Write(1); }));
        var metadata = Bytes(w => { w.Write(FormatVersion); w.Write(m_name); w.Write(m_name); w.Write(0); w.Write(m_uid); w.Write(2); w.Write(true); });
        FileHelpers.Write(m_fileSource, stem + ".fwl2", Bytes(w => { w.Write(metadata.Length); w.Write(metadata); }));
        FileHelpers.Write(m_fileSource, stem + ".chunks", Bytes(w => { w.Write((short)FormatVersion); w.Write(1); w.Write(1); w.Write((ushort)1); w.Write((byte)1); w.Write(generation); w.Write(1); }));
        FileHelpers.Write(m_fileSource, GetSaveDirectory(m_fileSource, m_worldName) + "/00_01__1_" + generation + ".chunk", Bytes(w => { w.Write((short)FormatVersion); w.Write(1); }));
        SaveSystem.EndSave(m_fileSource, true);
    }

    internal static List<World> LoadAll()
    {
        var worlds = new List<World>();
        foreach (var source in new[] { FileHelpers.FileSource.Local, FileHelpers.FileSource.Cloud })
        {
            var root = Path.GetDirectoryName(GetSaveDirectory(source, "x")).Replace('\\', '/');
            foreach (var name in FileHelpers.List(source, root).Select(f => Path.GetFileName(Path.GetDirectoryName(f))).Distinct().Order(StringComparer.Ordinal))
            {
                var world = new World { m_worldName = name, m_fileSource = source };
                var metadata = FileHelpers.Read(source, GetSaveDirectory(source, name) + "/_main." + world.LatestGeneration() + ".fwl2");
                if (metadata == null) continue;
                using var reader = new BinaryReader(new MemoryStream(metadata, 8, metadata.Length - 8));
                world.m_name = reader.ReadString();
                reader.ReadString();
                reader.ReadInt32();
                world.m_uid = reader.ReadInt64();
                worlds.Add(world);
            }
        }
        return worlds;
    }
}

public class ZNetPeer
{
    public string m_playerName;
}

/// <summary>Which network a hosted world runs on; PlayFab is crossplay.</summary>
public enum OnlineBackendType { Steamworks, PlayFab }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend;
    public static World World => instance?.m_world;
    internal World m_world;
    internal bool m_openServer;
    Thread m_saveThread;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    void Awake() => instance = this;
    /// <summary>
    /// Always true in this stub, unlike the game's ZNet, which reports whether this instance is the
    /// host.
    /// </summary>
    public bool IsServer() => true;
    public static bool IsOpenServer() => instance != null && instance.m_openServer;
    public World GetWorldIfIsHost() => m_world;
    public List<ZNetPeer> GetPeerConnections() => m_peers;
    public void AddPeer(string playerName) => m_peers.Add(new ZNetPeer { m_playerName = playerName });

    /// <summary>Saves the world on a new worker thread and waits for it.</summary>
    internal void SaveWorld()
    {
        m_saveThread = new Thread(SaveWorldThread);
        m_saveThread.Start();
        m_saveThread.Join();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SaveWorldThread() => m_world.Save();
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile m_playerProfile;
    bool m_shuttingDown;

    void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool IsShuttingDown() => m_shuttingDown;

    /// <summary>Saves the character and the hosted world as the game closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnApplicationQuit()
    {
        m_shuttingDown = true;
        m_playerProfile?.SavePlayerToDisk();
        ZNet.instance?.SaveWorld();
        Console.WriteLine("Game saved and closed.");
    }
}

/// <summary>The in-game (Escape) menu: Settings and Quit buttons and the quit dialog.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;
    public Button m_settingsButton;
    public Button m_quitButton;
    public Transform m_quitDialog;

    void Awake()
    {
        instance = this;
        m_root = Ui.Child(transform, "Root");
        m_root.gameObject.SetActive(false);
        var panel = Ui.Child(m_root, "MenuPanel");
        Ui.Child(panel, "ornament").gameObject.AddComponent<Graphic>();
        var buttons = Ui.Child(panel, "Buttons");
        m_settingsButton = Ui.MakeButton(buttons, "Settings", "SETTINGS", () => Console.WriteLine("Settings are not part of this stand-in."));
        m_quitButton = Ui.MakeButton(buttons, "Quit", "QUIT", () => m_quitDialog.gameObject.SetActive(true));
        ((RectTransform)m_settingsButton.transform).anchoredPosition = new Vector2(0f, -60f);
        ((RectTransform)m_quitButton.transform).anchoredPosition = new Vector2(0f, -120f);
        m_quitDialog = Ui.Child(transform, "QuitDialog");
        m_quitDialog.gameObject.SetActive(false);
        Ui.Child(m_quitDialog, "Prompt").gameObject.AddComponent<TMP_Text>().text = "Quit the game?";
        Ui.MakeButton(m_quitDialog, "Yes", "YES", Application.Quit);
        Ui.MakeButton(m_quitDialog, "No", "NO", () => m_quitDialog.gameObject.SetActive(false));
    }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_quitDialog.gameObject.activeSelf) m_quitDialog.gameObject.SetActive(false);
        else m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
    }
}

/// <summary>The main menu: character and world selection, then hosting the chosen world.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public List<PlayerProfile> m_profiles;
    public List<World> m_worlds;
    public World m_world;
    public Toggle m_publicServerToggle;
    public Toggle m_crossplayServerToggle;
    PlayerProfile m_selectedProfile;

    void Awake()
    {
        instance = this;
        m_publicServerToggle = Ui.Child(transform, "Public").gameObject.AddComponent<Toggle>();
        m_crossplayServerToggle = Ui.Child(transform, "Crossplay").gameObject.AddComponent<Toggle>();
    }

    public void OnStartGame() => m_profiles = PlayerProfile.LoadAll();

    public void SelectCharacter(string filename, FileHelpers.FileSource fileSource) =>
        m_selectedProfile = m_profiles.FirstOrDefault(p => p.m_filename == filename && p.m_fileSource == fileSource);

    public void ShowStartGame() => m_worlds = World.LoadAll();

    /// <summary>New character button: creates and saves it.</summary>
    public PlayerProfile CreateCharacter(string name, FileHelpers.FileSource source)
    {
        var profile = new PlayerProfile(name, source) { m_playerName = name, m_playerID = Random.Shared.NextInt64(1, long.MaxValue) };
        profile.SavePlayerToDisk();
        m_profiles.Add(profile);
        return profile;
    }

    /// <summary>New world button: creates and saves it.</summary>
    public World CreateWorld(string name, FileHelpers.FileSource source)
    {
        var world = new World { m_name = name, m_worldName = name, m_uid = Random.Shared.NextInt64(1, long.MaxValue), m_fileSource = source };
        world.Save();
        m_worlds.Add(world);
        return world;
    }

    public void OnWorldStart()
    {
        if (m_selectedProfile == null || m_world == null) throw new InvalidOperationException("Choose a character and a world first.");
        var main = new GameObject("_GameMain");
        main.AddComponent<Game>().m_playerProfile = m_selectedProfile;
        var net = main.AddComponent<ZNet>();
        net.m_world = m_world;
        net.m_openServer = m_publicServerToggle.isOn;
        ZNet.m_onlineBackend = m_crossplayServerToggle.isOn ? OnlineBackendType.PlayFab : OnlineBackendType.Steamworks;
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("Menu").AddComponent<Menu>();
        Console.WriteLine("World " + m_world.m_name + " started with character " + m_selectedProfile.GetName() + " (" + m_world.m_fileSource + (net.m_openServer ? ", public server" : "") + (m_crossplayServerToggle.isOn ? ", crossplay" : "") + ").");
        instance = null;
        Destroy(gameObject);
    }
}

static class Ui
{
    internal static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent);
        return child;
    }

    internal static Button MakeButton(Transform parent, string name, string label, UnityAction onClick)
    {
        var button = Child(parent, name).gameObject.AddComponent<Button>();
        Child(button.transform, "Text").gameObject.AddComponent<TMP_Text>().text = label;
        button.onClick.AddListener(onClick);
        return button;
    }
}
