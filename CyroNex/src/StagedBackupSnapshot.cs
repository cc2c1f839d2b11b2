/*
 * Immutable record of a staged snapshot: its staging folder, a content folder, and a file count
 * and byte total, all fixed when it is constructed.
 */
namespace CyroNex;

internal sealed class StagedBackupSnapshot
{
    internal string StagingDirectory { get; }
    internal string ContentDirectory { get; }
    internal int FileCount { get; }
    internal long TotalBytes { get; }

    internal StagedBackupSnapshot(
        string stagingDirectory,
        string contentDirectory,
        int fileCount,
        long totalBytes)
    {
        StagingDirectory = stagingDirectory;
        ContentDirectory = contentDirectory;
        FileCount = fileCount;
        TotalBytes = totalBytes;
    }
}
