/*
 * Maps a save's stable identity to its own backup folder under the backup root's "Characters" or
 * "Worlds" folder. The folder name is a cleaned-up label of the save filename plus the first 12
 * hex digits of a SHA-256 of the identity. A marker file holding the full hash and the Base64
 * identity ties each folder to exactly one identity. An older folder named by the full hash is
 * renamed to the readable name, under its rotation lock, once no transaction state is pending in
 * it. Filesystem links on the path, conflicting folders and mismatched markers are refused with a
 * reason string and no change.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyroNex;

/// <summary>
/// Short readable identity directory names with marker verification and automatic
/// migration of the former UUID-only folders. Keeps legacy fallback paths.
/// </summary>
internal static class BackupIdentityDirectoryService
{
    /// <summary>
    /// The label is cut at 28 characters before trimming. With the dash and the 12-digit hash
    /// suffix, a readable folder name is at most 41 characters long.
    /// </summary>
    private const int LabelLimit = 28;
    private const int HashSuffixLength = 12;
    private const string MarkerFilename = ".CyroNex.identity";
    private const string RotationLockFilename = ".CyroNex.rotation.lock";

    /// <summary>
    /// Returns true with the folder to use. That folder is the readable one, or the former
    /// hash-named one while a transaction in it is still pending. An existing readable folder is
    /// preferred, and having both folders is refused.
    /// </summary>
    internal static bool TryResolve(
        BackupSnapshotKind kind,
        string stableIdentity,
        string saveFilename,
        out string identityDirectory,
        out string failureReason)
    {
        identityDirectory = null;
        failureReason = null;
        if (string.IsNullOrWhiteSpace(stableIdentity)
            || string.IsNullOrWhiteSpace(saveFilename)
            || !SaveBackupCoordinator.TryGetBackupRoot(out var root, out failureReason))
        {
            // The null-coalescing assignment keeps the backup root's own failure reason when that
            // lookup failed, and falls back to the generic text only for blank inputs.
            failureReason ??= "Backup identity is incomplete.";
            return false;
        }

        try
        {
            // The hash is 64 uppercase hex digits. The former folder uses all of them, while the
            // readable name uses the first 12, for example "My-World-" followed by 12 hex digits
            // for the save "My World".
            var hash = ComputeIdentityHash(stableIdentity);
            var typeRoot = Path.GetFullPath(Path.Combine(
                root, kind == BackupSnapshotKind.Character ? "Characters" : "Worlds"));
            var legacyDirectory = Path.Combine(typeRoot, hash);
            var readableDirectory = Path.Combine(
                typeRoot, SafeLabel(saveFilename) + "-" + hash.Substring(0, HashSuffixLength));
            // The marker is built from the full hash and the identity rather than the folder name.
            // Two identities whose hashes share the same 12-digit prefix, under the same label,
            // would therefore meet a mismatching marker instead of sharing a folder.
            var marker = MarkerContents(hash, stableIdentity);

            // Existing ancestors are checked before CreateDirectory, so creation never runs
            // through a linked parent. After creation every level exists, and the stricter check
            // below also rejects missing levels.
            if (!HasNoReparseExistingAncestors(typeRoot))
            {
                failureReason = "Backup destination contains a filesystem link.";
                return false;
            }
            Directory.CreateDirectory(ToIoPath(typeRoot));
            if (!HasNoReparseAncestors(typeRoot))
            {
                failureReason = "Backup destination contains a filesystem link.";
                return false;
            }

            // A plain file at either candidate path would make the Directory.Exists tests below
            // false and lead to a wrong branch, so it is refused up front.
            if (File.Exists(ToIoPath(legacyDirectory)) || File.Exists(ToIoPath(readableDirectory)))
            {
                failureReason = "A backup identity path is occupied by a file.";
                return false;
            }

            var legacyExists = Directory.Exists(ToIoPath(legacyDirectory));
            var readableExists = Directory.Exists(ToIoPath(readableDirectory));
            if (legacyExists && readableExists)
            {
                failureReason = "Both the former identity folder and the readable folder exist. Neither was changed.";
                return false;
            }

            if (readableExists)
            {
                if (!HasNoReparseAncestors(readableDirectory))
                {
                    failureReason = "Readable backup folder is a filesystem link.";
                    return false;
                }
                if (!TryValidateOrInitializeNewFolder(readableDirectory, marker, out failureReason))
                    return false;
                identityDirectory = readableDirectory;
                return true;
            }

            if (legacyExists)
            {
                if (!HasNoReparseAncestors(legacyDirectory))
                {
                    failureReason = "Former backup folder is a filesystem link.";
                    return false;
                }

                // Never move a folder whose mutation state still needs the exact path.
                if (ExistsEither(Path.Combine(legacyDirectory, "Tx"))
                    || ExistsEither(Path.Combine(legacyDirectory, ".CyroNexTransaction")))
                {
                    // The former path is handed back unchanged so pending transaction state is
                    // handled where it was written; the rename is tried again on a later call.
                    identityDirectory = legacyDirectory;
                    Squirrel.Info(SquirrelChannel.Backup,
                        "[ExitBackup] Readable backup folder migration deferred: existing transaction must be handled first.");
                    return true;
                }

                // The writer owns this lock for its complete critical section, so the
                // physical rename cannot discard a backup that was being replaced.
                var lockPath = Path.Combine(legacyDirectory, RotationLockFilename);
                // A lock file that is a link is refused before it is opened, so the open below
                // never goes through a link.
                if (File.Exists(ToIoPath(lockPath))
                    && (File.GetAttributes(ToIoPath(lockPath)) & FileAttributes.ReparsePoint) != 0)
                {
                    failureReason = "Former backup lock is a filesystem link.";
                    return false;
                }
                // FileShare.None makes this open throw an IOException while another handle holds
                // the lock, which surfaces as the "busy or unavailable" reason. The transaction
                // test is repeated under the lock because one may have started before it was
                // acquired.
                using (var migrationLock = new FileStream(
                    ToIoPath(lockPath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    if (ExistsEither(Path.Combine(legacyDirectory, "Tx"))
                        || ExistsEither(Path.Combine(legacyDirectory, ".CyroNexTransaction")))
                    {
                        identityDirectory = legacyDirectory;
                        return true;
                    }
                    // The marker is checked, or written, inside the former folder before the
                    // rename. A folder bound to another identity is therefore never moved, and the
                    // renamed folder already carries its marker.
                    if (!TryValidateOrCreateMarker(legacyDirectory, marker, out failureReason))
                        return false;
                }
                // The lock stream is closed at this point, and the lock file moves with the
                // folder. The readable path is checked again because it may have appeared since
                // the first existence test.
                if (ExistsEither(readableDirectory))
                {
                    failureReason = "Readable backup folder appeared during migration. Former backups were left untouched.";
                    return false;
                }
                Directory.Move(ToIoPath(legacyDirectory), ToIoPath(readableDirectory));
                identityDirectory = readableDirectory;
                Squirrel.Info(SquirrelChannel.Backup,
                    "[ExitBackup] Backup folder migrated to readable name: "
                    + Path.GetFileName(readableDirectory) + ".");
                return true;
            }

            // No folder exists yet, so a new readable folder is created. If the link check fails,
            // failureReason is still null and the ??= assignment supplies the link message. If the
            // marker step fails, its own reason is kept.
            Directory.CreateDirectory(ToIoPath(readableDirectory));
            if (!HasNoReparseAncestors(readableDirectory)
                || !TryValidateOrInitializeNewFolder(readableDirectory, marker, out failureReason))
            {
                failureReason ??= "New backup folder is a filesystem link.";
                return false;
            }
            identityDirectory = readableDirectory;
            return true;
        }
        catch (IOException exception)
        {
            failureReason = "Backup folder is busy or unavailable: " + exception.Message;
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Backup folder access was denied.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup folder path is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup folder path is unsupported.";
        }

        return false;
    }

    /// <summary>
    /// Accepts a folder that already has a marker only if that marker matches. A folder without a
    /// marker is accepted only when it is completely empty, and then it receives a new marker.
    /// </summary>
    private static bool TryValidateOrInitializeNewFolder(
        string directory, string expectedMarker, out string reason)
    {
        reason = null;
        if (File.Exists(ToIoPath(Path.Combine(directory, MarkerFilename))))
            return TryValidateOrCreateMarker(directory, expectedMarker, out reason);

        // A recreated folder is acceptable only before this mod's first marker is
        // written. Once a marker exists, any mismatch is conservatively refused.
        foreach (var _ in Directory.EnumerateFileSystemEntries(ToIoPath(directory)))
        {
            reason = "Readable backup folder has no identity marker and contains unknown data. Nothing was changed.";
            return false;
        }
        // Reached only when the folder has no entries at all, so the marker is the first thing
        // written into it.
        return TryValidateOrCreateMarker(directory, expectedMarker, out reason);
    }

    /// <summary>
    /// Returns true when an existing marker matches exactly, or when a new marker was written. A
    /// marker that is a link, is over 4096 bytes or differs by even one character is refused.
    /// </summary>
    private static bool TryValidateOrCreateMarker(
        string directory, string expected, out string reason)
    {
        reason = null;
        var path = Path.Combine(directory, MarkerFilename);
        if (File.Exists(ToIoPath(path)))
        {
            // The link and size tests come before ReadAllText, so a link or an oversized file is
            // never read.
            if ((File.GetAttributes(ToIoPath(path)) & FileAttributes.ReparsePoint) != 0
                || new FileInfo(ToIoPath(path)).Length > 4096
                || !string.Equals(
                    File.ReadAllText(ToIoPath(path), Encoding.UTF8), expected, StringComparison.Ordinal))
            {
                reason = "Backup identity marker does not match this save. The folder was left untouched.";
                return false;
            }
            return true;
        }

        // The temporary file is written in the parent type folder under a random name and flushed
        // to disk. It is then moved into place, so the identity folder never holds a partly
        // written marker.
        var temp = Path.Combine(
            Path.GetDirectoryName(directory), ".CyroNex-identity-"
            + Guid.NewGuid().ToString("N") + ".tmp");
        using (var stream = new FileStream(
            ToIoPath(temp), FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(expected);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(flushToDisk: true);
        }
        // File.Move does not overwrite an existing file. If a marker appeared in the meantime,
        // this throws an IOException, which TryResolve turns into a failure reason.
        File.Move(ToIoPath(temp), ToIoPath(path));
        return true;
    }

    private static bool ExistsEither(string path)
        => Directory.Exists(ToIoPath(path)) || File.Exists(ToIoPath(path));

    /// <summary>
    /// BitConverter yields dash-separated uppercase pairs. Removing the dashes leaves 64 uppercase
    /// hex characters.
    /// </summary>
    private static string ComputeIdentityHash(string identity)
    {
        using (var sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty);
    }

    /// <summary>
    /// Three newline-terminated lines: a format tag, the hex hash, and the identity encoded as
    /// UTF-8 and then Base64.
    /// </summary>
    private static string MarkerContents(string hash, string identity)
        => "CyroNexIdentityV1\n" + hash + "\n"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(identity)) + "\n";

    /// <summary>
    /// Keeps letters, digits and the characters "-", "_" and ".", turns spaces into "-" and
    /// anything else into "_". For example, "My Save #1.wld" becomes "My-Save-_1.wld". Leading and
    /// trailing separators are trimmed, and an empty result becomes "Save".
    /// </summary>
    private static string SafeLabel(string name)
    {
        var builder = new StringBuilder(LabelLimit);
        foreach (var character in name)
        {
            if (builder.Length >= LabelLimit) break;
            if (char.IsLetterOrDigit(character) || character == '-' || character == '_' || character == '.')
                builder.Append(character);
            else if (character == ' ')
                builder.Append('-');
            else
                builder.Append('_');
        }

        var label = builder.ToString().Trim(' ', '-', '_', '.');
        return label.Length == 0 ? "Save" : label;
    }

    /// <summary>Extends only explicit filesystem calls, not folder names persisted in manifests.</summary>
    private static string ToIoPath(string path)
    {
        var full = Path.GetFullPath(path);
        // Only Windows paths of 240 characters or more get the extended-length prefix. For
        // example, a long "\\server\share\..." path becomes "\\?\UNC\server\share\...", and a long
        // drive path gets "\\?\" in front.
        if (Path.DirectorySeparatorChar != '\\' || full.Length < 240) return full;
        if (!full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\" + full;
        return @"\\?\UNC\" + full.Substring(2);
    }

    /// <summary>
    /// Rejects every missing or junctioned directory on the concrete path so
    /// a retained reference cannot silently redirect old recovery state.
    /// </summary>
    private static bool HasNoReparseAncestors(string directory)
    {
        // Walks from the directory up to the root. GetDirectoryName returns null at the root,
        // which ends the loop. A missing level or any reparse point fails the check.
        var cursor = Path.GetFullPath(directory);
        while (!string.IsNullOrEmpty(cursor))
        {
            if (!Directory.Exists(ToIoPath(cursor))
                || (File.GetAttributes(ToIoPath(cursor)) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            var parent = Path.GetDirectoryName(cursor);
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, cursor, StringComparison.OrdinalIgnoreCase))
                break;
            cursor = parent;
        }
        return true;
    }

    /// <summary>Checks links on paths that may not exist yet.</summary>
    private static bool HasNoReparseExistingAncestors(string directory)
    {
        // Unlike HasNoReparseAncestors, levels that do not exist yet are skipped, and an existing
        // file along the path is tested for the link attribute too.
        var cursor = Path.GetFullPath(directory);
        while (!string.IsNullOrEmpty(cursor))
        {
            if (ExistsEither(cursor)
                && (File.GetAttributes(ToIoPath(cursor)) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            var parent = Path.GetDirectoryName(cursor);
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, cursor, StringComparison.OrdinalIgnoreCase))
                break;
            cursor = parent;
        }
        return true;
    }
}
