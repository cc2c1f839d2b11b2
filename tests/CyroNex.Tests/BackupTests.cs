/*
 * Checks exit-time save backups in two ways. BackupRunTests drive a GameFolder through scripted
 * play sessions (start, quit, esc, click, wait) and then inspect the identity folders under
 * BackupSaves, each slot's Files and manifest, and the game log. BackupRuleTests call the backup
 * services directly against the one shared InProcessHost. Because they sit in the "in-process"
 * xUnit collection, they don't run in parallel with each other, and each test configures the host
 * before relying on it. Across these tests Backup-1 holds the newest snapshot.
 */
using System.Security.Cryptography;
using System.Text;
using BepInEx;

namespace CyroNex.Tests;

public class BackupRunTests
{
    /// <summary>
    /// Fingerprints a folder: every file below it is hashed with MD5 in sorted path order, and the
    /// hex digests are joined with commas. Any changed, added or removed file changes the string,
    /// but file names themselves are not hashed.
    /// </summary>
    static string Md5(string folder) => string.Join(",", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order().Select(f => Convert.ToHexString(MD5.HashData(File.ReadAllBytes(f)))));

    [Fact]
    public void QuitBacksUpTheCharacterAndWorldTheGameJustSaved()
    {
        // Configure returns the GameFolder itself, so settings and Play chain; BackupMode=Both
        // backs up a plain quit.
        var game = new GameFolder().Configure("BackupMode=Both", "BackupDiagnostics=true");
        game.Play("start Hero Midgard", "quit");

        var character = Directory.GetDirectories(Path.Combine(game.BackupSaves, "Characters")).Single();
        var world = Directory.GetDirectories(Path.Combine(game.BackupSaves, "Worlds")).Single();
        // An identity folder is named after the save, then a dash and 12 upper-case hex
        // characters; the pattern starts at a '/', so it expects forward-slash paths.
        Assert.Matches("/Hero-[0-9A-F]{12}$", character);
        Assert.Matches("/Midgard-[0-9A-F]{12}$", world);
        Assert.True(File.Exists(Path.Combine(character, "Backup-1", "backup-manifest.txt")));
        // The backed-up character file must be byte-for-byte the file the game just wrote.
        Assert.Equal(File.ReadAllBytes(Path.Combine(game.Root, "saves", "characters", "Hero.fch")), File.ReadAllBytes(Path.Combine(character, "Backup-1", "Files", "Hero.fch")));
        // The world slot holds exactly the five files of save generation 2, the generation the log
        // reports. Ordinal sorting puts "00_01__1_2.chunk" first because '0' (0x30) sorts before
        // '_' (0x5F).
        Assert.Equal(new[] { "00_01__1_2.chunk", "_main.2.chunks", "_main.2.db2", "_main.2.fwl2", "_main.2.ok" },
            Directory.GetFiles(Path.Combine(world, "Backup-1", "Files")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Each identity folder keeps its marker and has no Tx folder left, and the staging folder
        // ends empty, so a finished backup leaves nothing in flight.
        foreach (var identity in new[] { character, world })
        {
            Assert.True(File.Exists(Path.Combine(identity, ".CyroNex.identity")));
            Assert.False(Directory.Exists(Path.Combine(identity, "Tx")));
        }
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(game.BackupSaves, ".CyroNexStaging")));
        Assert.Contains("Character backup committed; source=Local", game.Log);
        Assert.Contains("World backup committed; generation=2; source=Local", game.Log);
    }

    [Fact]
    public void BackupModeDecidesWhetherAQuitOrASaveAndRestartIsBackedUp()
    {
        // Only restarts are backed up here. SteamExecutableOverride=/bin/true points the relaunch
        // at a program that exits at once, and CountdownSeconds=1 lets the 1.5-second wait below
        // outlast the countdown.
        var game = new GameFolder().Configure("BackupMode=TordaliaRestartOnly", "BackupDiagnostics=true", "SteamExecutableOverride=/bin/true", "CountdownSeconds=1");
        game.Play("start Hero Midgard", "quit");
        Assert.Contains("Exit trigger=NormalExit; backup mode excludes this exit.", game.Log);
        // A skipped exit does not even create the backup root.
        Assert.False(Directory.Exists(game.BackupSaves));

        // Escape, a click on CyroNexRestartButton and a 1.5-second wait take the session through
        // the restart countdown.
        game.Play("start Hero Midgard", "esc", "click CyroNexRestartButton", "wait 1.5");
        Assert.Contains("trigger=TordaliaRestart; mode=TordaliaRestartOnly.", game.Log);
        Assert.Equal(new[] { "Backup-1" }, game.Backups("Characters"));
        Assert.Contains("Restart queued.", File.ReadAllText(Path.Combine(game.BepInExDir, "LogOutput-PendingSession.txt")));

        // With backups disabled the hooks are never installed, so neither the install message nor
        // any [ExitBackup] line appears.
        game.Configure("BackupMode=Disabled");
        game.Play("start Hero Midgard", "quit");
        Assert.DoesNotContain("hooks installed", game.Log);
        Assert.DoesNotContain("[ExitBackup]", game.Log);
    }

    [Fact]
    public void ATamperedBackupStopsTheNextRotationAndEveryBackupStaysAsItWas()
    {
        var game = new GameFolder().Configure("BackupMode=NormalExitOnly", "BackupDiagnostics=true");
        // Two sessions fill Backup-1 (newest) and Backup-2.
        game.Play("start Hero Midgard", "quit");
        game.Play("start Hero Midgard", "quit");
        var character = Directory.GetDirectories(Path.Combine(game.BackupSaves, "Characters")).Single();
        var file = Path.Combine(character, "Backup-1", "Files", "Hero.fch");
        var bytes = File.ReadAllBytes(file);
        // Inverting every bit of byte 10 (0x41 would become 0xBE) changes the content but not the
        // length of the newest backup's character file.
        bytes[10] ^= 0xFF;
        File.WriteAllBytes(file, bytes);
        // Both slots are fingerprinted before the third session, so the test can prove the failed
        // rotation touched neither.
        var before = Md5(Path.Combine(character, "Backup-1")) + Md5(Path.Combine(character, "Backup-2"));

        game.Play("start Hero Midgard", "quit");

        // The third rotation verifies the existing Backup-1 before replacing anything, finds the
        // flipped byte and gives up.
        Assert.Contains("Character rotation failed: Replacement preparation failed: Existing Backup-1 failed verification", game.Log);
        Assert.Equal(before, Md5(Path.Combine(character, "Backup-1")) + Md5(Path.Combine(character, "Backup-2")));
        // No Backup-3 appears: the failed rotation neither shifted nor added a slot.
        Assert.Equal(new[] { "Backup-1", "Backup-2" }, game.Backups("Characters"));
    }
}

[Collection("in-process")]
public class BackupRuleTests
{
    static readonly InProcessHost Host = InProcessHost.Instance;

    /// <summary>
    /// Builds a length-prefixed identity: "Hero" gives "Character:4:Hero".
    /// </summary>
    static string Identity(string name) => "Character:" + name.Length + ":" + name;

    [Fact]
    public void FourSessionsKeepThreeVerifiedBackupsNewestFirst()
    {
        var game = new GameFolder().Configure("BackupMode=NormalExitOnly");
        // Four sessions save world generations 2 through 5, since the first session saves
        // generation 2, as the run test above shows.
        for (var session = 0; session < 4; session++) game.Play("start Hero Midgard", "quit");

        // Points the in-process host at this game's data folder before verifying the slots there.
        Host.Configure(dataDirectory: Path.Combine(game.BepInExDir, "CyroNex"));
        var world = Directory.GetDirectories(Path.Combine(game.BackupSaves, "Worlds")).Single();
        // Only three slots are kept, so generation 2, the oldest, has been rotated out.
        Assert.Equal(new[] { "Backup-1", "Backup-2", "Backup-3" }, game.Backups("Worlds"));
        for (var slot = 1; slot <= 3; slot++)
        {
            var folder = Path.Combine(world, "Backup-" + slot);
            // Slot n holds generation 6 - n: Backup-1 has _main.5.ok and Backup-3 has _main.3.ok,
            // newest first.
            Assert.True(File.Exists(Path.Combine(folder, "Files", "_main." + (6 - slot) + ".ok")));
            // The manifest's StableIdentity= line holds the identity as Base64 of its UTF-8 bytes
            // after a 15-character prefix. The decoded identity is passed back, so each folder is
            // checked against its own recorded identity.
            var stable = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadLines(Path.Combine(folder, "backup-manifest.txt")).First(l => l.StartsWith("StableIdentity=")).Substring(15)));
            // The failure reason doubles as the assertion message, so a rejected slot reports why.
            Assert.True(BackupRotationService.TryVerifyBackupFolder(folder, BackupSnapshotKind.World, stable, null, out var failure), failure);
        }
    }

    [Fact]
    public void EachModeBacksUpOnlyItsOwnExits()
    {
        var expected = new Dictionary<string, (bool Quit, bool Restart)>
        {
            ["Disabled"] = (false, false), ["NormalExitOnly"] = (true, false), ["TordaliaRestartOnly"] = (false, true), ["Both"] = (true, true),
        };
        foreach (var (mode, enabled) in expected)
        {
            Host.Configure(mode);
            // Both triggers are compared as one tuple, so a mode that enables the wrong exit
            // fails.
            Assert.Equal(enabled, (SaveBackupCoordinator.IsEnabledFor(SaveBackupTrigger.NormalExit), SaveBackupCoordinator.IsEnabledFor(SaveBackupTrigger.TordaliaRestart)));
        }
    }

    [Fact]
    public void DataDirectoryIsUsedWhenAbsoluteAndWritableElseTheDefaultWithAWarning()
    {
        var custom = Path.Combine(Host.Root, "custom-data");
        Host.Configure(dataDirectory: custom);
        Assert.True(SaveBackupCoordinator.TryGetBackupRoot(out var root, out _));
        // An absolute custom directory is used as given, with BackupSaves beneath it.
        Assert.Equal(Path.Combine(custom, "BackupSaves"), root);

        var fallback = Path.Combine(Paths.BepInExRootPath, "CyroNex");
        // A relative path is rejected with an ArgumentException. The root still resolves, now
        // under the CyroNex folder of the BepInEx root, and a STORAGE warning names both paths.
        Host.Configure(dataDirectory: "relative/data");
        Assert.True(SaveBackupCoordinator.TryGetBackupRoot(out root, out _));
        Assert.Equal(Path.Combine(fallback, "BackupSaves"), root);
        Assert.Contains("STORAGE Custom DataDirectory 'relative/data' is unavailable (ArgumentException: DataDirectory must be an absolute path.). Falling back to '" + fallback + "'.", Host.Lines);
    }

    [Fact]
    public void CharacterFileIsAcceptedOnlyAsACompleteEnvelopeOfTheExpectedSave()
    {
        var payload = Encoding.UTF8.GetBytes("character payload");
        var hash = SHA512.HashData(payload);
        // Lays out a character envelope as BinaryWriter writes it: a little-endian int32 payload
        // length, the payload, an int32 hash length, the digest, and then any extra zero bytes.
        byte[] Envelope(int length, byte[] body, int hashLength, byte[] digest, int extra = 0)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) { writer.Write(length); writer.Write(body); writer.Write(hashLength); writer.Write(digest); writer.Write(new byte[extra]); }
            return stream.ToArray();
        }
        // Same length as the payload but one bit different, so its SHA-512 differs from hash.
        var tampered = (byte[])payload.Clone();
        tampered[0] ^= 1;
        // Each key is the exact failure message expected for its file, and each file breaks one
        // part: a missing expected hash, too few bytes, a zero length, a trailing byte, a 63-byte
        // hash length, or a flipped payload.
        var cases = new Dictionary<string, (byte[] File, byte[] Expected)>
        {
            // The first case is the well-formed envelope and must pass. The 71-byte file is
            // shorter than the 72 bytes that two 4-byte lengths and a 64-byte digest take even
            // with no payload. The last file is whole and self-consistent, so only its comparison
            // with the expected hash fails.
            [""] = (Envelope(payload.Length, payload, 64, hash), hash),
            ["Expected character save hash is unavailable."] = (Envelope(payload.Length, payload, 64, hash), null),
            ["Character file is incomplete."] = (new byte[71], hash),
            ["Character payload length is invalid."] = (Envelope(0, payload, 64, hash), hash),
            ["Character file length does not match its declared contents."] = (Envelope(payload.Length, payload, 64, hash, 1), hash),
            ["Character hash length is invalid."] = (Envelope(payload.Length, payload, 63, hash), hash),
            ["Character file failed its integrity check."] = (Envelope(payload.Length, tampered, 64, hash), hash),
            ["Character file does not match the expected save operation."] = (Envelope(payload.Length, payload, 64, hash), SHA512.HashData(tampered)),
        };
        var path = Path.Combine(Host.Root, "envelope.fch");
        foreach (var (reason, (file, expected)) in cases)
        {
            File.WriteAllBytes(path, file);
            Assert.Equal(reason == "", CharacterSaveBackupService.TryVerifyLocalEnvelope(path, expected, out var failure));
            Assert.Equal(reason, failure ?? "");
        }
        // A relative path is refused with its own message before its content matters.
        CharacterSaveBackupService.TryVerifyLocalEnvelope("envelope.fch", hash, out var relative);
        Assert.Equal("Character source is not a local absolute path.", relative);
    }

    [Fact]
    public void WorldGenerationIsAcceptedOnlyWhenEveryFileOfItIsWhole()
    {
        var world = new World { m_name = "Check", m_worldName = "Check", m_uid = 77, m_fileSource = FileHelpers.FileSource.Local };
        // Saves world Check locally as generation 1, giving the set of files each case copies and
        // damages.
        world.Save();
        var source = World.GetSaveDirectory(FileHelpers.FileSource.Local, "Check");
        var identity = new WorldBackupIdentity(77, "Check", "Check");
        // Each damage breaks one file of generation 1: the chunk is deleted, the completion marker
        // or database is replaced by one 4-byte integer, a byte is appended to the chunk mapping,
        // or the chunk is rewritten with six bytes its mapping doesn't match.
        var cases = new Dictionary<string, Action<string>>
        {
            [""] = _ => { },
            ["World files could not be read consistently."] = dir => File.Delete(Path.Combine(dir, "00_01__1_1.chunk")),
            ["World completion marker has an unexpected version."] = dir => File.WriteAllBytes(Path.Combine(dir, "_main.1.ok"), BitConverter.GetBytes(41)),
            ["World database is incomplete."] = dir => File.WriteAllBytes(Path.Combine(dir, "_main.1.db2"), BitConverter.GetBytes(42)),
            ["World chunk mapping length is invalid."] = dir => File.AppendAllText(Path.Combine(dir, "_main.1.chunks"), "x"),
            ["Referenced world chunk object count does not match its mapping."] = dir => File.WriteAllBytes(Path.Combine(dir, "00_01__1_1.chunk"), new byte[] { 42, 0, 2, 0, 0, 0 }),
        };
        foreach (var (reason, damage) in cases)
        {
            // Each case gets a fresh temporary copy, so one case's damage never reaches the next
            // case or the source.
            var copy = Directory.CreateTempSubdirectory("cyronex-world-").FullName;
            foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            damage(copy);
            Assert.Equal(reason == "", WorldSaveBackupService.TryVerifyLocalGeneration(copy, 1, identity, out var failure));
            Assert.Equal(reason, failure ?? "");
        }
        // Against the undamaged source, a different UID, a different display name, or generation 2
        // (which has no files) each give their own message.
        WorldSaveBackupService.TryVerifyLocalGeneration(source, 1, new WorldBackupIdentity(78, "Check", "Check"), out var otherUid);
        WorldSaveBackupService.TryVerifyLocalGeneration(source, 1, new WorldBackupIdentity(77, "Other", "Check"), out var otherName);
        WorldSaveBackupService.TryVerifyLocalGeneration(source, 2, identity, out var otherGeneration);
        Assert.Equal(("World UID does not match the expected world.", "World display name does not match the expected save.", "World files could not be read consistently."), (otherUid, otherName, otherGeneration));
    }

    [Fact]
    public void CharacterReceiptNeedsOneHashOnePublicationAndAnUnchangedIdentity()
    {
        Host.Configure();
        var profile = new PlayerProfile("Receipt", FileHelpers.FileSource.Local) { m_playerName = "Receipt", m_playerID = 5 };
        profile.SavePlayerToDisk();
        var primary = SaveSystem.GetCharacterPath(FileHelpers.FileSource.Local, "Receipt");
        // The digest is the saved file's last 64 bytes, as in the envelope layout above.
        var hash = File.ReadAllBytes(primary)[^64..];
        // Fills an attempt with how many hashes and publications were seen and where the file
        // went, completes it, and returns the one log line this produces.
        string Complete(int hashes, int publications, string renameTo = null)
        {
            var attempt = NativeLocalCharacterReceiptService.Begin(profile);
            attempt.HashCallCount = hashes;
            attempt.NativeHash = hash;
            attempt.PublicationCount = publications;
            attempt.PublishedPath = primary;
            attempt.NewPath = primary + ".new";
            attempt.OldPath = primary + ".old";
            attempt.PublishedSource = FileHelpers.FileSource.Local;
            // Any rename falls between Begin and Complete, and the name is restored afterwards so
            // later calls start from "Receipt".
            profile.m_playerName = renameTo ?? profile.m_playerName;
            // Clearing the log first lets Single demand exactly one line from Complete.
            Host.Lines.Clear();
            NativeLocalCharacterReceiptService.Complete(attempt, profile, true);
            profile.m_playerName = "Receipt";
            return Host.Lines.Single();
        }

        // Only one hash, one publication and an unchanged name verify; two of either are treated
        // as ambiguous.
        Assert.Contains("Character local primary verified", Complete(1, 1));
        Assert.Contains("Character hash observation was missing or ambiguous", Complete(2, 1));
        Assert.Contains("Character publication was missing or ambiguous", Complete(1, 2));
        Assert.Contains("Character identity changed during save", Complete(1, 1, "Renamed"));
    }

    [Fact]
    public void IdentityFolderIsReadableMigratesAFormerHashFolderAndRefusesAForeignMarker()
    {
        Host.Configure();
        Assert.True(SaveBackupCoordinator.TryGetBackupRoot(out var root, out _));
        var characters = Path.Combine(root, "Characters");
        string Hash(string identity) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        // The marker has three lines: a version tag, the full SHA-256 hex of the identity, and the
        // identity in Base64.
        string Marker(string identity) => "CyroNexIdentityV1\n" + Hash(identity) + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(identity)) + "\n";

        // A new identity gets a readable folder: the display name with its space turned into '-',
        // then the first 12 hex characters of the identity's SHA-256, plus a marker file.
        Assert.True(BackupIdentityDirectoryService.TryResolve(BackupSnapshotKind.Character, Identity("Fresh"), "Fresh Hero", out var fresh, out _));
        Assert.Equal(Path.Combine(characters, "Fresh-Hero-" + Hash(Identity("Fresh"))[..12]), fresh);
        Assert.Equal(Marker(Identity("Fresh")), File.ReadAllText(Path.Combine(fresh, ".CyroNex.identity")));

        // A folder named only by the full hash, with a matching marker, is renamed to the readable
        // form, and its Backup-1 is kept.
        var former = Path.Combine(characters, Hash(Identity("Former")));
        Directory.CreateDirectory(Path.Combine(former, "Backup-1"));
        File.WriteAllText(Path.Combine(former, ".CyroNex.identity"), Marker(Identity("Former")));
        Assert.True(BackupIdentityDirectoryService.TryResolve(BackupSnapshotKind.Character, Identity("Former"), "Former", out var migrated, out _));
        Assert.Equal(Path.Combine(characters, "Former-" + Hash(Identity("Former"))[..12]), migrated);
        Assert.True(Directory.Exists(Path.Combine(migrated, "Backup-1")));
        Assert.False(Directory.Exists(former));

        // Once the hash-named folder exists again beside the readable one, resolution refuses
        // rather than choosing between them.
        Directory.CreateDirectory(Path.Combine(characters, Hash(Identity("Former"))));
        Assert.False(BackupIdentityDirectoryService.TryResolve(BackupSnapshotKind.Character, Identity("Former"), "Former", out _, out var both));
        Assert.Equal("Both the former identity folder and the readable folder exist. Neither was changed.", both);

        // A readable folder whose marker belongs to another identity is refused and left as it is.
        File.WriteAllText(Path.Combine(fresh, ".CyroNex.identity"), Marker(Identity("Other")));
        Assert.False(BackupIdentityDirectoryService.TryResolve(BackupSnapshotKind.Character, Identity("Fresh"), "Fresh Hero", out _, out var foreign));
        Assert.Equal("Backup identity marker does not match this save. The folder was left untouched.", foreign);
    }

    [Fact]
    public void InterruptedRotationIsRolledBackWhenPreparedAndFinishedWhenCommitted()
    {
        Host.Configure();
        var stable = Identity("Journal");
        Assert.True(BackupIdentityDirectoryService.TryResolve(BackupSnapshotKind.Character, stable, "Journal", out var directory, out _));
        var source = Path.Combine(Directory.CreateTempSubdirectory("cyronex-saves-").FullName, "Journal.fch");
        string Backup(int slot) => File.ReadAllText(Path.Combine(directory, "Backup-" + slot, "Files", "Journal.fch"));
        // Writes the content to the source file and stages it as a character snapshot under the
        // operation's id.
        StagedBackupSnapshot Stage(string content, Guid operation)
        {
            File.WriteAllText(source, content);
            Assert.True(BackupRotationService.TryStageLocalSnapshot(source, BackupSnapshotKind.Character, stable, operation, out var staged, out var failure), failure);
            return staged;
        }
        // Runs one rotation by hand under the identity lock and stops early. Without commit it
        // ends after preparing the journal and the replacement copies; with commit it also
        // installs them and marks the journal committed. Leaving the using block releases the
        // lease either way, which leaves an interrupted rotation behind.
        void Interrupt(string content, bool commit)
        {
            var operation = Guid.NewGuid();
            var staged = Stage(content, operation);
            Assert.True(BackupRotationJournal.TryAcquireIdentityLock(directory, out var lease, out _));
            using (lease)
            {
                Assert.True(BackupRotationJournal.TryPrepareTransaction(lease, operation, stable, out _, out _));
                Assert.True(BackupRotationService.TryPrepareReplacementCopies(staged, BackupSnapshotKind.Character, stable, operation, lease, out _));
                if (!commit) return;
                Assert.True(BackupRotationService.TryInstallPreparedReplacementCopies(lease, BackupSnapshotKind.Character, stable, operation, out _));
                Assert.True(BackupRotationJournal.TryMarkCommitted(lease, operation, stable, out _));
            }
        }
        // Takes the lock again and recovers; finalized says whether the interrupted rotation was
        // finished rather than rolled back.
        bool Recover()
        {
            Assert.True(BackupRotationJournal.TryAcquireIdentityLock(directory, out var lease, out _));
            using (lease)
            {
                Assert.True(SaveBackupCoordinator.TryRecoverInterruptedRotation(lease, stable, out var archive, out var finalized, out var failure), failure);
                Assert.NotNull(archive);
                return finalized;
            }
        }
        var first = Guid.NewGuid();
        // One complete rotation first, so Backup-1 holds "one".
        Assert.True(SaveBackupCoordinator.TryCompleteVerifiedStagedRotation(Stage("one", first), BackupSnapshotKind.Character, stable, first, directory, out _, out _));

        Interrupt("two", commit: false);
        // An uncommitted rotation is rolled back, so "two" never reaches a slot.
        Assert.False(Recover());
        Assert.Equal("one", Backup(1));
        Assert.False(Directory.Exists(Path.Combine(directory, "Backup-2")));

        Interrupt("three", commit: true);
        // A committed rotation is finished: "three" becomes Backup-1, "one" shifts to Backup-2,
        // and the Tx journal folder is removed.
        Assert.True(Recover());
        Assert.Equal(("three", "one"), (Backup(1), Backup(2)));
        Assert.False(Directory.Exists(Path.Combine(directory, "Tx")));
    }
}
