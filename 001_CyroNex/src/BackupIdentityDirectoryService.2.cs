using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyroNex
{
    // Resolves and validates the readable backup folder for one character or world.
    // The folder name is only a label; the marker file carries the authoritative identity.
    internal static class BackupIdentityDirectoryService
    {
        private const int LabelLimit = 28;
        private const int HashSuffixLength = 12;
        private const string MarkerFilename = ".CyroNex.identity";
        private const string RotationLockFilename = ".CyroNex.rotation.lock";

        internal static bool TryResolve(
            BackupSnapshotKind kind,
            string stableIdentity,
            string saveFilename,
            out string identityDirectory,
            out string failureReason)
        {
            identityDirectory = null;
            failureReason = null;

            string backupRoot;
            if (string.IsNullOrWhiteSpace(stableIdentity)
                || string.IsNullOrWhiteSpace(saveFilename)
                || !SaveBackupCoordinator.TryGetBackupRoot(out backupRoot, out failureReason))
            {
                if (failureReason == null) failureReason = "Backup identity is incomplete.";
                return false;
            }

            try
            {
                string hash = ComputeIdentityHash(stableIdentity);
                string typeFolder = Path.GetFullPath(Path.Combine(
                    backupRoot,
                    kind == BackupSnapshotKind.Character ? "Characters" : "Worlds"));
                string former = Path.Combine(typeFolder, hash);
                // Example: save "My Hero!" with a hash starting "A1B2C3D4E5F6" gives
                // "My-Hero_-A1B2C3D4E5F6".
                string preferred = Path.Combine(typeFolder, SafeLabel(saveFilename) + "-" + hash.Substring(0, HashSuffixLength));
                string expectedMarker = MarkerContents(hash, stableIdentity);

                // Only existing ancestors can be checked before creation; the full check follows
                // once the folder exists.
                if (!HasNoReparseExistingAncestors(typeFolder))
                {
                    failureReason = "Backup destination contains a filesystem link.";
                    return false;
                }

                Directory.CreateDirectory(ToIoPath(typeFolder));
                // Re-checked after creation because a link could have been placed in the path
                // between the two steps.
                if (!HasNoReparseAncestors(typeFolder))
                {
                    failureReason = "Backup destination contains a filesystem link.";
                    return false;
                }
                // A plain file at either folder path blocks the whole resolve rather than being
                // overwritten.
                if (File.Exists(ToIoPath(former)) || File.Exists(ToIoPath(preferred)))
                {
                    failureReason = "A backup identity path is occupied by a file.";
                    return false;
                }

                bool formerExists = Directory.Exists(ToIoPath(former));
                bool preferredExists = Directory.Exists(ToIoPath(preferred));

                // With both folders present there is no way to tell which holds the real history,
                // so neither is touched.
                if (formerExists && preferredExists)
                {
                    failureReason = "Both the former identity folder and the readable folder exist. Neither was changed.";
                    return false;
                }

                if (preferredExists)
                {
                    if (!HasNoReparseAncestors(preferred))
                    {
                        failureReason = "Readable backup folder is a filesystem link.";
                        return false;
                    }
                    if (!TryValidateOrInitializeNewFolder(preferred, expectedMarker, out failureReason))
                        return false;
                    identityDirectory = preferred;
                    return true;
                }

                if (formerExists)
                {
                    if (!HasNoReparseAncestors(former))
                    {
                        failureReason = "Former backup folder is a filesystem link.";
                        return false;
                    }
                    // An interrupted migration or restore has to be finished first.
                    if (ExistsEither(Path.Combine(former, "Tx")) || ExistsEither(Path.Combine(former, ".CyroNexTransaction")))
                    {
                        identityDirectory = former;
                        Squirrel.Info(SquirrelChannel.Backup,
                            "[ExitBackup] Readable backup folder migration deferred: existing transaction must be handled first.");
                        return true;
                    }

                    string lockPath = Path.Combine(former, RotationLockFilename);
                    if (File.Exists(ToIoPath(lockPath))
                        && (File.GetAttributes(ToIoPath(lockPath)) & FileAttributes.ReparsePoint) != 0)
                    {
                        failureReason = "Former backup lock is a filesystem link.";
                        return false;
                    }
                    // FileShare.None makes a second game instance fail here with an IOException,
                    // reported as busy, instead of migrating concurrently.
                    using (var migrationLock = new FileStream(
                        ToIoPath(lockPath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Rechecked under the lock because another instance may have started a
                        // transaction after the first check.
                        if (ExistsEither(Path.Combine(former, "Tx")) || ExistsEither(Path.Combine(former, ".CyroNexTransaction")))
                        {
                            identityDirectory = former;
                            return true;
                        }
                        // Verifying the marker before the rename prevents a hash collision or
                        // foreign folder from being adopted under the readable name.
                        if (!TryValidateOrCreateMarker(former, expectedMarker, out failureReason))
                            return false;
                    }

                    // The lock is released before this point, so the readable path is checked
                    // again just before the move.
                    if (ExistsEither(preferred))
                    {
                        failureReason = "Readable backup folder appeared during migration. Former backups were left untouched.";
                        return false;
                    }
                    Directory.Move(ToIoPath(former), ToIoPath(preferred));
                    identityDirectory = preferred;
                    Squirrel.Info(SquirrelChannel.Backup,
                        "[ExitBackup] Backup folder migrated to readable name: " + Path.GetFileName(preferred) + ".");
                    return true;
                }

                // CreateDirectory succeeds on an existing folder, so a racing creator's folder is
                // then judged by its marker and contents.
                Directory.CreateDirectory(ToIoPath(preferred));
                if (!HasNoReparseAncestors(preferred) || !TryValidateOrInitializeNewFolder(preferred, expectedMarker, out failureReason))
                {
                    if (failureReason == null) failureReason = "New backup folder is a filesystem link.";
                    return false;
                }

                identityDirectory = preferred;
                return true;
            }
            catch (IOException ex)
            {
                failureReason = "Backup folder is busy or unavailable: " + ex.Message;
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

        private static bool TryValidateOrInitializeNewFolder(string directory, string expectedMarker, out string reason)
        {
            reason = null;
            // A folder that already has a marker is judged only by it, whatever else it contains.
            if (File.Exists(ToIoPath(Path.Combine(directory, MarkerFilename))))
                return TryValidateOrCreateMarker(directory, expectedMarker, out reason);

            // An existing folder without the marker is not automatically ours, even if its
            // name looks similar. Only adopt it while empty; never adopt by character name.
            foreach (string _ in Directory.EnumerateFileSystemEntries(ToIoPath(directory)))
            {
                reason = "Readable backup folder has no identity marker and contains unknown data. Nothing was changed.";
                return false;
            }
            return TryValidateOrCreateMarker(directory, expectedMarker, out reason);
        }

        private static bool TryValidateOrCreateMarker(string directory, string expected, out string reason)
        {
            reason = null;
            string path = Path.Combine(directory, MarkerFilename);
            if (File.Exists(ToIoPath(path)))
            {
                // A linked marker or one over 4096 bytes counts as a mismatch, not as an error.
                if ((File.GetAttributes(ToIoPath(path)) & FileAttributes.ReparsePoint) != 0
                    || new FileInfo(ToIoPath(path)).Length > 4096
                    || !string.Equals(File.ReadAllText(ToIoPath(path), Encoding.UTF8), expected, StringComparison.Ordinal))
                {
                    reason = "Backup identity marker does not match this save. The folder was left untouched.";
                    return false;
                }
                return true;
            }

            // Publish atomically so another game instance cannot observe a half-written marker.
            string temporary = Path.Combine(Path.GetDirectoryName(directory),
                ".CyroNex-identity-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (var stream = new FileStream(ToIoPath(temporary), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(expected);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Move throws if a marker appeared meanwhile, and that surfaces as the busy
            // IOException rather than a silent overwrite.
            File.Move(ToIoPath(temporary), ToIoPath(path));
            return true;
        }

        private static bool ExistsEither(string path)
        {
            return Directory.Exists(ToIoPath(path)) || File.Exists(ToIoPath(path));
        }

        /// <summary>
        /// Produces 64 uppercase hex characters; only the first 12 are used in the readable name.
        /// </summary>
        private static string ComputeIdentityHash(string identity)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty);
        }

        private static string MarkerContents(string hash, string identity)
        {
            // The identity is Base64 encoded so newlines in it cannot break the line-based layout.
            return "CyroNexIdentityV1\n" + hash + "\n"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(identity)) + "\n";
        }

        /// <summary>
        /// Keeps at most 28 characters, replacing spaces with '-' and other symbols with '_'; if
        /// trimming leaves nothing, "Save" is used.
        /// </summary>
        private static string SafeLabel(string name)
        {
            var label = new StringBuilder(LabelLimit);
            foreach (char c in name)
            {
                if (label.Length >= LabelLimit) break;
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.') label.Append(c);
                else if (c == ' ') label.Append('-');
                else label.Append('_');
            }
            string result = label.ToString().Trim(' ', '-', '_', '.');
            return result.Length == 0 ? "Save" : result;
        }

        private static string ToIoPath(string path)
        {
            string full = Path.GetFullPath(path);
            // Only on Windows and at 240 characters or more is the extended-length prefix added,
            // with UNC shares rewritten to the \\?\UNC\ form.
            if (Path.DirectorySeparatorChar != '\\' || full.Length < 240) return full;
            if (!full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\" + full;
            return @"\\?\UNC\" + full.Substring(2);
        }

        private static bool HasNoReparseAncestors(string directory)
        {
            string current = Path.GetFullPath(directory);
            while (!string.IsNullOrEmpty(current))
            {
                // A missing ancestor fails the check, so this is only for folders that must
                // already exist.
                if (!Directory.Exists(ToIoPath(current))
                    || (File.GetAttributes(ToIoPath(current)) & FileAttributes.ReparsePoint) != 0) return false;
                string parent = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
                current = parent;
            }
            return true;
        }

        private static bool HasNoReparseExistingAncestors(string directory)
        {
            string current = Path.GetFullPath(directory);
            while (!string.IsNullOrEmpty(current))
            {
                // Missing segments are skipped, so this can run before the folder is created.
                if (ExistsEither(current)
                    && (File.GetAttributes(ToIoPath(current)) & FileAttributes.ReparsePoint) != 0)
                    return false;
                string parent = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                    break;
                current = parent;
            }
            return true;
        }
    }

    // Owns the OS file lock for the whole replace/commit window;
    // Dispose releases it.
    internal sealed class BackupRotationLease : IDisposable
    {
        private readonly FileStream _lockStream;

        internal string IdentityDirectory { get; }

        internal BackupRotationLease(string identityDirectory, FileStream lockStream)
        {
            IdentityDirectory = identityDirectory;
            _lockStream = lockStream;
        }

        public void Dispose()
        {
            // Releases the OS file lock that keeps peer instances away.
            _lockStream?.Dispose();
        }
    }

    internal sealed class BackupRotationJournalState
    {
        internal Guid OperationId { get; }
        internal string StableIdentity { get; }
        internal bool HadBackup1 { get; }
        internal bool HadBackup2 { get; }
        internal bool HadBackup3 { get; }
        internal bool IsCommitted { get; }

        internal BackupRotationJournalState(Guid operationId, string stableIdentity, bool hadBackup1, bool hadBackup2, bool hadBackup3, bool isCommitted)
        {
            OperationId = operationId;
            StableIdentity = stableIdentity;
            HadBackup1 = hadBackup1;
            HadBackup2 = hadBackup2;
            HadBackup3 = hadBackup3;
            IsCommitted = isCommitted;
        }
    }

    internal static class BackupRotationCleanupService
    {
        private const string StagingFolder = ".CyroNexStaging";
        private const string CompletedPrefix = ".CyroNexCommitted-";

        internal static bool TryCleanupCommittedRotation(
            BackupRotationLease lease, StagedBackupSnapshot snapshot,
            Guid operationId, string stableIdentity, string completionArchive, out string failureReason)
        {
            failureReason = null;
            if (lease == null || snapshot == null || operationId == Guid.Empty
                || string.IsNullOrWhiteSpace(stableIdentity) || string.IsNullOrWhiteSpace(completionArchive))
            {
                failureReason = "Completed cleanup information is incomplete.";
                return false;
            }

            string backupRoot;
            if (!SaveBackupCoordinator.TryGetBackupRoot(out backupRoot, out failureReason)) return false;

            // Diagnostic context: while deleting large directories the IO call inside a
            // catch only knows a raw exception (e.g. "unknown error (0xe9)"), not which
            // path or step failed. Tracking the current step and target here lets the
            // failure message name them without capturing anything that isn't already a
            // local in this method.
            string cleanupStep = "resolving completed backup paths";
            string cleanupTarget = lease.IdentityDirectory;
            try
            {
                string identity = Path.GetFullPath(lease.IdentityDirectory);
                string suppliedCompletionArchive = Path.GetFullPath(completionArchive);
                string expectedCompletionArchive = Path.GetFullPath(Path.Combine(identity, CompletedPrefix + operationId.ToString("N")));
                cleanupStep = "verifying committed archive";
                cleanupTarget = suppliedCompletionArchive;
                // Only the archive named for this exact operation id under the identity folder is
                // accepted, and its journal and marker must match before any deletion starts.
                if (!SamePath(suppliedCompletionArchive, expectedCompletionArchive)
                    || !Directory.Exists(ToIoPath(suppliedCompletionArchive)) || !HasNoReparseAncestors(identity)
                    || !IsVerifiedCompletedArchive(suppliedCompletionArchive, operationId, stableIdentity))
                {
                    failureReason = "The newly committed archive could not be verified.";
                    return false;
                }

                string stagingRoot = Path.GetFullPath(Path.Combine(backupRoot, StagingFolder));
                string stagingDirectory = Path.GetFullPath(snapshot.StagingDirectory);
                string contentDirectory = Path.Combine(stagingDirectory, "Files");
                string stagingName = Path.GetFileName(stagingDirectory);
                cleanupStep = "validating completed staging directory";
                cleanupTarget = stagingDirectory;
                // The staging folder must sit directly under the staging root, belong to this
                // operation id and hold a Files subfolder; otherwise nothing is deleted.
                if (!SamePath(Path.GetDirectoryName(stagingDirectory), stagingRoot)
                    || !SamePath(snapshot.ContentDirectory, contentDirectory) || !HasNoReparseAncestors(stagingRoot)
                    || stagingName.Length != 65 || !stagingName.StartsWith(operationId.ToString("N") + "-", StringComparison.OrdinalIgnoreCase)
                    || !Guid.TryParseExact(stagingName.Substring(33), "N", out _) || !Directory.Exists(ToIoPath(stagingDirectory))
                    || !Directory.Exists(ToIoPath(contentDirectory)))
                {
                    failureReason = "Completed staging path did not match its operation.";
                    return false;
                }
                if (!HasNoReparsePoints(stagingDirectory))
                {
                    failureReason = "Completed staging contains an unsafe filesystem link.";
                    return false;
                }

                var committedArchives = new List<string>();
                cleanupStep = "enumerating older committed archives";
                cleanupTarget = identity;
                // Archives that fail verification or whose suffix is not a GUID are skipped and
                // left on disk, so unknown folders matching the pattern are never deleted.
                foreach (string item in Directory.GetDirectories(ToIoPath(identity), ".CyroNexCommitted-*", SearchOption.TopDirectoryOnly))
                {
                    string fullArchive = FromIoPath(item);
                    // The newly committed archive is excluded, so it always survives cleanup.
                    if (!SamePath(fullArchive, suppliedCompletionArchive))
                    {
                        string name = Path.GetFileName(fullArchive);
                        if (name.StartsWith(CompletedPrefix, StringComparison.Ordinal)
                            && Guid.TryParseExact(name.Substring(CompletedPrefix.Length), "N", out Guid itemOperation))
                        {
                            cleanupStep = "verifying older committed archive";
                            cleanupTarget = fullArchive;
                            // Verification runs before any deletion, so a failure here leaves both
                            // staging and every archive intact.
                            if (IsVerifiedCompletedArchive(fullArchive, itemOperation, stableIdentity)) committedArchives.Add(fullArchive);
                        }
                    }
                }

                cleanupStep = "deleting completed staging directory";
                cleanupTarget = stagingDirectory;
                // The recursive flag forces the extended-length prefix on Windows even for short
                // paths, so deep entries inside the tree stay reachable while deleting; the
                // staging tree is removed before any older archive.
                Directory.Delete(ToIoPath(stagingDirectory, true), true);

                foreach (string archive in committedArchives)
                {
                    // Only verified old committed archives are removed. The supplied one remains,
                    // and the backup roots themselves are never the delete target.
                    cleanupStep = "deleting older committed archive";
                    cleanupTarget = archive;
                    Directory.Delete(ToIoPath(archive, true), true);
                }
                return true;
            }
            catch (IOException ex)
            {
                failureReason = DescribeCleanupException(cleanupStep, cleanupTarget, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                failureReason = DescribeCleanupException(cleanupStep, cleanupTarget, ex);
            }
            catch (ArgumentException ex)
            {
                failureReason = DescribeCleanupException(cleanupStep, cleanupTarget, ex);
            }
            catch (NotSupportedException ex)
            {
                failureReason = DescribeCleanupException(cleanupStep, cleanupTarget, ex);
            }
            return false;
        }

        // HResult is what distinguishes e.g. a legitimate sharing violation (someone
        // reopened part of the written backup) from the "general failure / 0xe9"-class
        // errors seen when deleting a tree under an external/removable drive - so the
        // next attempt's log line says what actually happened instead of only the type.
        private static string DescribeCleanupException(string step, string path, Exception exception)
        {
            return "Temporary backup cleanup failed while " + step + "; target=" + path
                + "; exception=" + exception.GetType().Name
                + "; HRESULT=0x" + exception.HResult.ToString("X8")
                + "; detail=" + exception.Message;
        }

        /// <summary>
        /// Treats an archive as committed only when it has no links anywhere inside, matching
        /// journal and marker lines, and no unexpected entries.
        /// </summary>
        private static bool IsVerifiedCompletedArchive(string archive, Guid operationId, string stableIdentity)
        {
            if (!Directory.Exists(ToIoPath(archive)) || !HasNoReparsePoints(archive)) return false;
            string journal = Path.Combine(archive, "prepared.journal");
            string marker = Path.Combine(archive, "committed.marker");
            // A rollback.completed file disqualifies the archive, and the size caps keep
            // ContainsExactLine from reading large files.
            if (!File.Exists(ToIoPath(journal)) || !File.Exists(ToIoPath(marker))
                || File.Exists(ToIoPath(Path.Combine(archive, "rollback.completed")))
                || new FileInfo(ToIoPath(journal)).Length > 4096 || new FileInfo(ToIoPath(marker)).Length > 256) return false;
            string operation = "OperationId=" + operationId.ToString("N");
            string stableLine = "StableIdentity=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(stableIdentity));
            if (!ContainsExactLine(journal, "JournalVersion=1") || !ContainsExactLine(journal, operation)
                || !ContainsExactLine(journal, stableLine) || !ContainsExactLine(marker, operation)) return false;
            // Only the journal, the marker and the slot folders Old-1..3 and New-1..3 may appear;
            // any other entry makes the archive unverified so it is kept.
            foreach (string item in Directory.GetFileSystemEntries(ToIoPath(archive)))
            {
                string full = FromIoPath(item);
                string name = Path.GetFileName(full);
                if (File.Exists(ToIoPath(full)))
                {
                    if (name != "prepared.journal" && name != "committed.marker") return false;
                }
                else
                {
                    bool allowed = false;
                    for (int slot = 1; slot <= 3; slot++)
                        if (name == "Old-" + slot || name == "New-" + slot) allowed = true;
                    if (!allowed) return false;
                }
            }
            return true;
        }

        private static bool ContainsExactLine(string file, string expected)
        {
            foreach (string line in File.ReadAllLines(ToIoPath(file)))
                if (string.Equals(line, expected, StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool SamePath(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
            return string.Equals(Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        private static string ToIoPath(string path, bool recursive = false)
        {
            // Incoming paths may already carry the extended-length prefix, so it is stripped first
            // to avoid doubling it.
            string full = Path.GetFullPath(FromIoPath(path));
            if (Path.DirectorySeparatorChar != '\\' || (!recursive && full.Length < 240)) return full;
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + full.Substring(2);
            return @"\\?\" + full;
        }

        private static string FromIoPath(string path)
        {
            if (Path.DirectorySeparatorChar != '\\') return path;
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path;
        }

        private static bool HasNoReparsePoints(string root)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string current = stack.Pop();
                FileAttributes attributes = File.GetAttributes(ToIoPath(current));
                // The root itself must be a real directory, not a file or a link.
                if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0) return false;
                foreach (string entry in Directory.GetFileSystemEntries(ToIoPath(current)))
                {
                    string full = FromIoPath(entry);
                    FileAttributes entryAttributes = File.GetAttributes(ToIoPath(full));
                    // Links are rejected without being followed, so the walk never leaves the tree
                    // being checked.
                    if ((entryAttributes & FileAttributes.ReparsePoint) != 0) return false;
                    if ((entryAttributes & FileAttributes.Directory) != 0) stack.Push(full);
                }
            }
            return true;
        }

        private static bool HasNoReparseAncestors(string directory)
        {
            string current = Path.GetFullPath(directory);
            while (!string.IsNullOrEmpty(current))
            {
                if (!Directory.Exists(ToIoPath(current)) || (File.GetAttributes(ToIoPath(current)) & FileAttributes.ReparsePoint) != 0) return false;
                string parent = Path.GetDirectoryName(current);
                // Stops at the volume root, where GetDirectoryName returns null or the same path.
                if (string.IsNullOrEmpty(parent) || SamePath(current, parent)) break;
                current = parent;
            }
            return true;
        }
    }
}
