/*
 * Exercises Cloud-save exit backups and session log rotation in two ways.
 * CloudAndSessionLogRunTests drives a whole game run through GameFolder: it configures settings,
 * plays scripted commands, then inspects the files and log left behind.
 * CloudAndSessionLogRuleTests calls the validation, capture and rotation methods directly inside
 * the shared in-process host. Each case table pairs inputs with the expected failure text, where
 * null means success, so a new rule is one more row.
 */
using System.Text;
using Steamworks;

namespace CyroNex.Tests;

public class CloudAndSessionLogRunTests
{
    [Fact]
    public void CloudQuitBacksUpTheCloudCharacterAndWorldAndDeletesTheCapture()
    {
        // The cloud keyword on the start command makes the character and world Cloud-sourced, so
        // quitting must capture them from remote storage before backing them up.
        var game = new GameFolder().Configure("BackupMode=Both", "BackupDiagnostics=true");
        game.Play("start Hero Midgard cloud", "quit");

        // Single() requires exactly one character folder. The backed-up file must be
        // byte-identical to the steam-cloud copy, showing the whole Cloud file was read.
        var character = Directory.GetDirectories(Path.Combine(game.BackupSaves, "Characters")).Single();
        Assert.Equal(File.ReadAllBytes(Path.Combine(game.Root, "steam-cloud", "characters", "Hero.fch")), File.ReadAllBytes(Path.Combine(character, "Backup-1", "Files", "Hero.fch")));
        Assert.Equal(new[] { "Backup-1" }, game.Backups("Worlds"));
        Assert.Contains("Character backup committed; source=Cloud", game.Log);
        Assert.Contains("World backup committed; generation=2; source=Cloud", game.Log);
        // The private capture folder under the plugin's data directory must be empty once the quit
        // finishes, so captured copies do not outlive the committed backups.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(game.BepInExDir, "CyroNex", ".CyroNexCloudCapture")));
    }

    [Fact]
    public void SessionLogsMoveDownTheHistoryOneSessionAtATime()
    {
        var game = new GameFolder();
        string Pending() => File.ReadAllText(Path.Combine(game.BepInExDir, "LogOutput-PendingSession.txt"));
        string History(int n) => File.ReadAllText(Path.Combine(game.BepInExDir, "LogOutput-" + n + ".txt"));

        // Each quit moves the previous session's pending copy into LogOutput-1, shifting older
        // history down one number, and writes this session's log as the new pending copy.
        game.Play("quit");
        var first = Pending();
        game.Play("quit");
        // After the second run the first session's pending copy has become history 1.
        Assert.Equal(first, History(1));
        var second = Pending();
        game.Play("quit");

        Assert.NotEqual(first, second);
        // After the third run history 1 holds the second session and history 2 the first: exactly
        // one step per session.
        Assert.Equal((second, first), (History(1), History(2)));
    }

    [Fact]
    public void SessionLogHistoryCanBeSwitchedOffAndAnEmptyPendingCopyIsKept()
    {
        // The pending copy is deleted first, so the check starts with no LogOutput files at all;
        // with history off, two runs must still create none.
        var game = new GameFolder().Configure("BackupSessionLog=false");
        File.Delete(Path.Combine(game.BepInExDir, "LogOutput-PendingSession.txt"));
        game.Play("quit");
        game.Play("quit");
        Assert.Empty(Directory.GetFiles(game.BepInExDir, "LogOutput-*"));

        game.Configure("BackupSessionLog=true");
        // An empty pending copy is refused. The reason is logged and the history is left as it
        // was, so no empty LogOutput-1 appears.
        File.WriteAllText(Path.Combine(game.BepInExDir, "LogOutput-PendingSession.txt"), "");
        game.Play("quit");
        Assert.Contains("Could not advance session log history: The pending session log is empty; log history was kept.", game.Log);
        Assert.False(File.Exists(Path.Combine(game.BepInExDir, "LogOutput-1.txt")));
    }

    [Fact]
    public void EachDiagnosticsSwitchShowsOnlyItsOwnChannel()
    {
        // The five channels are split into two disjoint groups. Each run turns on one group, and
        // every channel's [Squirrel/Channel] prefix must appear exactly when its own switch is on.
        var channels = new[] { "General", "Save", "Backup", "SessionLog", "Restart" };
        foreach (var on in new[] { new[] { "General", "Restart" }, new[] { "Save", "Backup", "SessionLog" } })
        {
            // The /bin/true Steam override and a one-second countdown let a restart actually
            // finish, so Restart channel messages are produced; the world start also reaches the
            // save and backup paths.
            var game = new GameFolder().Configure(on.Select(c => c + "Diagnostics=true").Append("SteamExecutableOverride=/bin/true").Append("CountdownSeconds=1").ToArray());
            game.Play("quit");
            // wait 1.5 outlasts the one-second countdown, so the restart completes within this
            // run.
            game.Play("start Hero Midgard", "esc", "click CyroNexRestartButton", "wait 1.5");
            foreach (var channel in channels) Assert.Equal(on.Contains(channel), game.Log.Contains("[Squirrel/" + channel + "] "));
        }
    }
}

/// <summary>
/// The collection runs these tests one after another against the single configured host instead of
/// starting a game per test.
/// </summary>
[Collection("in-process")]
public class CloudAndSessionLogRuleTests
{
    static readonly InProcessHost Host = InProcessHost.Instance;

    [Fact]
    public void CloudReadIsAcceptedOnlyWhenTheWholeReportedSizeWasRead()
    {
        // Only the first row is a valid read of this 8-byte buffer; every other row changes one
        // input to trigger one reason.
        var data = new byte[8];
        // The rows fix the check order. A blank key fails first. A size of 0, or one above
        // int.MaxValue, is unsupported. A null buffer is rejected next, then a zero read count. A
        // reported size of 9 against 8 bytes is a mismatch, and reading 7 of 8 bytes is
        // incomplete.
        var cases = new (string Key, ulong Size, byte[] Data, int Read, string Reason)[]
        {
            ("k", 8, data, 8, null),
            (" ", 8, data, 8, "Cloud file identity is missing."),
            ("k", 0, data, 8, "Cloud file size is invalid or unsupported."),
            ("k", (ulong)int.MaxValue + 1, data, 8, "Cloud file size is invalid or unsupported."),
            ("k", 8, null, 8, "Cloud provider returned no data."),
            ("k", 8, data, 0, "Cloud provider did not report a successful full read."),
            ("k", 9, data, 8, "Cloud read buffer size does not match the provider's reported file size."),
            ("k", 8, data, 7, "Cloud read was incomplete."),
        };
        foreach (var (key, size, bytes, read, reason) in cases)
        {
            // Success, a null failure and a non-null receipt must always go together.
            Assert.Equal(reason == null, CloudSaveService.TryVerifyCloudRead(key, size, bytes, read, out var receipt, out var failure));
            Assert.Equal(reason, failure);
            Assert.Equal(reason == null, receipt != null);
        }
    }

    [Fact]
    public void CloudWorldListingMustHoldTheGenerationAndStayTheSame()
    {
        // Four generation-3 files of world W plus an unrelated character file, which must not
        // appear in the confirmed list.
        var files = new[] { "worlds/W/_main.3.ok", "worlds/W/_main.3.db2", "worlds/W/_main.3.fwl2", "worlds/W/_main.3.chunks", "characters/x.fch" };
        // The first row shows that a second listing differing only in order and letter case counts
        // as unchanged. A path with .. or a blank entry invalidates a listing. worlds/V matches
        // nothing. Dropping a file between listings is a change. Generation 4 finds none of its
        // required files.
        var cases = new (string Directory, uint Generation, string[] Before, string[] After, string Reason)[]
        {
            ("worlds/W", 3, files, files.Reverse().Select(f => f.ToUpperInvariant()).ToArray(), null),
            ("", 3, files, files, "Cloud world directory is missing."),
            ("worlds/W", 0, files, files, "Expected Cloud world generation is missing."),
            ("worlds/W", 3, files, null, "Cloud file enumeration is incomplete."),
            ("worlds/W", 3, files.Append("worlds/W/../x").ToArray(), files, "Initial Cloud world listing is invalid."),
            ("worlds/W", 3, files, files.Append(" ").ToArray(), "Final Cloud world listing is invalid."),
            ("worlds/V", 3, files, files, "Cloud world contains no matching files."),
            ("worlds/W", 3, files, files[1..], "Cloud world file listing changed during the read operation."),
            ("worlds/W", 4, files, files, "Cloud world is missing a required generation file."),
        };
        foreach (var (directory, generation, before, after, reason) in cases)
        {
            Assert.Equal(reason == null, CloudSaveService.TryConfirmWorldFileListing(directory, generation, before, after, out var confirmed, out var failure));
            Assert.Equal(reason, failure);
            // On success the confirmed list is the four world files sorted case-insensitively.
            if (reason == null) Assert.Equal(files[..4].Order(StringComparer.OrdinalIgnoreCase), confirmed);
        }
    }

    [Fact]
    public void CloudWorldMissingAGenerationFileIsNotCaptured()
    {
        Host.Configure();
        // Saving a Cloud-sourced world through the host writes its generation-1 files to remote
        // storage; deleting the db2 file leaves that generation incomplete.
        var world = new World { m_name = "Gap", m_worldName = "Gap", m_uid = 9, m_fileSource = FileHelpers.FileSource.Cloud };
        world.Save();
        SteamRemoteStorage.FileDelete("worlds/Gap/_main.1.db2");

        Assert.False(CloudExitSnapshotService.TryCaptureWorld(new WorldBackupIdentity(9, "Gap", "Gap"), 1, Guid.NewGuid(), out _, out var capture, out var reason));
        Assert.Equal("Cloud world is missing a required generation file.", reason);
        // Cleanup runs even after the failed capture, on whatever capture path was returned.
        CloudExitSnapshotService.TryCleanupPrivateCapture(capture);
    }

    [Fact]
    public void CaptureCleanupDeletesOnlyFoldersOfItsOwnShapeInItsOwnRoot()
    {
        Host.Configure();
        Assert.True(SaveBackupCoordinator.TryGetDataRoot(out var dataRoot, out _));
        var root = Path.Combine(dataRoot, ".CyroNexCloudCapture");
        string Folder(string parent, string name) => Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
        // A folder counts as a capture only if it sits in the capture root and is named as two
        // 32-hex-digit GUIDs joined by a dash. The same shape outside that root, or another name
        // inside it, must survive cleanup.
        var own = Folder(root, Guid.NewGuid().ToString("N") + "-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(Path.Combine(own, "Hero.fch"), "x");
        var otherName = Folder(root, "not-a-capture");
        var otherRoot = Folder(Host.Root, Guid.NewGuid().ToString("N") + "-" + Guid.NewGuid().ToString("N"));

        foreach (var folder in new[] { own, otherName, otherRoot }) CloudExitSnapshotService.TryCleanupPrivateCapture(folder);

        Assert.Equal((false, true, true), (Directory.Exists(own), Directory.Exists(otherName), Directory.Exists(otherRoot)));
    }

    [Fact]
    public void SessionLogRotationRefusesEmptyLogsAndMovesLegacyNamesOnlyToFreeNames()
    {
        Host.Configure();
        // A fresh temp directory holds numbered history, two legacy-named files and an empty
        // current log.
        var directory = Directory.CreateTempSubdirectory("cyronex-logs-").FullName;
        string In(string name) => Path.Combine(directory, name);
        File.WriteAllText(In("LogOutput-1.txt"), "newer history");
        File.WriteAllText(In("LogOutput-PreviousSession.txt"), "legacy previous");
        File.WriteAllText(In("LogOutput-2SessionsAgo.txt"), "legacy older");
        File.WriteAllText(In("LogOutput.log"), "");

        // With no pending copy there is nothing to promote, so the call returns false.
        // LogOutput-2SessionsAgo is still renamed to LogOutput-2 because that name is free, while
        // LogOutput-PreviousSession stays because LogOutput-1 is taken.
        Assert.False(SessionLogBackup.PromotePending(directory));
        Assert.Equal(("newer history", "legacy previous", "legacy older"), (File.ReadAllText(In("LogOutput-1.txt")), File.ReadAllText(In("LogOutput-PreviousSession.txt")), File.ReadAllText(In("LogOutput-2.txt"))));
        // Saving an empty current log throws and leaves no pending copy behind.
        Assert.Throws<IOException>(() => SessionLogBackup.Save(In("LogOutput.log"), In("LogOutput-PendingSession.txt")));
        Assert.False(File.Exists(In("LogOutput-PendingSession.txt")));

        File.WriteAllText(In("LogOutput-PendingSession.txt"), "");
        // An existing but empty pending copy throws rather than returning false, and both history
        // 1 and the pending file are left untouched.
        Assert.Throws<IOException>(() => SessionLogBackup.PromotePending(directory));
        Assert.Equal(("newer history", ""), (File.ReadAllText(In("LogOutput-1.txt")), File.ReadAllText(In("LogOutput-PendingSession.txt"))));
    }
}
