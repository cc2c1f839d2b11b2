/*
 * Copies a character file or world directory into a new folder under the backup root's
 * ".CyroNexStaging" area, then rotates it into the lease's identity directory as Backup-1. Each
 * copied file is checked for size, write time and SHA-256, and a manifest records its relative
 * path, length and hash. TryStageLocalSnapshot builds the snapshot. TryPrepareReplacementCopies
 * copies the snapshot, Backup-1 and Backup-2 into "Tx/New-1" to "Tx/New-3" after matching the
 * journal transaction. TryInstallPreparedReplacementCopies first runs
 * TryPreflightPreparedInstallation. It then moves each visible Backup-N to "Tx/Old-N" and copies
 * each New-N into place, so history shifts down one slot. The entry points report their expected
 * I/O, access, path, format and hash errors as false with a reason, and reparse points met by the
 * checks are turned into IOException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyroNex;

internal static class BackupRotationService
{
    /// <summary>
    /// Each CopyVerifiedFile call allocates a 128 KiB (131072-byte) buffer and reads the source in
    /// chunks of at most that size.
    /// </summary>
    private const int CopyBufferSize = 128 * 1024;

    /// <summary>
    /// Copies one character file or one world directory into a new folder under .CyroNexStaging
    /// and writes a manifest that lists every file's path, length and SHA-256. Returns false with a
    /// reason instead of throwing for the expected I/O, access, path and hash errors, and in that
    /// case snapshot is null.
    /// </summary>
    internal static bool TryStageLocalSnapshot(
        string sourcePath, BackupSnapshotKind kind, string stableIdentity,
        Guid operationId, out StagedBackupSnapshot snapshot, out string failureReason)
    {
        // Both out values are set at once, so every early return below leaves snapshot null;
        // failureReason is only filled on a failure path.
        snapshot = null;
        failureReason = null;

        // The operation id goes into the staging folder name and the manifest, and the later
        // verifiers compare against it, so an empty one is refused before any disk work.
        if (operationId == Guid.Empty)
        {
            failureReason = "Backup operation identifier is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(stableIdentity))
        {
            failureReason = "Backup save identity is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            failureReason = "Backup source path is missing.";
            return false;
        }

        // The coordinator's failure reason is passed through unchanged in failureReason.
        if (!SaveBackupCoordinator.TryGetBackupRoot(out string backupRoot, out failureReason))
            return false;

        try
        {
            // Relative paths are refused here, before GetFullPath, so the source is never resolved
            // against the process's current directory.
            if (!Path.IsPathFullyQualified(sourcePath))
            {
                failureReason = "Backup source must be an absolute path.";
                return false;
            }

            string fullSource = Path.GetFullPath(sourcePath);
            string fullBackupRoot = Path.GetFullPath(backupRoot);
            bool sourceIsWorldDirectory = kind == BackupSnapshotKind.World;
            // A world is compared by its own directory and a character by the folder holding the
            // file. For example, with source C:\Saves\Chars\a.sav the parent is C:\Saves\Chars,
            // and a backup root of C:\Saves\Chars\Bk overlaps it and is refused.
            string nativeSourceParent = sourceIsWorldDirectory ? fullSource : Path.GetDirectoryName(fullSource);

            if (PathsOverlap(nativeSourceParent, fullBackupRoot))
            {
                failureReason = "Backup destination overlaps native saves.";
                return false;
            }

            // These checks throw IOException when a reparse point is found, which the catch below
            // turns into the generic file error.
            CheckPathForReparsePoints(fullSource);
            CheckPathForReparsePoints(fullBackupRoot);

            if (sourceIsWorldDirectory)
            {
                if (!Directory.Exists(fullSource))
                {
                    failureReason = "World source directory is missing.";
                    return false;
                }
            }
            else if (!File.Exists(fullSource))
            {
                failureReason = "Character source file is missing.";
                return false;
            }

            string stagingBase = Path.Combine(fullBackupRoot, ".CyroNexStaging");
            // CreateDirectory does nothing when the folder already exists, so the shared staging
            // base is reused across operations.
            Directory.CreateDirectory(stagingBase);

            // The name is the 32-hex-digit operation id, a dash and a fresh GUID. Staging the same
            // operation twice therefore never reuses a folder, which matters because files are
            // created with FileMode.CreateNew.
            string stagingDirectory = Path.Combine(
                stagingBase, operationId.ToString("N") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);

            // Content sits under "Files" with the manifest beside it. This is the two-entry root
            // layout that TryVerifyBackupFolder later demands.
            string contentDirectory = Path.Combine(stagingDirectory, "Files");
            Directory.CreateDirectory(contentDirectory);

            var records = new List<BackupFileRecord>();
            if (sourceIsWorldDirectory)
            {
                // An empty prefix makes top-level entries get bare names such as "a.bin", with no
                // leading slash.
                CopyDirectoryContents(fullSource, contentDirectory, string.Empty, records);
            }
            else
            {
                string fileName = Path.GetFileName(fullSource);
                // A character file lands directly in Files under its own name, so its manifest
                // path is just that file name.
                CopyVerifiedFile(fullSource, Path.Combine(contentDirectory, fileName), fileName, records);
            }

            // An empty world directory produces no records. It is refused here because both
            // verifiers require a FileCount of at least 1.
            if (records.Count == 0)
            {
                failureReason = "No backup files were staged.";
                return false;
            }

            // The manifest is written only after every copy has passed its size and hash checks,
            // so it lists verified files only.
            WriteManifest(stagingDirectory, kind, stableIdentity, operationId, records);

            // TryVerifyStagedSnapshot recomputes this sum from disk and requires it to equal
            // snapshot.TotalBytes.
            long totalBytes = 0L;
            foreach (BackupFileRecord record in records)
                totalBytes += record.Length;

            snapshot = new StagedBackupSnapshot(stagingDirectory, contentDirectory, records.Count, totalBytes);
            return true;
        }
        catch (IOException)
        {
            failureReason = "Backup staging encountered a file error.";
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Backup staging encountered an access error.";
            return false;
        }
        catch (ArgumentException)
        {
            failureReason = "Backup source or destination path is invalid.";
            return false;
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup storage location is unsupported.";
            return false;
        }
        catch (CryptographicException)
        {
            failureReason = "Backup file verification failed.";
            return false;
        }
    }

    /// <summary>
    /// Copies a tree depth-first. Subdirectories are recreated and recursed into, and files go
    /// through CopyVerifiedFile, which appends one record each. Any reparse point in the source
    /// aborts the whole copy with IOException.
    /// </summary>
    private static void CopyDirectoryContents(
        string sourceDirectory, string destinationDirectory,
        string relativePrefix, List<BackupFileRecord> records)
    {
        foreach (string sourceEntry in Directory.EnumerateFileSystemEntries(sourceDirectory))
        {
            FileAttributes attributes = File.GetAttributes(sourceEntry);
            // Attributes are read before deciding file or directory, so a junction or symbolic
            // link is rejected rather than followed.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Backup source contains a reparse point.");

            string entryName = Path.GetFileName(sourceEntry);
            // Relative paths always use '/', whatever the platform. For example, prefix "maps"
            // with entry "a.bin" gives "maps/a.bin", the form the manifest stores and
            // IsSafeRelativeBackupPath accepts.
            string relativePath = relativePrefix.Length == 0
                ? entryName
                : relativePrefix + "/" + entryName;
            string destinationEntry = Path.Combine(destinationDirectory, entryName);

            if ((attributes & FileAttributes.Directory) != 0)
            {
                Directory.CreateDirectory(destinationEntry);
                CopyDirectoryContents(sourceEntry, destinationEntry, relativePath, records);
            }
            else
            {
                CopyVerifiedFile(sourceEntry, destinationEntry, relativePath, records);
            }
        }

        // Runs after the loop, because creating the children updates the destination directory's
        // write time.
        TryPreserveDirectoryWriteTime(sourceDirectory, destinationDirectory);
    }

    /// <summary>
    /// Records the source length and UTC write time, copies with the destination opened CreateNew,
    /// then re-reads the source metadata. If any of them moved, the copy is discarded as torn. Both
    /// files are then hashed from disk and the record stores the destination's digest.
    /// </summary>
    private static void CopyVerifiedFile(
        string sourcePath, string destinationPath,
        string relativePath, List<BackupFileRecord> records)
    {
        FileInfo sourceBefore = new FileInfo(sourcePath);
        long expectedLength = sourceBefore.Length;
        DateTime originalWriteTime = sourceBefore.LastWriteTimeUtc;
        long copiedLength = 0L;
        byte[] buffer = new byte[CopyBufferSize];

        // FileShare.Read lets other readers in but denies other writers while the copy is open; if
        // another process already holds it for writing, the open throws IOException.
        using (FileStream sourceStream = new FileStream(
            sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (FileStream destinationStream = new FileStream(
            destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            int bytesRead;
            while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                destinationStream.Write(buffer, 0, bytesRead);
                copiedLength += bytesRead;
            }
            // Flush(true) asks the OS to write the copy to disk before it is re-read for hashing.
            destinationStream.Flush(true);
        }

        // A new FileInfo is used because the earlier instance caches its values. For example, a
        // 1000-byte file that grows to 1200 during the copy gives copiedLength 1200, which is not
        // 1000, so this throws.
        FileInfo sourceAfter = new FileInfo(sourcePath);
        if (copiedLength != expectedLength ||
            sourceAfter.Length != expectedLength ||
            sourceAfter.LastWriteTimeUtc != originalWriteTime)
        {
            throw new IOException("Backup source changed during copying.");
        }

        // Both hashes are computed by re-reading the files, so the comparison covers the bytes
        // actually stored and not the copy buffer.
        byte[] sourceHash = ComputeFileHash(sourcePath);
        byte[] destinationHash = ComputeFileHash(destinationPath);
        if (!CryptographicOperations.FixedTimeEquals(sourceHash, destinationHash))
            throw new IOException("Staged backup differs from its source.");

        // The timestamp is set after hashing and only on a best-effort basis; failing to set it
        // does not fail the copy.
        TryPreserveFileWriteTime(destinationPath, originalWriteTime);
        // copiedLength equals expectedLength at this point, because any difference threw above.
        records.Add(new BackupFileRecord
        {
            RelativePath = relativePath,
            Length = copiedLength,
            Sha256 = destinationHash
        });
    }

    /// <summary>
    /// Best-effort timestamp copy: the four listed exception types are swallowed, and anything else
    /// still propagates to the caller.
    /// </summary>
    private static void TryPreserveFileWriteTime(string destinationPath, DateTime originalWriteTime)
    {
        try
        {
            File.SetLastWriteTimeUtc(destinationPath, originalWriteTime);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (ArgumentException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Same best-effort rule as TryPreserveFileWriteTime, applied to a copied directory.
    /// </summary>
    private static void TryPreserveDirectoryWriteTime(string sourceDirectory, string destinationDirectory)
    {
        try
        {
            Directory.SetLastWriteTimeUtc(
                destinationDirectory, Directory.GetLastWriteTimeUtc(sourceDirectory));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (ArgumentException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Returns the 32-byte SHA-256 digest of the whole file, opened read-only with FileShare.Read
    /// so writers are kept out during hashing.
    /// </summary>
    private static byte[] ComputeFileHash(string path)
    {
        using (FileStream stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha256 = SHA256.Create())
        {
            return sha256.ComputeHash(stream);
        }
    }

    /// <summary>
    /// Writes five header lines (version, operation id, kind, identity, file count), then one
    /// "base64 path|length|hex hash" line per record. Paths and the identity are Base64, so a '|'
    /// or line break in them cannot split a line. Example: two files give 7 lines in total.
    /// </summary>
    private static void WriteManifest(
        string stagingDirectory, BackupSnapshotKind kind, string stableIdentity,
        Guid operationId, List<BackupFileRecord> records)
    {
        string manifestPath = Path.Combine(stagingDirectory, "backup-manifest.txt");
        // CreateNew makes a second manifest in the same staging folder an error rather than a
        // silent overwrite.
        using (FileStream manifestStream = new FileStream(
            manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // The encoder writes no byte-order mark. leaveOpen is true so the underlying stream
            // can still be flushed to disk after the writer is disposed.
            using (StreamWriter writer = new StreamWriter(manifestStream, new UTF8Encoding(false), 4096, true))
            {
                writer.WriteLine("ManifestVersion=1");
                writer.WriteLine("OperationId=" + operationId.ToString("N"));
                writer.WriteLine("Kind=" + kind.ToString());
                writer.WriteLine("StableIdentity=" +
                                 Convert.ToBase64String(Encoding.UTF8.GetBytes(stableIdentity)));
                // The verifiers require the manifest to have exactly FileCount + 5 lines.
                writer.WriteLine("FileCount=" + records.Count.ToString(CultureInfo.InvariantCulture));

                foreach (BackupFileRecord record in records)
                {
                    string encodedPath = Convert.ToBase64String(Encoding.UTF8.GetBytes(record.RelativePath));
                    // BitConverter gives "AB-CD-..."; removing the dashes leaves 64 uppercase hex
                    // characters, which the verifiers compare case-insensitively.
                    string hash = BitConverter.ToString(record.Sha256).Replace("-", string.Empty);
                    writer.WriteLine(
                        encodedPath + "|" + record.Length.ToString(CultureInfo.InvariantCulture) + "|" + hash);
                }

                writer.Flush();
            }

            // The writer's Flush only hands bytes to the FileStream; Flush(true) then asks the OS
            // to put them on disk.
            manifestStream.Flush(true);
        }
    }

    /// <summary>
    /// True when the two paths are equal or either one lies inside the other.
    /// </summary>
    private static bool PathsOverlap(string firstPath, string secondPath)
    {
        return IsWithin(firstPath, secondPath) || IsWithin(secondPath, firstPath);
    }

    /// <summary>
    /// Both paths are made absolute, stripped of trailing separators and compared without case. The
    /// separator appended before StartsWith keeps C:\Backup2 from counting as inside C:\Backup. For
    /// a root like C:\, trimming gives "C:" and the appended separator restores "C:\", so C:\x
    /// still matches.
    /// </summary>
    private static bool IsWithin(string candidate, string directory)
    {
        string normalizedCandidate = Path.GetFullPath(candidate)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string normalizedDirectory = Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.Equals(normalizedCandidate, normalizedDirectory, StringComparison.OrdinalIgnoreCase))
            return true;

        return normalizedCandidate.StartsWith(
            normalizedDirectory + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the staged snapshot and that the journal's transaction is uncommitted and matches
    /// this operation and identity. It then builds Tx/New-1..3 under the lease's identity
    /// directory. The first pass only validates, so a bad source or leftover folder is reported
    /// before anything is created; the second pass copies and re-verifies.
    /// </summary>
    internal static bool TryPrepareReplacementCopies(
        StagedBackupSnapshot snapshot,
        BackupSnapshotKind kind,
        string stableIdentity,
        Guid operationId,
        BackupRotationLease lease,
        out string failureReason)
    {
        failureReason = null;

        if (snapshot == null || lease == null || operationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(stableIdentity))
        {
            failureReason = "Replacement preparation information is incomplete.";
            return false;
        }

        // A full re-check of the staged folder is done here, which is why the loops below skip
        // verifying slot 0's source.
        if (!TryVerifyStagedSnapshot(snapshot, kind, stableIdentity, operationId, out failureReason))
            return false;

        if (!BackupRotationJournal.TryReadTransaction(lease, out BackupRotationJournalState transaction, out failureReason))
            return false;

        // A null or already-committed transaction, or one for another operation or identity, is
        // refused.
        if (transaction == null ||
            transaction.IsCommitted ||
            transaction.OperationId != operationId ||
            !string.Equals(transaction.StableIdentity, stableIdentity, StringComparison.Ordinal))
        {
            failureReason = "Prepared transaction does not match the requested backup operation.";
            return false;
        }

        try
        {
            string identityDirectory = lease.IdentityDirectory;
            string preparationRoot = Path.Combine(identityDirectory, "Tx");

            // The index mapping is New-1 from the staging folder, New-2 from Backup-1 and New-3
            // from Backup-2. Backup-3 is not copied forward, so the oldest backup falls out of the
            // rotation.
            string[] sources =
            {
                snapshot.StagingDirectory,
                Path.Combine(identityDirectory, "Backup-1"),
                Path.Combine(identityDirectory, "Backup-2")
            };
            // The staged snapshot is always needed; the older slots are needed only if the journal
            // says they existed.
            bool[] required =
            {
                true,
                transaction.HadBackup1,
                transaction.HadBackup2
            };

            for (int index = 0; index < 3; index++)
            {
                string destination = Path.Combine(preparationRoot, "New-" + (index + 1));
                // Checked even for slots that are not required, so a leftover New-3 blocks the
                // operation even when Backup-2 never existed.
                if (Directory.Exists(destination) || File.Exists(destination))
                {
                    failureReason = "A prepared replacement folder already exists.";
                    return false;
                }

                if (!required[index]) continue;

                string source = sources[index];
                if (!Directory.Exists(source))
                {
                    failureReason = "Required replacement source directory is missing.";
                    return false;
                }
                // Called only after the existence check, because CheckPathForReparsePoints walks
                // the path's own ancestors.
                CheckPathForReparsePoints(source);

                if (!File.Exists(Path.Combine(source, "backup-manifest.txt")) ||
                    !Directory.Exists(Path.Combine(source, "Files")))
                {
                    failureReason = "Replacement source is missing its backup structure.";
                    return false;
                }

                // Existing backups came from earlier operations, so they are verified without an
                // operation id. The message uses index, so index 1 reports Backup-1.
                if (index > 0 && !TryVerifyBackupFolder(source, kind, stableIdentity, null, out failureReason))
                {
                    failureReason = "Existing Backup-" + index + " failed verification: " + failureReason;
                    return false;
                }
            }

            for (int index = 0; index < 3; index++)
            {
                if (!required[index]) continue;

                string source = sources[index];
                string destination = Path.Combine(preparationRoot, "New-" + (index + 1));
                // The whole folder is copied, manifest included, so the records here hold paths
                // such as "backup-manifest.txt" and "Files/a.bin". They are only counted and never
                // written out.
                Directory.CreateDirectory(destination);
                var records = new List<BackupFileRecord>();
                CopyDirectoryContents(source, destination, string.Empty, records);

                if (records.Count == 0)
                {
                    failureReason = "Prepared replacement contains no files.";
                    return false;
                }
                // CopyDirectoryContents does not look for this layout, so it is checked here
                // before the full verification.
                if (!File.Exists(Path.Combine(destination, "backup-manifest.txt")) ||
                    !Directory.Exists(Path.Combine(destination, "Files")))
                {
                    failureReason = "Prepared replacement structure is incomplete.";
                    return false;
                }

                // Only New-1 must carry this operation's id; New-2 and New-3 keep the ids of the
                // operations that made them.
                Guid? expectedOperation = index == 0 ? operationId : (Guid?)null;
                if (!TryVerifyBackupFolder(destination, kind, stableIdentity, expectedOperation, out failureReason))
                {
                    failureReason = "Prepared New-" + (index + 1) + " failed verification: " + failureReason;
                    return false;
                }
            }

            return true;
        }
        catch (PathTooLongException error)
        {
            failureReason = "Replacement preparation exceeded the supported Windows path length: " + error.Message;
        }
        catch (IOException error)
        {
            // The exception type and HResult, shown as eight hex digits, are included so a failed
            // copy can be diagnosed from the reason text.
            failureReason = "Replacement preparation I/O failure (" + error.GetType().Name +
                            ", HResult=0x" + error.HResult.ToString("X8") + "): " + error.Message;
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Replacement preparation was denied access.";
        }
        catch (ArgumentException)
        {
            failureReason = "Replacement preparation path is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Replacement storage location is unsupported.";
        }
        catch (CryptographicException)
        {
            failureReason = "Replacement file verification failed.";
        }

        return false;
    }

    /// <summary>
    /// Verifies a finished backup folder. The folder must lie strictly inside the backup root and
    /// hold only the manifest and Files. The header must match the kind, the identity and, when one
    /// is given, the operation id. Every listed file must exist with the listed size and hash, and
    /// no unlisted file may exist. It returns false with a reason and does not throw for the caught
    /// error types.
    /// </summary>
    internal static bool TryVerifyBackupFolder(
        string folderPath,
        BackupSnapshotKind expectedKind,
        string expectedStableIdentity,
        Guid? expectedOperationId,
        out string failureReason)
    {
        failureReason = null;

        if (string.IsNullOrWhiteSpace(folderPath) ||
            string.IsNullOrWhiteSpace(expectedStableIdentity))
        {
            failureReason = "Backup folder verification information is incomplete.";
            return false;
        }

        try
        {
            if (!SaveBackupCoordinator.TryGetBackupRoot(out string backupRoot, out failureReason))
                return false;

            string normalizedRoot = Path.GetFullPath(backupRoot);
            string normalizedFolder = Path.GetFullPath(folderPath);
            // IsWithin also accepts equality, so the explicit comparison stops the backup root
            // itself being treated as a backup folder.
            if (!IsWithin(normalizedFolder, normalizedRoot) ||
                string.Equals(normalizedFolder, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "Backup folder is outside the configured backup area.";
                return false;
            }

            if (!Directory.Exists(normalizedFolder))
            {
                failureReason = "Backup folder does not exist.";
                return false;
            }

            CheckPathForReparsePoints(normalizedFolder);
            string manifestPath = Path.Combine(normalizedFolder, "backup-manifest.txt");
            string filesDirectory = Path.Combine(normalizedFolder, "Files");

            if (!File.Exists(manifestPath) || !Directory.Exists(filesDirectory))
            {
                failureReason = "Backup folder is missing its manifest or Files directory.";
                return false;
            }

            CheckPathForReparsePoints(manifestPath);
            CheckPathForReparsePoints(filesDirectory);

            // Names are compared without case. Any extra entry, for example a stray temp file,
            // fails the folder.
            foreach (string rootEntry in Directory.EnumerateFileSystemEntries(normalizedFolder))
            {
                string rootName = Path.GetFileName(rootEntry);
                if (!string.Equals(rootName, "backup-manifest.txt", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(rootName, "Files", StringComparison.OrdinalIgnoreCase))
                {
                    failureReason = "Backup folder contains an unexpected root entry.";
                    return false;
                }
            }

            string[] lines = File.ReadAllLines(manifestPath);
            // Six lines is the minimum: five header lines plus at least one file record.
            if (lines.Length < 6 || lines[0] != "ManifestVersion=1")
            {
                failureReason = "Backup manifest is incomplete or unsupported.";
                return false;
            }

            // The "N" format accepts exactly 32 hex digits with no braces or hyphens, which is the
            // form WriteManifest writes.
            if (!lines[1].StartsWith("OperationId=", StringComparison.Ordinal) ||
                !Guid.TryParseExact(lines[1].Substring("OperationId=".Length), "N", out Guid operationId))
            {
                failureReason = "Backup manifest operation ID is invalid.";
                return false;
            }

            // A null expected id skips this check, which is how older rotated backups are
            // verified.
            if (expectedOperationId.HasValue && operationId != expectedOperationId.Value)
            {
                failureReason = "Backup manifest operation ID does not match.";
                return false;
            }

            if (lines[2] != "Kind=" + expectedKind.ToString())
            {
                failureReason = "Backup manifest save kind does not match.";
                return false;
            }

            string expectedIdentity = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedStableIdentity));
            if (lines[3] != "StableIdentity=" + expectedIdentity)
            {
                failureReason = "Backup manifest identity does not match.";
                return false;
            }

            // NumberStyles.None rejects signs, whitespace and group separators. The count must be
            // between 1 and 1,000,000, and the line total must be exact: for example, FileCount=3
            // requires 8 lines.
            if (!lines[4].StartsWith("FileCount=", StringComparison.Ordinal) ||
                !int.TryParse(
                    lines[4].Substring("FileCount=".Length),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int fileCount) ||
                fileCount <= 0 || fileCount > 1000000 ||
                lines.Length != fileCount + 5)
            {
                failureReason = "Backup manifest file count is invalid.";
                return false;
            }

            // Paths are compared without case, so "A.bin" and "a.bin" in one manifest count as a
            // duplicate.
            var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 5; index < lines.Length; index++)
            {
                // Base64 text never contains '|', so a well-formed record always splits into
                // exactly three parts.
                string[] segments = lines[index].Split('|');
                if (segments.Length != 3)
                {
                    failureReason = "Backup manifest contains a malformed file record.";
                    return false;
                }

                // FromBase64String throws FormatException on bad input, which is reported below as
                // an encoding error.
                string relativePath = Encoding.UTF8.GetString(Convert.FromBase64String(segments[0]));
                if (!IsSafeRelativeBackupPath(relativePath) || !manifestPaths.Add(relativePath))
                {
                    failureReason = "Backup manifest contains an unsafe or duplicate path.";
                    return false;
                }

                if (!long.TryParse(
                        segments[1],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out long expectedLength) ||
                    expectedLength < 0L)
                {
                    failureReason = "Backup manifest contains an invalid file size.";
                    return false;
                }

                // Forward slashes become native separators and GetFullPath collapses the result.
                // IsWithin then checks the resolved file still lies under Files, even after
                // IsSafeRelativeBackupPath has passed.
                string fullFilePath = Path.GetFullPath(Path.Combine(
                    filesDirectory,
                    relativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (!IsWithin(fullFilePath, filesDirectory))
                {
                    failureReason = "Backup file escapes its content directory.";
                    return false;
                }

                // Every ancestor up to the drive root is checked, not just the file itself.
                CheckPathForReparsePoints(fullFilePath);
                var fileInfo = new FileInfo(fullFilePath);
                if (!fileInfo.Exists || fileInfo.Length != expectedLength)
                {
                    failureReason = "Backup file is missing or has an incorrect size.";
                    return false;
                }

                // The digest is rebuilt in the same dash-free hex form as the manifest and
                // compared without case.
                string actualHash = BitConverter.ToString(ComputeFileHash(fullFilePath)).Replace("-", string.Empty);
                if (!string.Equals(actualHash, segments[2], StringComparison.OrdinalIgnoreCase))
                {
                    failureReason = "Backup file SHA-256 fingerprint does not match.";
                    return false;
                }
            }

            // Listed-but-missing files were already caught in the loop; SetEquals adds the reverse
            // check for files on disk the manifest does not list. Empty subdirectories contribute
            // nothing to either set.
            var foundPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectStagedFileNames(filesDirectory, string.Empty, foundPaths);
            if (!manifestPaths.SetEquals(foundPaths))
            {
                failureReason = "Backup contents do not match the manifest inventory.";
                return false;
            }

            return true;
        }
        catch (IOException)
        {
            failureReason = "Backup verification encountered a filesystem error.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Backup verification was denied access.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup verification encountered an invalid path.";
        }
        catch (FormatException)
        {
            failureReason = "Backup manifest encoding is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup verification encountered an unsupported path.";
        }
        catch (CryptographicException)
        {
            failureReason = "Backup fingerprint verification failed.";
        }

        return false;
    }

    /// <summary>
    /// A read-only check that runs before any folder is moved. It confirms the journal transaction
    /// and that the identity directory sits under the folder for this kind. Tx must hold none of
    /// the listed marker files, and every Backup, Old and New slot must match what the journal
    /// predicts. The prepared copies of Backup-1 and Backup-2 must still match those backups'
    /// manifests.
    /// </summary>
    internal static bool TryPreflightPreparedInstallation(
        BackupRotationLease lease,
        BackupSnapshotKind kind,
        string stableIdentity,
        Guid operationId,
        out string failureReason)
    {
        failureReason = null;
        if (lease == null || operationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(stableIdentity))
        {
            failureReason = "Installation preflight information is incomplete.";
            return false;
        }

        if (!BackupRotationJournal.TryReadTransaction(
                lease, out BackupRotationJournalState transaction, out failureReason))
            return false;

        if (transaction == null ||
            transaction.IsCommitted ||
            transaction.OperationId != operationId ||
            !string.Equals(transaction.StableIdentity, stableIdentity, StringComparison.Ordinal))
        {
            failureReason = "Installation journal does not match this operation.";
            return false;
        }

        try
        {
            string identityDirectory = lease.IdentityDirectory;
            // Any kind other than Character is expected under "Worlds".
            string expectedParent = kind == BackupSnapshotKind.Character ? "Characters" : "Worlds";
            // For example, an identity directory of ...\Worlds\abc has the parent name "Worlds"
            // and passes for a world.
            if (!string.Equals(
                    Path.GetFileName(Path.GetDirectoryName(identityDirectory)),
                    expectedParent,
                    StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "Backup directory does not match the save kind.";
                return false;
            }

            string preparationRoot = Path.Combine(identityDirectory, "Tx");
            // If any of these three marker files is present, installation is refused.
            if (File.Exists(Path.Combine(preparationRoot, "committed.marker.tmp")) ||
                File.Exists(Path.Combine(preparationRoot, "rollback.completed")) ||
                File.Exists(Path.Combine(preparationRoot, "rollback.completed.tmp")))
            {
                failureReason = "Transaction contains recovery or incomplete markers.";
                return false;
            }

            // Example: if only Backup-1 existed, existedBefore is {true, false, false} and
            // needsReplacement is {true, true, false}.
            bool[] existedBefore =
            {
                transaction.HadBackup1,
                transaction.HadBackup2,
                transaction.HadBackup3
            };
            // Each slot needs a replacement when the slot above it existed, since New-N is built
            // from Backup-(N-1); slot 1 always gets the staged snapshot.
            bool[] needsReplacement =
            {
                true,
                transaction.HadBackup1,
                transaction.HadBackup2
            };

            for (int slot = 1; slot <= 3; slot++)
            {
                string visible = Path.Combine(identityDirectory, "Backup-" + slot);
                string original = Path.Combine(preparationRoot, "Old-" + slot);
                string replacement = Path.Combine(preparationRoot, "New-" + slot);

                // These paths may not exist yet. In that case only their existing ancestors are
                // checked.
                CheckPathForReparsePoints(visible);
                CheckPathForReparsePoints(original);
                CheckPathForReparsePoints(replacement);

                if (File.Exists(visible) || File.Exists(original) || File.Exists(replacement))
                {
                    failureReason = "Installation encountered a file where a backup directory was expected.";
                    return false;
                }

                // An existing Old-N means a move from a visible slot has already happened, so a
                // fresh install is refused.
                if (Directory.Exists(original))
                {
                    failureReason = "An original backup was already moved. Recovery is required.";
                    return false;
                }

                // The visible slots on disk must match what the journal recorded when the
                // transaction was prepared.
                if (Directory.Exists(visible) != existedBefore[slot - 1])
                {
                    failureReason = "Visible backup slots changed after the transaction was prepared.";
                    return false;
                }

                // New-N must exist exactly where a replacement is needed: no missing copies and no
                // extras.
                if (Directory.Exists(replacement) != needsReplacement[slot - 1])
                {
                    failureReason = "Prepared replacement slots are incomplete.";
                    return false;
                }

                // Visible backups are verified with no operation id, because each belongs to an
                // earlier operation.
                if (existedBefore[slot - 1] &&
                    !TryVerifyBackupFolder(visible, kind, stableIdentity, null, out failureReason))
                {
                    failureReason = "Visible Backup-" + slot + " failed verification: " + failureReason;
                    return false;
                }

                if (needsReplacement[slot - 1])
                {
                    Guid? expectedOperation = slot == 1 ? operationId : (Guid?)null;
                    if (!TryVerifyBackupFolder(replacement, kind, stableIdentity, expectedOperation, out failureReason))
                    {
                        failureReason = "Prepared New-" + slot + " failed verification: " + failureReason;
                        return false;
                    }
                }
            }

            // Compares Backup-1's manifest with New-2's and Backup-2's with New-3's. This ties
            // each prepared copy to the backup it was made from, so a slot replaced after
            // preparation by a different but valid backup is still caught.
            for (int sourceSlot = 1; sourceSlot <= 2; sourceSlot++)
            {
                if (!existedBefore[sourceSlot - 1]) continue;

                string sourceTop = Path.Combine(
                    identityDirectory, "Backup-" + sourceSlot, "backup-manifest.txt");
                string preparedCopy = Path.Combine(
                    preparationRoot, "New-" + (sourceSlot + 1), "backup-manifest.txt");
                byte[] sourceHash = ComputeFileHash(sourceTop);
                byte[] preparedHash = ComputeFileHash(preparedCopy);
                if (!CryptographicOperations.FixedTimeEquals(sourceHash, preparedHash))
                {
                    failureReason = "Existing backup history changed after replacement preparation.";
                    return false;
                }
            }

            return true;
        }
        catch (IOException)
        {
            failureReason = "Installation preflight encountered a filesystem error.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Installation preflight was denied access.";
        }
        catch (ArgumentException)
        {
            failureReason = "Installation preflight encountered an invalid path.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Installation preflight encountered an unsupported path.";
        }
        catch (CryptographicException)
        {
            failureReason = "Installation preflight fingerprint verification failed.";
        }

        return false;
    }

    /// <summary>
    /// Runs the preflight, re-reads the journal and checks free space. It moves each existing
    /// Backup-N to Tx/Old-N, copies each needed New-N into Backup-N and verifies it, then checks
    /// the final slot layout. New-N folders are copied, not moved, so they stay in Tx.
    /// </summary>
    internal static bool TryInstallPreparedReplacementCopies(
        BackupRotationLease lease,
        BackupSnapshotKind kind,
        string stableIdentity,
        Guid operationId,
        out string failureReason)
    {
        failureReason = null;
        if (!TryPreflightPreparedInstallation(
                lease, kind, stableIdentity, operationId, out failureReason))
            return false;

        // The journal is read again so that a change between the preflight and the first move is
        // still detected.
        if (!BackupRotationJournal.TryReadTransaction(
                lease, out BackupRotationJournalState transaction, out failureReason))
            return false;
        if (transaction == null || transaction.IsCommitted ||
            transaction.OperationId != operationId ||
            !string.Equals(transaction.StableIdentity, stableIdentity, StringComparison.Ordinal))
        {
            failureReason = "Installation journal changed after preflight.";
            return false;
        }

        try
        {
            string identityDirectory = lease.IdentityDirectory;
            string preparationRoot = Path.Combine(identityDirectory, "Tx");
            bool[] hadOriginal =
            {
                transaction.HadBackup1,
                transaction.HadBackup2,
                transaction.HadBackup3
            };
            bool[] needsReplacement =
            {
                true,
                transaction.HadBackup1,
                transaction.HadBackup2
            };

            // Sums the size of every file under each needed New-N. checked() turns an overflow
            // into OverflowException, caught below.
            long requiredBytes = 0L;
            for (int slot = 1; slot <= 3; slot++)
            {
                if (!needsReplacement[slot - 1]) continue;

                foreach (string file in Directory.EnumerateFiles(
                             Path.Combine(preparationRoot, "New-" + slot), "*", SearchOption.AllDirectories))
                {
                    requiredBytes = checked(requiredBytes + new FileInfo(file).Length);
                }
            }

            // GetPathRoot gives the volume root, such as "C:\", and returns null or empty when no
            // root can be taken from the path.
            string volumeRoot = Path.GetPathRoot(identityDirectory);
            if (string.IsNullOrWhiteSpace(volumeRoot))
            {
                failureReason = "Installation storage volume cannot be identified.";
                return false;
            }

            var drive = new DriveInfo(volumeRoot);
            if (!drive.IsReady)
            {
                failureReason = "Installation storage volume is unavailable.";
                return false;
            }

            // The reserve is the larger of 64 MiB and 5% of the copy size. For example, 100 MiB of
            // copies needs 164 MiB free. For 2 GiB, that is 2147483648 bytes: 5% is 107374182, so
            // 2254857830 bytes must be free.
            const long staticReserveBytes = 64L * 1024L * 1024L;
            long dynamicReserveBytes = Math.Max(staticReserveBytes, requiredBytes / 20L);
            long requiredAvailableBytes = checked(requiredBytes + dynamicReserveBytes);

            if (drive.AvailableFreeSpace < requiredAvailableBytes)
            {
                failureReason = "Insufficient free space to install the prepared backup copies safely.";
                return false;
            }

            // All moves finish before any copy, so every Backup-N name that needs a new copy is
            // free. The moves stay inside the identity directory.
            for (int slot = 1; slot <= 3; slot++)
            {
                if (!hadOriginal[slot - 1]) continue;

                string visible = Path.Combine(identityDirectory, "Backup-" + slot);
                string original = Path.Combine(preparationRoot, "Old-" + slot);
                Directory.Move(visible, original);

                // The moved folder is re-verified at its new path to confirm the rename kept it
                // intact.
                if (!TryVerifyBackupFolder(original, kind, stableIdentity, null, out failureReason))
                {
                    failureReason = "Preserved Old-" + slot + " failed verification: " + failureReason;
                    return false;
                }
            }

            // Copies rather than moves. The new files are created with CreateNew, so a leftover
            // Backup-N file makes the copy throw instead of mixing contents.
            for (int slot = 1; slot <= 3; slot++)
            {
                if (!needsReplacement[slot - 1]) continue;

                string source = Path.Combine(preparationRoot, "New-" + slot);
                string destination = Path.Combine(identityDirectory, "Backup-" + slot);
                Directory.CreateDirectory(destination);
                var records = new List<BackupFileRecord>();
                CopyDirectoryContents(source, destination, string.Empty, records);

                if (records.Count == 0)
                {
                    failureReason = "Installed Backup-" + slot + " contains no copied files.";
                    return false;
                }

                // As in preparation, only Backup-1 must carry this operation's id.
                Guid? expectedOperation = slot == 1 ? operationId : (Guid?)null;
                if (!TryVerifyBackupFolder(destination, kind, stableIdentity, expectedOperation, out failureReason))
                {
                    failureReason = "Installed Backup-" + slot + " failed verification: " + failureReason;
                    return false;
                }
            }

            // Example: if Backup-1..3 all existed before, all three exist again now, and the
            // original Backup-3 is kept only as Old-3.
            for (int slot = 1; slot <= 3; slot++)
            {
                bool exists = Directory.Exists(Path.Combine(identityDirectory, "Backup-" + slot));
                if (exists != needsReplacement[slot - 1])
                {
                    failureReason = "Installed backup layout does not match the expected rotation.";
                    return false;
                }
            }

            return true;
        }
        catch (IOException)
        {
            failureReason = "Backup installation encountered a filesystem error.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Backup installation was denied access.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup installation encountered an invalid path.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup installation storage is unsupported.";
        }
        catch (OverflowException)
        {
            failureReason = "Backup installation size calculation overflowed.";
        }
        catch (CryptographicException)
        {
            failureReason = "Backup installation fingerprint verification failed.";
        }

        return false;
    }

    /// <summary>
    /// Re-checks a snapshot returned by TryStageLocalSnapshot against its manifest and the disk. It
    /// differs from TryVerifyBackupFolder in a few ways. The operation id must match exactly, the
    /// file count and total bytes must equal the values in the snapshot, and no check is made for
    /// extra root entries. Caught errors give false and a reason.
    /// </summary>
    internal static bool TryVerifyStagedSnapshot(
        StagedBackupSnapshot snapshot,
        BackupSnapshotKind expectedKind,
        string expectedStableIdentity,
        Guid expectedOperationId,
        out string failureReason)
    {
        failureReason = null;
        if (snapshot == null)
        {
            failureReason = "No staged backup was supplied.";
            return false;
        }

        if (expectedOperationId == Guid.Empty || string.IsNullOrWhiteSpace(expectedStableIdentity))
        {
            failureReason = "Expected backup identity is incomplete.";
            return false;
        }

        try
        {
            if (!SaveBackupCoordinator.TryGetBackupRoot(out string backupRoot, out failureReason))
                return false;

            // The staging folder must be strictly inside .CyroNexStaging and the content folder
            // inside that staging folder. This stops a caller-supplied snapshot from pointing at
            // some other place.
            string trustedStagingRoot = Path.GetFullPath(Path.Combine(backupRoot, ".CyroNexStaging"));
            // Both paths come from the caller's snapshot object, so they are normalised before the
            // containment checks.
            string fullStagingDirectory = Path.GetFullPath(snapshot.StagingDirectory);
            string fullContentDirectory = Path.GetFullPath(snapshot.ContentDirectory);

            if (!IsWithin(fullStagingDirectory, trustedStagingRoot) ||
                string.Equals(fullStagingDirectory, trustedStagingRoot, StringComparison.OrdinalIgnoreCase) ||
                !IsWithin(fullContentDirectory, fullStagingDirectory))
            {
                failureReason = "Staging location is outside the expected backup area.";
                return false;
            }

            CheckPathForReparsePoints(fullStagingDirectory);
            CheckPathForReparsePoints(fullContentDirectory);

            string manifestPath = Path.Combine(fullStagingDirectory, "backup-manifest.txt");
            // A missing manifest makes ReadAllLines throw a FileNotFoundException, which is
            // reported as a file error.
            string[] lines = File.ReadAllLines(manifestPath);
            if (lines.Length < 6)
            {
                failureReason = "Staging manifest is incomplete.";
                return false;
            }

            if (lines[0] != "ManifestVersion=1")
            {
                failureReason = "Staging manifest version is unsupported.";
                return false;
            }

            // The id is rebuilt in "N" form and compared as the whole line, so a different case or
            // format does not match.
            string expectedOperation = "OperationId=" + expectedOperationId.ToString("N");
            if (lines[1] != expectedOperation)
            {
                failureReason = "Staging operation ID does not match.";
                return false;
            }

            if (lines[2] != "Kind=" + expectedKind.ToString())
            {
                failureReason = "Staging save kind does not match.";
                return false;
            }

            string expectedIdentity = "StableIdentity=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedStableIdentity));
            if (lines[3] != expectedIdentity)
            {
                failureReason = "Staging save identity does not match.";
                return false;
            }

            if (!lines[4].StartsWith("FileCount=", StringComparison.Ordinal))
            {
                failureReason = "Staging file count is missing.";
                return false;
            }

            if (!int.TryParse(
                    lines[4].Substring("FileCount=".Length),
                    NumberStyles.None, CultureInfo.InvariantCulture,
                    out int declaredFileCount))
            {
                failureReason = "Staging file count is invalid.";
                return false;
            }

            // snapshot.FileCount was set from the record count at staging time, so a manifest
            // changed since then fails here. Example: FileCount=2 requires exactly 7 lines.
            if (declaredFileCount <= 0 || declaredFileCount > 1000000 ||
                declaredFileCount != snapshot.FileCount ||
                lines.Length != declaredFileCount + 5)
            {
                failureReason = "Staging manifest file count does not match.";
                return false;
            }

            var manifestFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long verifiedTotalBytes = 0L;

            for (int index = 5; index < lines.Length; index++)
            {
                string[] parts = lines[index].Split('|');
                if (parts.Length != 3)
                {
                    failureReason = "Staging manifest contains a malformed file record.";
                    return false;
                }

                // Bad Base64 throws FormatException, reported below as an encoding error.
                string relativePath = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                if (!IsSafeRelativeBackupPath(relativePath))
                {
                    failureReason = "Staging manifest contains an unsafe relative path.";
                    return false;
                }

                if (!manifestFiles.Add(relativePath))
                {
                    failureReason = "Staging manifest contains duplicate files.";
                    return false;
                }

                if (!long.TryParse(
                        parts[1], NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out long expectedLength) || expectedLength < 0)
                {
                    failureReason = "Staging file size is invalid.";
                    return false;
                }

                string physicalRelativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
                // Forward slashes become native separators and the path is collapsed before the
                // containment check.
                string fullFilePath = Path.GetFullPath(Path.Combine(fullContentDirectory, physicalRelativePath));
                if (!IsWithin(fullFilePath, fullContentDirectory))
                {
                    failureReason = "Staging file escapes its directory.";
                    return false;
                }

                CheckPathForReparsePoints(fullFilePath);
                FileInfo fileInfo = new FileInfo(fullFilePath);
                if (!fileInfo.Exists || fileInfo.Length != expectedLength)
                {
                    failureReason = "Staging file is missing or incomplete.";
                    return false;
                }

                string actualHash = BitConverter.ToString(ComputeFileHash(fullFilePath)).Replace("-", string.Empty);
                if (!string.Equals(actualHash, parts[2], StringComparison.OrdinalIgnoreCase))
                {
                    failureReason = "Staging file fingerprint does not match.";
                    return false;
                }

                // The sum is checked for overflow, because the lengths come from the disk and the
                // count from the manifest.
                verifiedTotalBytes = checked(verifiedTotalBytes + fileInfo.Length);
            }

            var actualFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // CollectStagedFileNames throws InvalidDataException when it meets a duplicate path,
            // which the first catch reports.
            CollectStagedFileNames(fullContentDirectory, string.Empty, actualFiles);

            if (!manifestFiles.SetEquals(actualFiles))
            {
                failureReason = "Staging directory contains unlisted or missing files.";
                return false;
            }

            // Even when every file matches its record, the total must still equal the byte count
            // taken at staging time.
            if (verifiedTotalBytes != snapshot.TotalBytes)
            {
                failureReason = "Staging total byte count does not match.";
                return false;
            }

            return true;
        }
        catch (InvalidDataException)
        {
            failureReason = "Staging data failed validation.";
        }
        catch (IOException)
        {
            failureReason = "Staging verification encountered a file error.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Staging verification was denied access.";
        }
        catch (ArgumentException)
        {
            failureReason = "Staging manifest contains invalid data.";
        }
        catch (FormatException)
        {
            failureReason = "Staging manifest encoding is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Staging verification encountered an unsupported path.";
        }
        catch (OverflowException)
        {
            failureReason = "Staging manifest contains an invalid size.";
        }
        catch (CryptographicException)
        {
            failureReason = "Staging fingerprint calculation failed.";
        }

        return false;
    }

    /// <summary>
    /// Accepts only '/'-separated relative paths whose segments are real names. Backslashes and
    /// rooted forms are rejected, as are empty segments (as in "a//b" or a leading or trailing
    /// slash), "." and ".." (as in "../x"), and any character invalid in a file name.
    /// </summary>
    private static bool IsSafeRelativeBackupPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) ||
            relativePath.Contains("\\") ||
            Path.IsPathRooted(relativePath))
        {
            return false;
        }

        string[] segments = relativePath.Split('/');
        foreach (string segment in segments)
        {
            if (segment.Length == 0 || segment == "." || segment == ".." ||
                segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds the '/'-joined relative path of every file under the directory, recursing into
    /// subdirectories. Directories themselves are never added. A reparse point throws IOException,
    /// and a path already in the set throws InvalidDataException.
    /// </summary>
    private static void CollectStagedFileNames(
        string directory, string relativePrefix, HashSet<string> results)
    {
        foreach (string sourceEntry in Directory.EnumerateFileSystemEntries(directory))
        {
            FileAttributes attributes = File.GetAttributes(sourceEntry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Staging directory contains a reparse point.");

            string entryName = Path.GetFileName(sourceEntry);
            string relativePath = relativePrefix.Length == 0
                ? entryName
                : relativePrefix + "/" + entryName;

            if ((attributes & FileAttributes.Directory) != 0)
            {
                CollectStagedFileNames(sourceEntry, relativePath, results);
            }
            else if (!results.Add(relativePath))
            {
                // The set ignores case, so two names differing only in case, possible on a
                // case-sensitive directory, count as a duplicate.
                throw new InvalidDataException("Duplicate staged file.");
            }
        }
    }

    /// <summary>
    /// If the path is an existing file, it is checked first. The walk then starts at the path
    /// itself when it is a directory, or at its parent otherwise, and climbs to the root, throwing
    /// IOException at the first reparse point. Levels that do not exist are skipped, so planned
    /// paths such as Tx/New-1 can be checked before they are created.
    /// </summary>
    private static void CheckPathForReparsePoints(string path)
    {
        string fullPath = Path.GetFullPath(path);
        if (File.Exists(fullPath) &&
            (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Backup path contains a reparse point.");
        }

        DirectoryInfo current = new DirectoryInfo(
            Directory.Exists(fullPath) ? fullPath : Path.GetDirectoryName(fullPath));
        while (current != null)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Backup path contains a reparse point.");

            current = current.Parent;
        }
    }

    /// <summary>
    /// One entry per copied file. RelativePath uses '/' separators, Length is in bytes, and Sha256
    /// holds the 32-byte digest of the copy.
    /// </summary>
    private sealed class BackupFileRecord
    {
        internal string RelativePath;
        internal long Length;
        internal byte[] Sha256;
    }
}
