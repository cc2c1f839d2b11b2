/*
 * After a rotation is committed, deletes the staging transaction folder and any older committed
 * archives for the same identity. It first proves that the new archive sits at the expected name
 * inside the leased identity folder and passes the archive content checks. It also proves that the
 * staging folder is named after the operation and is free of links. Older archives are collected,
 * and each must pass the same checks, before anything is deleted. Then staging is removed first
 * and the old archives after it. A running step label and path go into every exception reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CyroNex;

/// <summary>
/// Removes retained backup transaction storage only after a fresh
/// stable-identity-aware scan proves the newly committed archive is intact.
/// </summary>
internal static class BackupRotationCleanupService
{
    private const string StagingFolder = ".CyroNexStaging";
    private const string CompletedPrefix = ".CyroNexCommitted-";

    /// <summary>
    /// The lease supplies the identity folder. Returns true only when every deletion succeeded. A
    /// failure partway through leaves the deletions already done in place.
    /// </summary>
    internal static bool TryCleanupCommittedRotation(
        BackupRotationLease lease, StagedBackupSnapshot snapshot,
        Guid operationId, string stableIdentity, string completionArchive,
        out string failureReason)
    {
        failureReason = null;
        if (lease == null || snapshot == null
            || operationId == Guid.Empty || string.IsNullOrWhiteSpace(stableIdentity)
            || string.IsNullOrWhiteSpace(completionArchive))
        {
            failureReason = "Completed cleanup information is incomplete.";
            return false;
        }
        if (!SaveBackupCoordinator.TryGetBackupRoot(out var root, out failureReason))
            return false;

        var currentTarget = "resolving completed backup paths";
        var currentPath = lease.IdentityDirectory;
        try
        {
            var identityRoot = Path.GetFullPath(lease.IdentityDirectory);
            var completedPath = Path.GetFullPath(completionArchive);
            // The committed archive must be exactly the identity folder plus ".CyroNexCommitted-"
            // and the operation id as 32 hex digits.
            var expectedCompletedPath = Path.GetFullPath(Path.Combine(
                identityRoot, CompletedPrefix + operationId.ToString("N")));
            currentTarget = "verifying committed archive";
            currentPath = completedPath;
            // Name, existence, link-free ancestors and archive contents must all hold for the new
            // archive before any cleanup starts.
            if (!SamePath(completedPath, expectedCompletedPath)
                || !System.IO.Directory.Exists(ToIoPath(completedPath))
                || !HasNoReparseAncestors(identityRoot)
                || !IsVerifiedCompletedArchive(completedPath, operationId, stableIdentity))
            {
                failureReason = "The newly committed archive could not be verified.";
                return false;
            }

            var stagingRoot = Path.GetFullPath(Path.Combine(root, StagingFolder));
            var transaction = Path.GetFullPath(snapshot.StagingDirectory);
            var content = Path.Combine(transaction, "Files");
            var transactionName = Path.GetFileName(transaction);
            currentTarget = "validating completed staging directory";
            currentPath = transaction;
            // The transaction folder must sit directly in the staging root and be named
            // "<operation id>-<second GUID>", both in 32-digit form. That makes 32 + 1 + 32 = 65
            // characters, and the GUID part after the dash starts at index 33. Its content folder
            // must be "Files" inside it.
            if (!SamePath(Path.GetDirectoryName(transaction), stagingRoot)
                || !SamePath(snapshot.ContentDirectory, content)
                || !HasNoReparseAncestors(stagingRoot)
                || transactionName.Length != 32 + 1 + 32
                || !transactionName.StartsWith(operationId.ToString("N") + "-", StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(transactionName.Substring(33), "N", out _)
                || !System.IO.Directory.Exists(ToIoPath(transaction))
                || !System.IO.Directory.Exists(ToIoPath(content)))
            {
                failureReason = "Completed staging path did not match its operation.";
                return false;
            }
            if (!HasNoReparsePoints(transaction))
            {
                failureReason = "Completed staging contains an unsafe filesystem link.";
                return false;
            }

            // Collect every older verified committed archive before anything is deleted.
            var oldArchives = new List<string>();
            currentTarget = "enumerating older committed archives";
            currentPath = identityRoot;
            // Only subfolders whose names begin with the exact prefix and end in a 32-digit GUID
            // are considered. One that fails verification, for example because it belongs to
            // another identity or has a rollback file, is kept rather than deleted.
            foreach (var candidate in System.IO.Directory.GetDirectories(
                ToIoPath(identityRoot), CompletedPrefix + "*", SearchOption.TopDirectoryOnly))
            {
                var archive = FromIoPath(candidate);
                if (SamePath(archive, completedPath)) continue;
                var name = Path.GetFileName(archive);
                if (name.StartsWith(CompletedPrefix, StringComparison.Ordinal)
                    && Guid.TryParseExact(name.Substring(CompletedPrefix.Length), "N", out var oldOperationId))
                {
                    currentTarget = "verifying older committed archive";
                    currentPath = archive;
                    if (IsVerifiedCompletedArchive(archive, oldOperationId, stableIdentity))
                        oldArchives.Add(archive);
                }
            }

            currentTarget = "deleting completed staging directory";
            currentPath = transaction;
            // Recursive deletes always use the extended path form on Windows. Staging is removed
            // before the old archives, so the old archives are still present if staging deletion
            // throws.
            System.IO.Directory.Delete(ToIoPath(transaction, recursive: true), recursive: true);
            foreach (var oldArchive in oldArchives)
            {
                currentTarget = "deleting older committed archive";
                currentPath = oldArchive;
                System.IO.Directory.Delete(ToIoPath(oldArchive, recursive: true), recursive: true);
            }
            return true;
        }
        catch (IOException exception)
        {
            failureReason = DescribeCleanupException(currentTarget, currentPath, exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            failureReason = DescribeCleanupException(currentTarget, currentPath, exception);
        }
        catch (ArgumentException exception)
        {
            failureReason = DescribeCleanupException(currentTarget, currentPath, exception);
        }
        catch (NotSupportedException exception)
        {
            failureReason = DescribeCleanupException(currentTarget, currentPath, exception);
        }
        return false;
    }

    private static string DescribeCleanupException(
        string step, string path, Exception exception)
    {
        // Builds one line holding the step, the path, the exception type, its HRESULT as eight
        // uppercase hex digits and its message.
        return "Temporary backup cleanup failed while " + step
            + "; target=" + path
            + "; exception=" + exception.GetType().Name
            + "; HRESULT=0x" + exception.HResult.ToString("X8")
            + "; detail=" + exception.Message;
    }

    /// <summary>
    /// An archive passes only if it exists, holds no links anywhere, and has "prepared.journal" of
    /// at most 4096 bytes and "committed.marker" of at most 256 bytes. It must have no
    /// "rollback.completed" file and no other top-level files. Its only folders may be "Old-1" to
    /// "Old-3" and "New-1" to "New-3".
    /// </summary>
    private static bool IsVerifiedCompletedArchive(
        string archive, Guid operationId, string stableIdentity)
    {
        if (!System.IO.Directory.Exists(ToIoPath(archive)) || !HasNoReparsePoints(archive)) return false;
        var journal = Path.Combine(archive, "prepared.journal");
        var marker = Path.Combine(archive, "committed.marker");
        if (!File.Exists(ToIoPath(journal)) || !File.Exists(ToIoPath(marker))
            || File.Exists(ToIoPath(Path.Combine(archive, "rollback.completed")))
            || new FileInfo(ToIoPath(journal)).Length > 4096
            || new FileInfo(ToIoPath(marker)).Length > 256) return false;

        // For the identity "abc", the expected line is "StableIdentity=YWJj". The operation line
        // uses the GUID as 32 lowercase hex digits.
        var expectedOperation = "OperationId=" + operationId.ToString("N");
        var expectedIdentity = "StableIdentity="
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(stableIdentity));
        if (!ContainsExactLine(journal, "JournalVersion=1")
            || !ContainsExactLine(journal, expectedOperation)
            || !ContainsExactLine(journal, expectedIdentity)
            || !ContainsExactLine(marker, expectedOperation)) return false;

        foreach (var entry in System.IO.Directory.GetFileSystemEntries(ToIoPath(archive)))
        {
            var child = FromIoPath(entry);
            var name = Path.GetFileName(child);
            if (File.Exists(ToIoPath(child)))
            {
                if (name != "prepared.journal" && name != "committed.marker") return false;
                continue;
            }
            var isData = false;
            for (var slot = 1; slot <= 3; slot++)
            {
                if (name == "Old-" + slot || name == "New-" + slot) { isData = true; break; }
            }
            if (!isData) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares whole lines ordinally, without trimming. ReadAllLines splits on both "\r\n" and
    /// "\n", so either line ending matches.
    /// </summary>
    private static bool ContainsExactLine(string file, string expected)
    {
        foreach (var line in File.ReadAllLines(ToIoPath(file)))
            if (string.Equals(line, expected, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Blank input never matches. Full paths are compared case-insensitively with trailing
    /// separators removed, so "C:\A\" equals "c:\a".
    /// </summary>
    private static bool SamePath(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        return string.Equals(
            Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ordinary-length extended paths are reserved for recursive deletion.
    /// </summary>
    private static string ToIoPath(string path, bool recursive = false)
    {
        // The input is first stripped of any extended prefix, so a path from an enumeration is
        // never prefixed twice. With recursive set, every Windows path gets the prefix; otherwise
        // only paths of 240 characters or more do.
        var full = Path.GetFullPath(FromIoPath(path));
        if (Path.DirectorySeparatorChar != '\\' || (!recursive && full.Length < 240)) return full;
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\UNC\" + full.Substring(2);
        return @"\\?\" + full;
    }

    private static string FromIoPath(string path)
    {
        // Turns "\\?\UNC\server\share" back into "\\server\share" and "\\?\C:\x" into "C:\x".
        // Non-Windows paths are returned unchanged.
        if (Path.DirectorySeparatorChar != '\\') return path;
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + path.Substring(8);
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return path.Substring(4);
        return path;
    }

    private static bool HasNoReparsePoints(string root)
    {
        // Iterative depth-first walk of the whole tree. The root must be a directory that is not a
        // link. Any link found fails at once and is never descended into.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            var directoryAttributes = File.GetAttributes(ToIoPath(directory));
            if ((directoryAttributes & FileAttributes.ReparsePoint) != 0
                || (directoryAttributes & FileAttributes.Directory) == 0)
            {
                return false;
            }
            foreach (var entry in System.IO.Directory.GetFileSystemEntries(ToIoPath(directory)))
            {
                var child = FromIoPath(entry);
                var attributes = File.GetAttributes(ToIoPath(child));
                if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(child);
            }
        }
        return true;
    }

    /// <summary>
    /// Every level from the directory up to the root must exist and not be a reparse point.
    /// SamePath detects the root, where the parent no longer changes.
    /// </summary>
    private static bool HasNoReparseAncestors(string directory)
    {
        var cursor = Path.GetFullPath(directory);
        while (!string.IsNullOrEmpty(cursor))
        {
            if (!System.IO.Directory.Exists(ToIoPath(cursor))
                || (File.GetAttributes(ToIoPath(cursor)) & FileAttributes.ReparsePoint) != 0) return false;
            var parent = Path.GetDirectoryName(cursor);
            if (string.IsNullOrEmpty(parent) || SamePath(cursor, parent)) break;
            cursor = parent;
        }
        return true;
    }
}
