/*
 * Holds the backup settings, resolves the CyroNex data directory, and drives a staged backup
 * rotation through a journaled transaction. Initialize binds the two config entries and clears the
 * cached data root, so the next TryGetDataRoot resolves again under the lock: a writable custom
 * directory first, then the default. TryCompleteVerifiedStagedRotation takes the per-identity
 * lock, clears any leftover transaction, verifies the snapshot, then prepares, installs, commits,
 * finalizes and cleans up in that order. Failures after prepare go through
 * FailRotationWithRecovery, which rolls back or finalizes and adds the outcome to the message.
 * Without Initialize, Mode reads Disabled and only the default directory is tried.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace CyroNex;

internal static class SaveBackupCoordinator
{
    internal const int MaximumBackups = 3;

    const string DefaultDataFolder = "CyroNex";
    const string BackupFolder = "BackupSaves";

    /// <summary>
    /// Guards the storage callback and the three data-root cache fields, so concurrent callers
    /// resolve the directory only once.
    /// </summary>
    static readonly object DataRootLock = new();
    static ConfigEntry<SaveBackupMode> _backupMode;
    static ConfigEntry<string> _dataDirectory;
    static Action<string> _storageWarning;
    /// <summary>
    /// Set before resolution starts, so a failure is cached too; later calls return the same result
    /// until Initialize resets it.
    /// </summary>
    static bool _dataRootResolved;
    static string _activeDataRoot;
    static string _dataRootFailure;

    internal static void Initialize(
        ConfigFile config,
        Action<string> storageWarning = null)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));

        _backupMode = config.Bind(
            "Save Backups",
            "BackupMode",
            SaveBackupMode.Disabled,
            "Controls when CyroNex creates rolling character and world backups. "
            + "Disabled = no backups. NormalExitOnly = eligible normal exits. "
            + "TordaliaRestartOnly = Save & Restart. Both = either eligible exit type.");
        _dataDirectory = config.Bind(
            "Storage",
            "DataDirectory",
            string.Empty,
            "Optional absolute path for CyroNex data (BackupSaves, temporary cloud captures, "
            + "and the Restarter Helper log). Leave empty for BepInEx/CyroNex. "
            + "If the custom path is unavailable, the default is used. Changes take effect "
            + "after restarting Valheim.");

        // Clearing the cache here makes a repeated Initialize resolve the directory again with the
        // current config and callback.
        lock (DataRootLock)
        {
            _storageWarning = storageWarning;
            _dataRootResolved = false;
            _activeDataRoot = null;
            _dataRootFailure = null;
        }
    }

    /// <summary>
    /// Reads Disabled until Initialize has bound the entry.
    /// </summary>
    internal static SaveBackupMode Mode
        => _backupMode == null ? SaveBackupMode.Disabled : _backupMode.Value;

    /// <summary>
    /// For example, with NormalExitOnly a NormalExit trigger gives true and a TordaliaRestart
    /// trigger gives false. Any other trigger value returns false unless the mode is Both.
    /// </summary>
    internal static bool IsEnabledFor(SaveBackupTrigger trigger)
    {
        switch (Mode)
        {
            case SaveBackupMode.Disabled:
                return false;
            case SaveBackupMode.Both:
                return true;
            default:
                return trigger == SaveBackupTrigger.NormalExit
                    ? Mode == SaveBackupMode.NormalExitOnly
                    : trigger == SaveBackupTrigger.TordaliaRestart
                      && Mode == SaveBackupMode.TordaliaRestartOnly;
        }
    }

    internal static bool TryGetDataRoot(out string dataRoot, out string failureReason)
    {
        lock (DataRootLock)
        {
            if (!_dataRootResolved)
            {
                _dataRootResolved = true;
                var defaultRoot = Path.Combine(BepInEx.Paths.BepInExRootPath, DefaultDataFolder);
                // A whitespace-only setting counts as empty, so only the default directory is
                // tried.
                string requested = (_dataDirectory?.Value ?? string.Empty).Trim();

                if (!string.IsNullOrEmpty(requested))
                {
                    // On failure TryPrepareDataRoot leaves _activeDataRoot null, which lets the
                    // default branch below run. The custom reason appears only in the warning.
                    if (TryPrepareDataRoot(requested, out _activeDataRoot, out string customFailure))
                    {
                        _dataRootFailure = null;
                    }
                    else
                    {
                        _storageWarning?.Invoke(
                            $"Custom DataDirectory '{requested}' is unavailable ({customFailure}). Falling back to '{defaultRoot}'.");
                    }
                }

                // The default directory is tried only when no custom one succeeded, and its
                // failure reason is cached for every later call.
                if (_activeDataRoot == null
                    && !TryPrepareDataRoot(defaultRoot, out _activeDataRoot, out _dataRootFailure))
                {
                    _storageWarning?.Invoke(
                        $"Default data directory '{defaultRoot}' is unavailable ({_dataRootFailure}). CyroNex data files cannot be written.");
                }
            }

            // The outputs are rebuilt from the cached fields on every call, including calls after
            // the first resolution.
            dataRoot = _activeDataRoot;
            failureReason = _activeDataRoot == null
                ? _dataRootFailure ?? "CyroNex data directory is unavailable."
                : null;
            return _activeDataRoot != null;
        }
    }

    internal static bool TryGetBackupRoot(out string backupRoot, out string failureReason)
    {
        backupRoot = null;
        if (!TryGetDataRoot(out var dataRoot, out failureReason)) return false;
        // Not created here; it only appends the subfolder name to a directory that already passed
        // the write probe.
        backupRoot = Path.Combine(dataRoot, BackupFolder);
        return true;
    }

    /// <summary>
    /// Accepts a directory only after it exists and a probe file has been written, flushed to disk
    /// and deleted in it. The listed filesystem exceptions become a false result with a reason; any
    /// other exception propagates.
    /// </summary>
    static bool TryPrepareDataRoot(
        string requested,
        out string resolved,
        out string reason)
    {
        resolved = null;
        reason = null;
        string probe = null;
        try
        {
            if (!Path.IsPathFullyQualified(requested))
                throw new ArgumentException("DataDirectory must be an absolute path.");

            var fullPath = Path.GetFullPath(requested);
            var root = Path.GetPathRoot(fullPath);
            // The comparison ignores trailing separators and letter case. For example, "D:\" trims
            // to "D:", equal to its trimmed root, so it is rejected.
            if (string.Equals(
                    fullPath.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar),
                    (root ?? string.Empty).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("DataDirectory cannot be a drive root.");
            }

            Directory.CreateDirectory(fullPath);
            probe = Path.Combine(
                fullPath,
                ".CyroNex-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew fails instead of overwriting, and the random name keeps the probe from
            // clashing with existing files.
            using (var stream = new FileStream(
                       probe,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None))
            {
                stream.WriteByte(0);
                stream.Flush(flushToDisk: true);
            }
            File.Delete(probe);
            // Cleared after a successful delete so the finally block does not delete again. If the
            // delete throws, probe stays set, the finally block retries, and the method returns
            // false.
            probe = null;
            resolved = fullPath;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                      or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            reason = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
        finally
        {
            if (probe != null)
            {
                try { File.Delete(probe); } catch { /* Best-effort probe cleanup. */ }
            }
        }
    }

    /// <summary>
    /// Recovery has four outcomes. With no transaction it returns true and leaves the outputs
    /// empty. If the transaction belongs to another identity it returns false. A committed
    /// transaction is finalized and finalizedCommit is set. Any other transaction is rolled back,
    /// and the rollback supplies recoveryArchive.
    /// </summary>
    internal static bool TryRecoverInterruptedRotation(
        BackupRotationLease lease,
        string stableIdentity,
        out string recoveryArchive,
        out bool finalizedCommit,
        out string failureReason)
    {
        recoveryArchive = null;
        finalizedCommit = false;
        failureReason = null;

        // Both inputs are checked before the journal is read, so incomplete input never reaches
        // the journal.
        if (lease == null || string.IsNullOrWhiteSpace(stableIdentity))
        {
            failureReason = "Backup recovery information is incomplete.";
            return false;
        }

        if (!BackupRotationJournal.TryReadTransaction(
                lease,
                out var transaction,
                out failureReason))
        {
            return false;
        }

        if (transaction == null)
        {
            return true;
        }

        if (!string.Equals(
                transaction.StableIdentity,
                stableIdentity,
                StringComparison.Ordinal))
        {
            failureReason =
                "Interrupted transaction belongs to a different save identity.";
            return false;
        }

        if (transaction.IsCommitted)
        {
            if (!BackupRotationJournal.TryFinalizeCommittedTransaction(
                    lease,
                    stableIdentity,
                    out recoveryArchive,
                    out failureReason))
            {
                return false;
            }

            finalizedCommit = true;
            return true;
        }

        return BackupRotationJournal.TryRollbackPreparedTransaction(
            lease,
            stableIdentity,
            out recoveryArchive,
            out failureReason);
    }
   
    /// <summary>
    /// Always returns false. The message starts from the original failure, or a generic text when
    /// that is blank, and then states whether recovery failed, finalized a commit, restored the
    /// previous state, or found nothing to recover.
    /// </summary>
    static bool FailRotationWithRecovery(
        BackupRotationLease lease,
        string stableIdentity,
        string originalFailure,
        out string failureReason)
    {
        failureReason =
            string.IsNullOrWhiteSpace(originalFailure)
                ? "Backup rotation failed."
                : originalFailure;

        if (!TryRecoverInterruptedRotation(
                lease,
                stableIdentity,
                out string recoveryArchive,
                out bool finalizedCommit,
                out string recoveryFailure))
        {
            failureReason +=
                " Automatic recovery could not complete: "
                + recoveryFailure
                + " The transaction requires inspection before another rotation attempt.";
            return false;
        }

        if (finalizedCommit)
        {
            failureReason +=
                " Recovery found a committed transaction and finalized it. Verify the completed backup before retrying.";
        }
        else if (!string.IsNullOrWhiteSpace(recoveryArchive))
        {
            failureReason +=
                " The previous backup state was restored. Interrupted transaction contents were preserved in a recovery archive.";
        }
        else
        {
            failureReason +=
                " No active transaction remained when recovery was checked.";
        }

        return false;
    }

    /// <summary>
    /// Returns true only once the commit is finalized and a completion archive is named. Failures
    /// before TryPrepareTransaction return directly, because this call has not started a
    /// transaction yet. Every later step failure is routed through recovery while the lease is
    /// still held.
    /// </summary>
    internal static bool TryCompleteVerifiedStagedRotation(
        StagedBackupSnapshot snapshot,
        BackupSnapshotKind kind,
        string stableIdentity,
        Guid operationId,
        string identityDirectory,
        out string completionArchive,
        out string failureReason)
    {
        completionArchive = null;
        failureReason = null;

        if (snapshot == null
            || operationId == Guid.Empty
            || string.IsNullOrWhiteSpace(stableIdentity)
            || string.IsNullOrWhiteSpace(identityDirectory))
        {
            failureReason = "Staged rotation information is incomplete.";
            return false;
        }

        if (!BackupRotationJournal.TryAcquireIdentityLock(
                identityDirectory,
                out var lease,
                out failureReason))
        {
            return false;
        }

        // The identity lock lives until this block exits, so recovery on each failure path runs
        // under the same lock.
        using (lease)
        {
            // A transaction left by an earlier interrupted run is cleared first, so the new one is
            // never prepared on top of it.
            if (!TryRecoverInterruptedRotation(
                    lease,
                    stableIdentity,
                    out _,
                    out _,
                    out failureReason))
            {
                return false;
            }

            if (!BackupRotationService.TryVerifyStagedSnapshot(
                    snapshot,
                    kind,
                    stableIdentity,
                    operationId,
                    out failureReason))
            {
                return false;
            }

            if (!BackupRotationJournal.TryPrepareTransaction(
                    lease,
                    operationId,
                    stableIdentity,
                    out var transaction,
                    out failureReason))
            {
                return false;
            }

            // A missing transaction, or one with a different operation id, is treated as a failed
            // step and rolled back.
            if (transaction == null || transaction.OperationId != operationId)
            {
                return FailRotationWithRecovery(
                    lease,
                    stableIdentity,
                    "Prepared transaction state is inconsistent.",
                    out failureReason);
            }

            if (!BackupRotationService.TryPrepareReplacementCopies(
                    snapshot,
                    kind,
                    stableIdentity,
                    operationId,
                    lease,
                    out var replacementFailure))
            {
                return FailRotationWithRecovery(
                    lease,
                    stableIdentity,
                    "Replacement preparation failed: " + replacementFailure,
                    out failureReason);
            }

            if (!BackupRotationService.TryInstallPreparedReplacementCopies(
                    lease,
                    kind,
                    stableIdentity,
                    operationId,
                    out var installationFailure))
            {
                return FailRotationWithRecovery(
                    lease,
                    stableIdentity,
                    "Replacement installation failed: " + installationFailure,
                    out failureReason);
            }

            if (!BackupRotationJournal.TryMarkCommitted(
                    lease,
                    operationId,
                    stableIdentity,
                    out var commitFailure))
            {
                return FailRotationWithRecovery(
                    lease,
                    stableIdentity,
                    "Backup commit failed: " + commitFailure,
                    out failureReason);
            }

            if (!BackupRotationJournal.TryFinalizeCommittedTransaction(
                    lease,
                    stableIdentity,
                    out completionArchive,
                    out string finalizationFailure))
            {
                return FailRotationWithRecovery(
                    lease,
                    stableIdentity,
                    "Committed backup finalization failed: " + finalizationFailure,
                    out failureReason);
            }

            // The commit has already been finalized here, so this failure returns without recovery
            // and no cleanup runs.
            if (string.IsNullOrWhiteSpace(completionArchive))
            {
                failureReason =
                    "Backup commit completed, but no final transaction archive was confirmed.";
                return false;
            }

            // A cleanup failure is only logged as a warning; the committed backup still counts as
            // a success.
            if (!BackupRotationCleanupService.TryCleanupCommittedRotation(
                    lease,
                    snapshot,
                    operationId,
                    stableIdentity,
                    completionArchive,
                    out string cleanupFailure))
            {
                Squirrel.Warning(
                    SquirrelChannel.Backup,
                    "Backup committed, but temporary cleanup was skipped: " + cleanupFailure);
            }

            return true;
        }
    }
}
