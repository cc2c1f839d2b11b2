/*
 * Keeps a crash-recoverable journal for rotating the three Backup-N slot folders of one character
 * or world identity directory under the backup root. TryAcquireIdentityLock checks where that
 * directory sits and holds an exclusive lock file open inside a lease, and every later step takes
 * that lease. TryPrepareTransaction records in a Tx folder which slots existed, and
 * TryMarkCommitted checks the rotated Old-, New- and Backup- folders against that record before
 * writing a commit marker. After an interruption, TryReadTransaction reports the recorded state,
 * and the commit marker decides between TryRollbackPreparedTransaction and
 * TryFinalizeCommittedTransaction, each of which ends by moving Tx aside into an archive named by
 * operation ID. Journal and markers are written to a .tmp file, flushed to disk and then renamed.
 */
using System;
using System.IO;
using System.Text;

namespace CyroNex;

/// <summary>
/// Durable, internal-only peer-slot rotation state.
/// This type intentionally writes no legacy state.json or text log.
/// </summary>
internal static class BackupRotationJournal
{
    /// <summary>
    /// Folder inside the identity directory that holds the journal, the markers and the Old-, New-
    /// and Aborted- slot folders. While it exists, TryPrepareTransaction refuses to start, so a
    /// recovery method must archive it first.
    /// </summary>
    internal const string TransactionFolderName = "Tx";
    /// <summary>
    /// Only checked for existence; if a folder or file with this name is present, lock acquisition
    /// fails and its contents are not touched.
    /// </summary>
    private const string LegacyTransactionFolderName = ".CyroNexTransaction";
    /// <summary>
    /// Combined with a slot number 1 to 3 inside Tx: Old-2 sits beside Backup-2's slot as the
    /// pre-rotation copy, New-2 as the copy meant to be installed as Backup-2.
    /// </summary>
    internal const string OldBackupPrefix = "Old-";
    internal const string NewBackupPrefix = "New-";
    /// <summary>
    /// Held open with FileShare.None for the lifetime of the lease, so a second acquisition for the
    /// same identity fails with an IOException.
    /// </summary>
    private const string LockFilename = ".CyroNex.rotation.lock";
    /// <summary>
    /// The journal always has six fixed lines; the commit marker has one line naming the operation,
    /// and its presence alone decides whether recovery goes forward or back.
    /// </summary>
    private const string JournalFilename = "prepared.journal";
    private const string CommitFilename = "committed.marker";

    internal static bool TryAcquireIdentityLock(
        string identityDirectory,
        out BackupRotationLease lease,
        out string failureReason)
    {
        // Outputs are cleared first, so every early return leaves lease null and, on failure, a
        // non-null reason.
        lease = null;
        failureReason = null;
        if (string.IsNullOrWhiteSpace(identityDirectory))
        {
            failureReason = "Backup identity directory is missing.";
            return false;
        }

        // The identity directory is rebuilt in canonical form below and must sit
        // exactly one level inside Characters or Worlds under the backup root.
        if (!SaveBackupCoordinator.TryGetBackupRoot(out string backupRoot, out failureReason))
        {
            return false;
        }

        try
        {
            // Checked before GetFullPath, which would otherwise resolve a relative path against
            // the process's current directory.
            if (!Path.IsPathFullyQualified(identityDirectory))
            {
                failureReason = "Backup identity directory must be absolute.";
                return false;
            }
            string rootPath = Path.GetFullPath(backupRoot);
            string identityPath = Path.GetFullPath(identityDirectory);
            // Worked example: root C:\B and identity C:\B\Worlds\Alpha give "Worlds\Alpha", split
            // into two parts and accepted. C:\B\Worlds gives one part and C:\Other\X gives
            // "..\Other\X" with three parts, so both are rejected. The folder names are compared
            // case-sensitively here.
            string[] relativeParts = Path.GetRelativePath(rootPath, identityPath).Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            if (relativeParts.Length != 2 ||
                (relativeParts[0] != "Characters" && relativeParts[0] != "Worlds") ||
                relativeParts[1] == "." ||
                relativeParts[1] == "..")
            {
                failureReason =
                    "Backup identity directory is outside the expected backup structure.";
                return false;
            }

            // The first check stops CreateDirectory from creating anything beneath an existing
            // reparse point; the second covers the components it just created. Either check throws
            // an IOException, which ends in the "busy or unavailable" catch below.
            CheckDirectoryAncestry(identityPath);
            Directory.CreateDirectory(identityPath);
            CheckDirectoryAncestry(identityPath);

            string lockPath = Path.Combine(identityPath, LockFilename);
            // Only an existing lock file can carry the attribute; when the file is absent,
            // OpenOrCreate below makes a new regular file.
            if (File.Exists(lockPath) &&
                (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0)
            {
                failureReason = "Backup lock path is unsafe.";
                return false;
            }

            // The stream is not wrapped in using: on success its ownership passes to the lease. If
            // another holder has the file open, this constructor throws an IOException, reported
            // as busy.
            FileStream lockStream = new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            string legacyTransactionPath = Path.Combine(
                identityPath,
                LegacyTransactionFolderName);
            // This check runs only once the lock is held. On refusal the stream must be disposed
            // here, because no lease was created to take ownership of it.
            if (Directory.Exists(legacyTransactionPath) || File.Exists(legacyTransactionPath))
            {
                lockStream.Dispose();
                failureReason =
                    "An interrupted transaction from an older CyroNex build still exists. " +
                    "The legacy transaction must be recovered before a new rotation; its data was left untouched.";
                return false;
            }

            lease = new BackupRotationLease(identityPath, lockStream);
            return true;
        }
        catch (IOException)
        {
            // Besides sharing violations, this also receives the reparse-point IOException thrown
            // by CheckDirectoryAncestry.
            failureReason = "Backup directory is busy or unavailable.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Backup directory access was denied.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup identity path is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup identity path is unsupported.";
        }

        return false;
    }

    /// <summary>
    /// Must be called with the lease from TryAcquireIdentityLock. It snapshots which slots exist
    /// before any folder is moved, and on success leaves a Tx folder holding only the journal, with
    /// IsCommitted false in the returned state.
    /// </summary>
    internal static bool TryPrepareTransaction(
        BackupRotationLease lease,
        Guid operationId,
        string stableIdentity,
        out BackupRotationJournalState state,
        out string failureReason)
    {
        state = null;
        failureReason = null;
        if (lease == null || operationId == Guid.Empty || string.IsNullOrWhiteSpace(stableIdentity))
        {
            failureReason = "Backup transaction information is incomplete.";
            return false;
        }

        string createdTransactionPath = null;
        try
        {
            string identity = lease.IdentityDirectory;
            string transactionPath = Path.Combine(identity, TransactionFolderName);
            // Any existing Tx entry, folder or file, means an earlier run was not finished or not
            // archived; nothing is created in that case.
            if (Directory.Exists(transactionPath) || File.Exists(transactionPath))
            {
                failureReason = "An earlier backup transaction requires inspection or recovery.";
                return false;
            }

            string backup1 = Path.Combine(identity, "Backup-1");
            string backup2 = Path.Combine(identity, "Backup-2");
            string backup3 = Path.Combine(identity, "Backup-3");
            // A plain file named Backup-N would read as a missing slot in Directory.Exists below,
            // so it is rejected up front.
            if (File.Exists(backup1) || File.Exists(backup2) || File.Exists(backup3))
            {
                failureReason = "A backup slot contains an unexpected file.";
                return false;
            }

            bool hadBackup1 = Directory.Exists(backup1);
            bool hadBackup2 = Directory.Exists(backup2);
            bool hadBackup3 = Directory.Exists(backup3);
            // Slots must fill from 1 without gaps. For example {1}, {1,2} and {1,2,3} pass, while
            // {2} or {1,3} fail. TryReadTransaction applies the same rule to the stored flags.
            if ((hadBackup2 && !hadBackup1) || (hadBackup3 && !hadBackup2))
            {
                failureReason = "Existing backup slots are inconsistent.";
                return false;
            }

            // The path is remembered only after this call has created the folder, so the finally
            // block never deletes a Tx folder that existed before.
            Directory.CreateDirectory(transactionPath);
            createdTransactionPath = transactionPath;

            string tempJournal = Path.Combine(transactionPath, "prepared.journal.tmp");
            string journal = Path.Combine(transactionPath, JournalFilename);
            // CreateNew and FileShare.None give this call sole ownership of the temp file.
            // leaveOpen keeps the stream usable after the writer is flushed, so Flush(true) can
            // ask the operating system to write the bytes to disk before the rename.
            using (FileStream stream = new FileStream(
                tempJournal,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            using (StreamWriter writer = new StreamWriter(
                       stream,
                       new UTF8Encoding(false),
                       4096,
                       leaveOpen: true))
            {
                // Line order is fixed because TryReadTransaction reads each value by its index and
                // demands exactly these six lines.
                writer.WriteLine("JournalVersion=1");
                writer.WriteLine("OperationId=" + operationId.ToString("N"));
                // Base64 keeps the identity on a single line whatever characters it holds,
                // including newlines or '='.
                writer.WriteLine(
                    "StableIdentity=" +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(stableIdentity)));
                writer.WriteLine("HadBackup1=" + (hadBackup1 ? "1" : "0"));
                writer.WriteLine("HadBackup2=" + (hadBackup2 ? "1" : "0"));
                writer.WriteLine("HadBackup3=" + (hadBackup3 ? "1" : "0"));
                writer.Flush();
                stream.Flush(true);
            }
            // The final journal name appears only after the content is flushed. A crash before
            // this rename leaves only the .tmp file, which TryReadTransaction reports as a missing
            // journal.
            File.Move(tempJournal, journal);
            state = new BackupRotationJournalState(
                operationId,
                stableIdentity,
                hadBackup1,
                hadBackup2,
                hadBackup3,
                false);
            return true;
        }
        catch (IOException)
        {
            failureReason = "Could not prepare backup transaction journal.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Access to the transaction directory was denied.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup transaction path is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup transaction storage is unsupported.";
        }
        finally
        {
            // A transaction folder left without its journal would block every later rotation,
            // so the one created here is removed again when the prepare fails.
            if (state == null && createdTransactionPath != null)
            {
                // Delete failures are swallowed so that the original failureReason from the catch
                // blocks is kept.
                try { Directory.Delete(createdTransactionPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        return false;
    }

    /// <summary>
    /// Three outcomes: true with a null state when no Tx folder exists (nothing to recover), true
    /// with a populated state, or false with a reason when any part of the journal or commit marker
    /// is inconsistent.
    /// </summary>
    internal static bool TryReadTransaction(
        BackupRotationLease lease,
        out BackupRotationJournalState state,
        out string failureReason)
    {
        state = null;
        failureReason = null;
        if (lease == null)
        {
            failureReason = "Backup identity lock is unavailable.";
            return false;
        }

        try
        {
            string identity = lease.IdentityDirectory;
            string transactionPath = Path.Combine(identity, TransactionFolderName);
            if (!Directory.Exists(transactionPath))
            {
                return true;
            }

            // Throws an IOException, caught below, if Tx or any existing ancestor is a reparse
            // point.
            CheckDirectoryAncestry(transactionPath);

            string journal = Path.Combine(transactionPath, JournalFilename);
            if (!File.Exists(journal))
            {
                failureReason = "Backup transaction journal is missing.";
                return false;
            }

            string[] lines = File.ReadAllLines(journal);
            // ReadAllLines does not return an empty entry for the final newline written by
            // WriteLine, so a complete journal yields exactly six lines.
            if (lines.Length != 6 || lines[0] != "JournalVersion=1")
            {
                failureReason = "Backup transaction journal is malformed.";
                return false;
            }

            // A line with the wrong key makes ReadValue throw a FormatException, which ends in the
            // FormatException catch below.
            if (!Guid.TryParseExact(ReadValue(lines[1], "OperationId="), "N", out Guid operationId) ||
                operationId == Guid.Empty)
            {
                failureReason = "Backup transaction operation ID is invalid.";
                return false;
            }

            string encodedIdentity = ReadValue(lines[2], "StableIdentity=");
            // Malformed Base64 also throws a FormatException. Whitespace-only identities are
            // refused, matching the check in TryPrepareTransaction.
            string stableIdentity = Encoding.UTF8.GetString(Convert.FromBase64String(encodedIdentity));
            if (string.IsNullOrWhiteSpace(stableIdentity))
            {
                failureReason = "Backup transaction identity is invalid.";
                return false;
            }

            // These read any value other than "1" as false; the IsValidFlag checks below then
            // reject anything except "0" or "1".
            bool hadBackup1 = ReadValue(lines[3], "HadBackup1=") == "1";
            bool hadBackup2 = ReadValue(lines[4], "HadBackup2=") == "1";
            bool hadBackup3 = ReadValue(lines[5], "HadBackup3=") == "1";
            if (!IsValidFlag(lines[3], "HadBackup1=") ||
                !IsValidFlag(lines[4], "HadBackup2=") ||
                !IsValidFlag(lines[5], "HadBackup3="))
            {
                failureReason = "Backup transaction slot flags are invalid.";
                return false;
            }

            if ((hadBackup2 && !hadBackup1) || (hadBackup3 && !hadBackup2))
            {
                failureReason = "Backup transaction slot history is invalid.";
                return false;
            }

            string commitPath = Path.Combine(transactionPath, CommitFilename);
            // A commit marker must name this journal's operation ID. A marker left over from
            // another operation fails here instead of being taken as a commit.
            bool isCommitted = File.Exists(commitPath);
            if (isCommitted)
            {
                string[] commitLines = File.ReadAllLines(commitPath);
                if (commitLines.Length != 1 || commitLines[0] != "OperationId=" + operationId.ToString("N"))
                {
                    failureReason = "Backup commit marker is inconsistent.";
                    return false;
                }
            }

            state = new BackupRotationJournalState(
                operationId,
                stableIdentity,
                hadBackup1,
                hadBackup2,
                hadBackup3,
                isCommitted);
            return true;
        }
        catch (IOException)
        {
            failureReason = "Could not read backup transaction journal.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Access to backup transaction was denied.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup transaction contains invalid data.";
        }
        catch (FormatException)
        {
            failureReason = "Backup transaction identity encoding is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup transaction storage is unsupported.";
        }

        return false;
    }

    /// <summary>
    /// Rereads the journal under the lease, requires a prepared, uncommitted transaction for the
    /// same operation and identity, then checks the whole rotated layout before writing the marker.
    /// Once the marker exists, recovery only goes forward.
    /// </summary>
    internal static bool TryMarkCommitted(
        BackupRotationLease lease,
        Guid expectedOperationId,
        string expectedStableIdentity,
        out string failureReason)
    {
        failureReason = null;
        if (lease == null || expectedOperationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(expectedStableIdentity))
        {
            failureReason = "Backup commit information is incomplete.";
            return false;
        }

        if (!TryReadTransaction(lease, out BackupRotationJournalState state, out failureReason))
        {
            return false;
        }

        if (state == null)
        {
            failureReason = "No prepared backup transaction exists.";
            return false;
        }

        if (state.IsCommitted)
        {
            failureReason = "Backup transaction is already committed.";
            return false;
        }

        if (state.OperationId != expectedOperationId ||
            !string.Equals(
                state.StableIdentity,
                expectedStableIdentity,
                StringComparison.Ordinal))
        {
            failureReason = "Backup transaction identity does not match.";
            return false;
        }

        try
        {
            string identity = lease.IdentityDirectory;
            // The kind comes from the parent folder name (Characters or Worlds) and is passed to
            // every folder verification below.
            if (!TryResolveKindFromLease(lease, out BackupSnapshotKind kind))
            {
                failureReason = "Cannot determine the backup save kind.";
                return false;
            }

            string transactionPath = Path.Combine(identity, TransactionFolderName);
            CheckDirectoryAncestry(transactionPath);

            // shouldExist is wasPresent moved up one slot, with slot 1 always required. Example:
            // slots 1 and 2 existed, so wasPresent is {T,T,F} and shouldExist {T,T,T}; Old-1 and
            // Old-2 must exist, Old-3 must not, and New-1..3 and Backup-1..3 must all exist.
            bool[] wasPresent =
            {
                state.HadBackup1,
                state.HadBackup2,
                state.HadBackup3
            };
            bool[] shouldExist =
            {
                true,
                state.HadBackup1,
                state.HadBackup2
            };
            for (int index = 1; index <= 3; index++)
            {
                string oldBackup = Path.Combine(transactionPath, OldBackupPrefix + index);
                string newBackup = Path.Combine(transactionPath, NewBackupPrefix + index);
                string backup = Path.Combine(identity, "Backup-" + index);

                bool oldExists = Directory.Exists(oldBackup);
                if (oldExists != wasPresent[index - 1])
                {
                    failureReason = "Previous backup preservation is incomplete.";
                    return false;
                }

                // Preserved Old copies are verified with no expected operation ID; only slot 1 of
                // New and Backup is tied to this operation.
                if (wasPresent[index - 1] &&
                    !BackupRotationService.TryVerifyBackupFolder(
                        oldBackup,
                        kind,
                        expectedStableIdentity,
                        null,
                        out failureReason))
                {
                    failureReason =
                        "Preserved Old-" + index +
                        " failed commit verification: " + failureReason;
                    return false;
                }

                // Each required slot must have both its New copy and its installed Backup. Either
                // one missing, or present where not expected, stops the commit.
                bool newExists = Directory.Exists(newBackup);
                if (newExists != shouldExist[index - 1])
                {
                    failureReason = "Prepared replacement backup is unavailable.";
                    return false;
                }

                if (newExists)
                {
                    if (!File.Exists(Path.Combine(newBackup, "backup-manifest.txt")) ||
                        !Directory.Exists(Path.Combine(newBackup, "Files")))
                    {
                        failureReason = "Prepared replacement backup is structurally incomplete.";
                        return false;
                    }
                    // Only slot 1 must carry this operation's ID; slots 2 and 3 pass null.
                    Guid? expectedBackup1Operation = index == 1
                        ? expectedOperationId
                        : null;
                    if (!BackupRotationService.TryVerifyBackupFolder(
                            newBackup,
                            kind,
                            expectedStableIdentity,
                            expectedBackup1Operation,
                            out failureReason))
                    {
                        failureReason =
                            "Prepared New-" + index +
                            " failed commit verification: " + failureReason;
                        return false;
                    }
                }

                bool backupExists = Directory.Exists(backup);
                if (backupExists != shouldExist[index - 1])
                {
                    failureReason = "Installed backup slots are incomplete.";
                    return false;
                }

                if (backupExists)
                {
                    const string structureMarker = "backup-manifest.txt";
                    string trustedManifestPath = Path.Combine(backup, structureMarker);
                    string trustedFiles = Path.Combine(backup, "Files");
                    if (!File.Exists(trustedManifestPath) || !Directory.Exists(trustedFiles))
                    {
                        failureReason = "Installed backup structure is incomplete.";
                        return false;
                    }

                    // The reparse-point check runs only once both the manifest file and the Files
                    // folder are known to exist.
                    CheckDirectoryAncestry(backup);
                    CheckDirectoryAncestry(trustedFiles);
                }

                if (backupExists)
                {
                    Guid? expectedBackup1Operation = index == 1
                        ? expectedOperationId
                        : null;
                    if (!BackupRotationService.TryVerifyBackupFolder(
                            backup,
                            kind,
                            expectedStableIdentity,
                            expectedBackup1Operation,
                            out failureReason))
                    {
                        failureReason =
                            "Installed Backup-" + index +
                            " failed commit verification: " + failureReason;
                        return false;
                    }
                }
            }

            string tempCommit = Path.Combine(transactionPath, "committed.marker.tmp");
            string commit = Path.Combine(transactionPath, CommitFilename);
            // A leftover temp or final marker means an earlier commit attempt got at least
            // partway, so no new marker is written over it.
            if (File.Exists(tempCommit) || File.Exists(commit))
            {
                failureReason = "Backup commit marker already exists or requires recovery.";
                return false;
            }

            using (FileStream stream = new FileStream(
                tempCommit,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            using (StreamWriter writer = new StreamWriter(
                       stream,
                       new UTF8Encoding(false),
                       4096,
                       leaveOpen: true))
            {
                writer.WriteLine("OperationId=" + expectedOperationId.ToString("N"));
                writer.Flush();
                stream.Flush(true);
            }
            // After this rename, TryReadTransaction reports IsCommitted and rollback refuses the
            // transaction.
            File.Move(tempCommit, commit);
            return true;
        }
        catch (IOException)
        {
            failureReason = "Backup commit marker could not be written.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Backup commit marker access was denied.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup commit path is invalid.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup commit storage is unsupported.";
        }

        return false;
    }

    /// <summary>
    /// Undoes an uncommitted rotation: each Old-N goes back to Backup-N, rotated folders that
    /// replaced nothing or were displaced go to Aborted-N inside Tx, a rollback.completed marker is
    /// written, and Tx is archived. It returns true with a null archive when no transaction exists,
    /// and can be rerun after an interruption.
    /// </summary>
    internal static bool TryRollbackPreparedTransaction(
        BackupRotationLease lease,
        string expectedStableIdentity,
        out string recoveryArchive,
        out string failureReason)
    {
        recoveryArchive = null;
        failureReason = null;
        if (lease == null || string.IsNullOrWhiteSpace(expectedStableIdentity))
        {
            failureReason = "Backup recovery identity is unavailable.";
            return false;
        }

        if (!TryReadTransaction(lease, out BackupRotationJournalState state, out failureReason))
        {
            return false;
        }

        if (state == null)
        {
            return true;
        }

        if (state.IsCommitted)
        {
            failureReason = "Committed transactions require forward recovery, not rollback.";
            return false;
        }

        if (!string.Equals(
                state.StableIdentity,
                expectedStableIdentity,
                StringComparison.Ordinal))
        {
            failureReason = "Recovery identity does not match the recorded transaction.";
            return false;
        }

        try
        {
            string identity = lease.IdentityDirectory;
            if (!TryResolveKindFromLease(lease, out BackupSnapshotKind kind))
            {
                failureReason = "Rollback cannot determine the backup save kind.";
                return false;
            }

            string transactionPath = Path.Combine(identity, TransactionFolderName);
            string rollbackMarker = Path.Combine(transactionPath, "rollback.completed");
            string tempRollbackMarker = rollbackMarker + ".tmp";
            // The archive name includes the operation ID, so an earlier archive from the same
            // operation blocks this one rather than being overwritten.
            string rollbackArchive = Path.Combine(
                identity,
                ".CyroNexRecovered-" + state.OperationId.ToString("N"));
            if (Directory.Exists(rollbackArchive) || File.Exists(rollbackArchive))
            {
                failureReason = "Recovery archive destination already exists.";
                return false;
            }

            bool[] wasPresent =
            {
                state.HadBackup1,
                state.HadBackup2,
                state.HadBackup3
            };
            string[] oldPaths = new string[3];
            string[] backupPaths = new string[3];
            string[] abortedPaths = new string[3];
            // With a valid completion marker, the moves below are skipped and only the final
            // layout is checked. This resumes a run that stopped between writing the marker and
            // archiving Tx.
            bool rollbackAlreadyComplete = File.Exists(rollbackMarker);
            if (rollbackAlreadyComplete)
            {
                string[] markerLines = File.ReadAllLines(rollbackMarker);
                if (markerLines.Length != 1 ||
                    markerLines[0] != "OperationId=" + state.OperationId.ToString("N"))
                {
                    failureReason = "Rollback completion marker is invalid.";
                    return false;
                }
            }

            for (int index = 1; index <= 3; index++)
            {
                oldPaths[index - 1] = Path.Combine(
                    transactionPath,
                    OldBackupPrefix + index);
                backupPaths[index - 1] = Path.Combine(identity, "Backup-" + index);
                abortedPaths[index - 1] = Path.Combine(
                    transactionPath,
                    "Aborted-" + index);
                string oldPath = oldPaths[index - 1];
                string backupPath = backupPaths[index - 1];
                string abortedPath = abortedPaths[index - 1];

                // Nonexistent paths are skipped by the ancestry walk, so Aborted-N and Old-N may
                // be absent here.
                CheckDirectoryAncestry(oldPath);
                CheckDirectoryAncestry(backupPath);
                CheckDirectoryAncestry(abortedPath);

                if (File.Exists(oldPath) || File.Exists(backupPath) || File.Exists(abortedPath))
                {
                    failureReason = "Recovery encountered an unexpected file.";
                    return false;
                }

                bool oldExists = Directory.Exists(oldPath);
                bool backupExists = Directory.Exists(backupPath);
                bool abortedExists = Directory.Exists(abortedPath);
                bool expectOriginal = wasPresent[index - 1];

                if (oldExists && !BackupRotationService.TryVerifyBackupFolder(
                        oldPath,
                        kind,
                        expectedStableIdentity,
                        null,
                        out failureReason))
                {
                    failureReason =
                        "Rollback Old-" + index + " failed verification: " + failureReason;
                    return false;
                }

                // When an original is expected but Old-N is gone, the visible Backup-N is taken to
                // be the already-restored original, so it must pass the same verification.
                if (expectOriginal && !oldExists && backupExists &&
                    !BackupRotationService.TryVerifyBackupFolder(
                        backupPath,
                        kind,
                        expectedStableIdentity,
                        null,
                        out failureReason))
                {
                    failureReason =
                        "Rollback visible Backup-" + index + " failed verification: " + failureReason;
                    return false;
                }

                if (rollbackAlreadyComplete)
                {
                    // A finished rollback must have no Old-N left, and Backup-N present exactly
                    // where it existed before the rotation.
                    if (!oldExists && backupExists == expectOriginal)
                    {
                        continue;
                    }
                    failureReason = "Previously completed rollback has an inconsistent folder state.";
                    return false;
                }

                if (expectOriginal && !oldExists && !backupExists)
                {
                    failureReason = "An original backup cannot be located.";
                    return false;
                }
                if (!expectOriginal && oldExists)
                {
                    failureReason = "Recovery found an unexpected original backup.";
                    return false;
                }
                // The move pass below would send Backup-N into Aborted-N in exactly these cases,
                // so an occupied Aborted-N stops it first.
                if (abortedExists && backupExists && (oldExists || !expectOriginal))
                {
                    failureReason = "Recovery archive slot is occupied.";
                    return false;
                }
            }

            if (!rollbackAlreadyComplete)
            {
                for (int index = 0; index < 3; index++)
                {
                    string oldPath = oldPaths[index];
                    string backupPath = backupPaths[index];
                    string abortedPath = abortedPaths[index];
                    bool expectOriginal = wasPresent[index];
                    bool oldExists = Directory.Exists(oldPath);
                    bool backupExists = Directory.Exists(backupPath);

                    // Per slot, the current Backup-N is moved aside before Old-N takes its place,
                    // because Directory.Move fails on an existing target. Example: slot 3 had no
                    // original but the rotation created Backup-3, so it goes to Aborted-3 and slot
                    // 3 ends empty.
                    if (oldExists)
                    {
                        if (backupExists)
                        {
                            Directory.Move(backupPath, abortedPath);
                        }
                        Directory.Move(oldPath, backupPath);
                    }
                    else if (!expectOriginal && backupExists)
                    {
                        Directory.Move(backupPath, abortedPath);
                    }
                }

                // Re-checks the layout from disk: no Old-N may remain, and each Backup-N must
                // exist exactly when it existed before, then pass verification.
                for (int index = 0; index < 3; index++)
                {
                    if (Directory.Exists(oldPaths[index]) ||
                        Directory.Exists(backupPaths[index]) != wasPresent[index])
                    {
                        failureReason = "Previous backup restoration could not be confirmed.";
                        return false;
                    }
                    if (wasPresent[index] &&
                        !BackupRotationService.TryVerifyBackupFolder(
                            backupPaths[index],
                            kind,
                            expectedStableIdentity,
                            null,
                            out failureReason))
                    {
                        failureReason =
                            "Restored Backup-" + (index + 1) +
                            " failed verification: " + failureReason;
                        return false;
                    }
                }

                // A temp marker here means an earlier marker write stopped partway; it is left for
                // inspection instead of being overwritten.
                if (File.Exists(tempRollbackMarker))
                {
                    failureReason = "Incomplete rollback marker requires inspection.";
                    return false;
                }

                using (FileStream stream = new FileStream(
                    tempRollbackMarker,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                using (StreamWriter writer = new StreamWriter(
                           stream,
                           new UTF8Encoding(false),
                           4096,
                           leaveOpen: true))
                {
                    writer.WriteLine("OperationId=" +
                                     state.OperationId.ToString("N"));
                    writer.Flush();
                    stream.Flush(true);
                }
                File.Move(tempRollbackMarker, rollbackMarker);
            }

            // Moving Tx out of the identity directory ends the transaction; the Aborted-N folders
            // and the marker travel with it into the archive.
            Directory.Move(transactionPath, rollbackArchive);
            recoveryArchive = rollbackArchive;
            return true;
        }
        catch (IOException)
        {
            failureReason = "Backup rollback encountered a file error.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Backup rollback was denied filesystem access.";
        }
        catch (ArgumentException)
        {
            failureReason = "Backup rollback encountered an invalid path.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Backup rollback storage is unsupported.";
        }

        return false;
    }

    // Finalization is deliberately forward-only: missing installed slots are
    // filled from their prepared New copies, never from the preserved Old copies,
    // and Backup-1 must prove this transaction's operation.
    internal static bool TryFinalizeCommittedTransaction(
        BackupRotationLease lease,
        string expectedStableIdentity,
        out string completionArchive,
        out string failureReason)
    {
        // Returns true with a null archive when no transaction exists, and false when the
        // transaction is not committed, so callers can run both recovery methods and only one
        // acts.
        completionArchive = null;
        failureReason = null;
        if (lease == null || string.IsNullOrWhiteSpace(expectedStableIdentity))
        {
            failureReason = "Committed recovery identity is unavailable.";
            return false;
        }

        if (!TryReadTransaction(lease, out BackupRotationJournalState state, out failureReason))
        {
            return false;
        }

        if (state == null)
        {
            return true;
        }

        if (!state.IsCommitted)
        {
            failureReason = "Transaction is not committed. Rollback recovery is required.";
            return false;
        }

        if (!string.Equals(state.StableIdentity, expectedStableIdentity, StringComparison.Ordinal))
        {
            failureReason = "Committed recovery identity does not match.";
            return false;
        }

        try
        {
            string identity = lease.IdentityDirectory;
            if (!TryResolveKindFromLease(lease, out BackupSnapshotKind kind))
            {
                failureReason = "Committed recovery cannot determine the backup save kind.";
                return false;
            }
            string transactionPath = Path.Combine(identity, TransactionFolderName);
            string finalizedArchive = Path.Combine(
                identity,
                ".CyroNexCommitted-" + state.OperationId.ToString("N"));
            if (Directory.Exists(finalizedArchive) || File.Exists(finalizedArchive))
            {
                failureReason = "Committed recovery archive already exists.";
                return false;
            }
            // A rollback marker in a committed transaction means both directions were started, so
            // neither is continued.
            if (File.Exists(Path.Combine(transactionPath, "rollback.completed")))
            {
                failureReason = "Transaction contains conflicting recovery markers.";
                return false;
            }

            bool[] hadBackup =
            {
                state.HadBackup1,
                state.HadBackup2,
                state.HadBackup3
            };
            // Same layout rule as shouldExist in TryMarkCommitted: slot 1 always, slot N+1 only if
            // slot N existed before.
            bool[] expectedNew =
            {
                true,
                state.HadBackup1,
                state.HadBackup2
            };
            string[] backupPaths = new string[3];
            string[] newPaths = new string[3];
            for (int index = 1; index <= 3; index++)
            {
                string oldPath = Path.Combine(transactionPath, OldBackupPrefix + index);
                string newPath = Path.Combine(transactionPath, NewBackupPrefix + index);
                string backupPath = Path.Combine(identity, "Backup-" + index);
                backupPaths[index - 1] = backupPath;
                newPaths[index - 1] = newPath;
                CheckDirectoryAncestry(oldPath);
                CheckDirectoryAncestry(newPath);
                CheckDirectoryAncestry(backupPath);
                if (File.Exists(oldPath) || File.Exists(newPath) || File.Exists(backupPath))
                {
                    failureReason = "Committed recovery encountered an unexpected file.";
                    return false;
                }

                // Every preserved Old copy must still be present and valid, even though none of
                // them is ever moved back here.
                bool oldExists = Directory.Exists(oldPath);
                if (oldExists != hadBackup[index - 1])
                {
                    failureReason = "Previous backup preservation is inconsistent.";
                    return false;
                }
                if (hadBackup[index - 1] &&
                    !BackupRotationService.TryVerifyBackupFolder(
                        oldPath,
                        kind,
                        expectedStableIdentity,
                        null,
                        out failureReason))
                {
                    failureReason =
                        "Committed Old-" + index + " failed verification: " + failureReason;
                    return false;
                }

                bool backupExists = Directory.Exists(backupPath);
                bool newExists = Directory.Exists(newPath);
                // A slot outside the rotated layout must have neither an installed Backup nor a
                // New copy.
                if (!expectedNew[index - 1])
                {
                    if (!backupExists && !newExists)
                    {
                        continue;
                    }
                    failureReason = "Unexpected committed backup slot.";
                    return false;
                }

                // At least one copy is needed, because the fill step below moves New-N only when
                // Backup-N is absent.
                if (!backupExists && !newExists)
                {
                    failureReason = "Committed backup and its recovery copy are both missing.";
                    return false;
                }

                if (backupExists)
                {
                    if (!File.Exists(Path.Combine(backupPath, "backup-manifest.txt")) ||
                        !Directory.Exists(Path.Combine(backupPath, "Files")))
                    {
                        failureReason = "Installed committed backup is structurally incomplete.";
                        return false;
                    }
                    // As during commit, only slot 1 is verified against this operation's ID.
                    Guid? backup1Operation = index == 1
                        ? state.OperationId
                        : null;
                    if (backupExists &&
                        !BackupRotationService.TryVerifyBackupFolder(
                            backupPath,
                            kind,
                            expectedStableIdentity,
                            backup1Operation,
                            out failureReason))
                    {
                        failureReason =
                            "Committed visible Backup-" + index +
                            " failed verification: " + failureReason;
                        return false;
                    }
                    if (newExists &&
                        !BackupRotationService.TryVerifyBackupFolder(
                            newPath,
                            kind,
                            expectedStableIdentity,
                            backup1Operation,
                            out failureReason))
                    {
                        failureReason =
                            "Committed prepared New-" + index +
                            " failed verification: " + failureReason;
                        return false;
                    }
                }

                if (newExists)
                {
                    if (!File.Exists(Path.Combine(newPath, "backup-manifest.txt")) ||
                        !Directory.Exists(Path.Combine(newPath, "Files")))
                    {
                        failureReason = "Retained replacement backup is structurally incomplete.";
                        return false;
                    }
                    Guid? backup1Operation = index == 1
                        ? state.OperationId
                        : null;
                    if (backupExists &&
                        !BackupRotationService.TryVerifyBackupFolder(
                            backupPath,
                            kind,
                            expectedStableIdentity,
                            backup1Operation,
                            out failureReason))
                    {
                        failureReason =
                            "Committed visible Backup-" + index +
                            " failed verification: " + failureReason;
                        return false;
                    }
                    if (newExists &&
                        !BackupRotationService.TryVerifyBackupFolder(
                            newPath,
                            kind,
                            expectedStableIdentity,
                            backup1Operation,
                            out failureReason))
                    {
                        failureReason =
                            "Committed prepared New-" + index +
                            " failed verification: " + failureReason;
                        return false;
                    }
                }
            }

            // Only missing installed slots are filled; an existing Backup-N is kept, and its New-N
            // stays in Tx. Each New-N moved here was checked above to exist and verify.
            for (int index = 0; index < 3; index++)
            {
                if (expectedNew[index] && !Directory.Exists(backupPaths[index]))
                {
                    Directory.Move(newPaths[index], backupPaths[index]);
                }
            }

            // Re-reads the disk so that a move that did not take effect is caught before any
            // archiving.
            for (int index = 0; index < 3; index++)
            {
                if (Directory.Exists(backupPaths[index]) != expectedNew[index])
                {
                    failureReason = "Committed backup layout could not be restored.";
                    return false;
                }
            }

            for (int index = 0; index < 3; index++)
            {
                if (!expectedNew[index])
                {
                    continue;
                }
                // Here index is zero-based, so index 0 is Backup-1.
                Guid? backup1Operation = index == 0
                    ? state.OperationId
                    : null;
                if (!BackupRotationService.TryVerifyBackupFolder(
                        backupPaths[index],
                        kind,
                        expectedStableIdentity,
                        backup1Operation,
                        out failureReason))
                {
                    failureReason =
                        "Recovered Backup-" + (index + 1) +
                        " failed final verification: " + failureReason;
                    return false;
                }
            }

            // Unused New copies and all Old copies go into the archive with Tx, leaving no pending
            // transaction behind.
            Directory.Move(transactionPath, finalizedArchive);
            completionArchive = finalizedArchive;
            return true;
        }
        catch (IOException)
        {
            failureReason = "Committed recovery encountered a file error.";
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "Committed recovery was denied access.";
        }
        catch (ArgumentException)
        {
            failureReason = "Committed recovery encountered an invalid path.";
        }
        catch (NotSupportedException)
        {
            failureReason = "Committed recovery storage is unsupported.";
        }

        return false;
    }

    private static bool TryResolveKindFromLease(
        BackupRotationLease lease,
        out BackupSnapshotKind kind)
    {
        // Character is only the default for the out parameter; a false return means the kind is
        // unknown.
        kind = BackupSnapshotKind.Character;
        if (lease == null || string.IsNullOrWhiteSpace(lease.IdentityDirectory))
        {
            return false;
        }
        // The kind is read from the identity directory's parent name, compared ignoring case.
        // Example: ...\Worlds\Alpha gives Worlds and so World; any other parent gives false.
        string baseName = Path.GetFileName(Path.GetDirectoryName(lease.IdentityDirectory));
        if (string.Equals(baseName, "Characters", StringComparison.OrdinalIgnoreCase))
        {
            kind = BackupSnapshotKind.Character;
            return true;
        }
        if (string.Equals(baseName, "Worlds", StringComparison.OrdinalIgnoreCase))
        {
            kind = BackupSnapshotKind.World;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the text after the key, which may be empty; a null line or a wrong key throws a
    /// FormatException for the caller's catch.
    /// </summary>
    private static string ReadValue(string line, string prefix)
    {
        if (line == null || !line.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new FormatException("Invalid backup journal entry.");
        }
        return line.Substring(prefix.Length);
    }

    private static bool IsValidFlag(string line, string prefix)
    {
        string value = ReadValue(line, prefix);
        // Only exact "0" or "1" count; values such as "01", " 1" or "true" are rejected.
        return value == "0" || value == "1";
    }

    private static void CheckDirectoryAncestry(string path)
    {
        // Walks from the full path up to the root through DirectoryInfo.Parent. Components that do
        // not exist are skipped, so callers can check a path before creating it, and the first
        // existing reparse point throws an IOException that each caller's catch turns into a
        // failure reason.
        DirectoryInfo info = new DirectoryInfo(Path.GetFullPath(path));
        for (DirectoryInfo current = info; current != null; current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Backup path contains a reparse point.");
            }
        }
    }
}
