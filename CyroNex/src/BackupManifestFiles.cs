/*
 * Renames backup manifests from the former ".txt" name to the current name, and chooses which name
 * a reader should open. MigrateExisting scans the "Characters", "Worlds" and ".CyroNexStaging"
 * folders of a fully qualified backup root. It skips links and "Files" folders and renames a
 * manifest only when the current name is absent, then restores the folder's last write time.
 * Problems are reported through the optional warning callback instead of being thrown. A failure
 * in one folder stops only that folder's subtree. Having both names at once counts as a conflict
 * when reading.
 */
using System;
using System.IO;
using System.Security;

namespace CyroNex;

/// <summary>
/// Startup-safe filename migration. Directory metadata is processed before
/// file contents are read, and only one recognized filename is moved.
/// </summary>
internal static class BackupManifestFiles
{
    internal const string CurrentFilename = "backup-manifest.mscmanifest";
    internal const string LegacyFilename = "backup-manifest.txt";

    /// <summary>Uses the current format, falling back only when no current file exists.</summary>
    internal static string PathForRead(string directory)
    {
        // Having neither file returns the current name, so callers see a missing current manifest.
        // Having both throws instead of guessing.
        var current = Path.Combine(directory, CurrentFilename);
        var legacy = Path.Combine(directory, LegacyFilename);
        var hasCurrent = File.Exists(current);
        var hasLegacy = File.Exists(legacy);
        if (hasCurrent && hasLegacy)
            throw new IOException("Backup contains two conflicting manifest filenames.");
        if (!hasCurrent && hasLegacy) return legacy;
        return current;
    }

    internal static bool Exists(string directory)
    {
        var current = File.Exists(Path.Combine(directory, CurrentFilename));
        var legacy = File.Exists(Path.Combine(directory, LegacyFilename));
        // Exactly one of the two names must be present. Both present counts the same as none.
        return current != legacy;
    }

    internal static void MigrateExisting(string backupRoot, Action<string> warning)
    {
        // A blank or relative root is ignored without a warning.
        if (string.IsNullOrWhiteSpace(backupRoot) || !Path.IsPathFullyQualified(backupRoot))
            return;
        try
        {
            var rootFullPath = ToIoPath(backupRoot);
            if (!Directory.Exists(rootFullPath)
                || (File.GetAttributes(rootFullPath) & FileAttributes.ReparsePoint) != 0) return;
            // Only these three top folders are scanned. Anything else under the root is left
            // alone.
            foreach (var child in new[] { "Characters", "Worlds", ".CyroNexStaging" })
            {
                var path = Path.Combine(rootFullPath, child);
                if (Directory.Exists(path)) Scan(path, 0, warning);
            }
        }
        catch (Exception exception) when (exception is IOException
            || exception is UnauthorizedAccessException || exception is ArgumentException
            || exception is PathTooLongException || exception is NotSupportedException
            || exception is SecurityException)
        {
            if (warning != null)
                warning("Backup manifest migration could not inspect '" + backupRoot + "': " + exception.Message);
        }
    }

    /// <summary>
    /// Uses Windows extended-length paths for explicit filesystem calls without
    /// changing the original-case paths saved in backup manifests.
    /// </summary>
    private static string ToIoPath(string path)
    {
        // Unlike the other path helpers, this one adds the extended prefix to every Windows path
        // not already prefixed, whatever its length. For example, "C:\B" becomes "\\?\C:\B". The
        // Scan paths below inherit the prefix from the root.
        var full = Path.GetFullPath(path);
        if (Path.DirectorySeparatorChar != '\\' || full.StartsWith(@"\\?\", StringComparison.Ordinal))
            return full;
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\UNC\" + full.Substring(2);
        return @"\\?\" + full;
    }

    private static void Scan(string directory, int depth, Action<string> warning)
    {
        // The three top folders are depth 0, so folders up to six levels below them are visited
        // and deeper ones are ignored without a warning.
        if (depth > 6) return;
        try
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                if (warning != null) warning("Skipped backup-manifest migration through a link: " + directory);
                return;
            }
            // Folders named "Files", compared case-insensitively, are skipped together with their
            // whole subtree, so manifests are looked for only outside content folders.
            if (string.Equals(Path.GetFileName(directory), "Files",
                StringComparison.OrdinalIgnoreCase)) return;

            var legacy = Path.Combine(directory, LegacyFilename);
            var current = Path.Combine(directory, CurrentFilename);
            if (File.Exists(legacy))
            {
                if (File.Exists(current))
                {
                    if (warning != null) warning("Backup has both manifest formats; left untouched: " + directory);
                }
                else if ((File.GetAttributes(legacy) & FileAttributes.ReparsePoint) != 0)
                {
                    if (warning != null) warning("Skipped linked backup manifest: " + legacy);
                }
                else
                {
                    // The rename updates the folder's write time. The value is read before the
                    // rename and written back afterwards. A failure to restore it only produces a
                    // warning, and the rename stays.
                    var lastWriteUtc = Directory.GetLastWriteTimeUtc(directory);
                    File.Move(legacy, current);
                    try { Directory.SetLastWriteTimeUtc(directory, lastWriteUtc); }
                    catch (Exception exception) when (exception is IOException
                        || exception is UnauthorizedAccessException)
                    {
                        if (warning != null)
                            warning("Backup manifest renamed but folder timestamp could not be restored: "
                                + directory + " (" + exception.Message + ")");
                    }
                }
            }

            // Each child is scanned in its own call with its own exception filter, so an error in
            // one subtree does not stop its siblings.
            foreach (var child in Directory.EnumerateDirectories(directory))
                Scan(child, depth + 1, warning);
        }
        catch (Exception exception) when (exception is IOException
            || exception is UnauthorizedAccessException || exception is ArgumentException
            || exception is PathTooLongException || exception is NotSupportedException
            || exception is SecurityException)
        {
            if (warning != null)
                warning("Could not migrate a backup manifest under '" + directory
                    + "': " + exception.Message + ". Existing files were retained.");
        }
    }
}
