/*
 * Keeps a two-deep history of session logs. At shutdown, Save copies the live log through a
 * temporary file into the destination, which its messages call the PendingSession. At the next
 * startup, PromotePending turns that file into LogOutput-1 and moves the previous LogOutput-1 to
 * LogOutput-2. Legacy filenames are moved to the new names before rotation. LogSessionLogState
 * lists the directory before and after each phase for diagnosis and never throws.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace CyroNex;

internal static class SessionLogBackup
{
    internal const string BackupFilename = "LogOutput-1.txt";
    internal const string OlderFilename = "LogOutput-2.txt";
    internal const string PendingFilename = "LogOutput-PendingSession.txt";

    /// <summary>
    /// Returns false when no pending file exists and true after rotating. It throws when the
    /// pending file is empty, or when a move or replace fails. For example, with Pending, -1 and -2
    /// present, Pending becomes -1, the old -1 becomes -2, and the old -2 is lost. With no -1,
    /// Pending is simply moved to -1 and -2 is left alone.
    /// </summary>
    internal static bool PromotePending(string directory)
    {
        LogSessionLogState("Startup - Before Rotation", directory);

        // A legacy file is renamed only when the new name is free; otherwise both files stay as
        // they are.
        MigrateLegacyFile(directory, "LogOutput-PreviousSession.txt", BackupFilename);
        MigrateLegacyFile(directory, "LogOutput-2SessionsAgo.txt", OlderFilename);

        string pendingPath = Path.Combine(directory, PendingFilename);

        if (!File.Exists(pendingPath))
        {
            Squirrel.Info(
                SquirrelChannel.SessionLog,
                "No PendingSession file found. Startup rotation skipped."
            );

            LogSessionLogState(
                "Startup - Rotation Skipped",
                directory
            );

            return false;
        }

        var pendingInfo = new FileInfo(pendingPath);

        // An empty pending file throws before anything moves, so the existing -1 and -2 survive.
        if (pendingInfo.Length == 0)
        {
            throw new IOException(
                "The pending session log is empty; log history was kept."
            );
        }

        string olderPath = Path.Combine(directory, OlderFilename);
        string currentPath = Path.Combine(directory, BackupFilename);

        // File.Replace needs an existing destination, so a first rotation falls back to a plain
        // move.
        bool currentExisted = File.Exists(currentPath);
        if (currentExisted)
        {
            File.Replace(
                pendingPath,
                currentPath,
                olderPath
            );
        }
        else
        {
            File.Move(
                pendingPath,
                currentPath
            );
        }

        LogSessionLogState(
            "Startup - After Rotation",
            directory
        );

        return true;
    }

    /// <summary>
    /// Any failure while listing is reduced to a warning, so diagnostics never interrupt rotation
    /// or backup.
    /// </summary>
    private static void LogSessionLogState(
        string phase,
        string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                Squirrel.Warning(
                    SquirrelChannel.SessionLog,
                    phase + ": Log directory does not exist."
                );

                return;
            }

            string[] files = Directory.GetFiles(
                directory,
                "LogOutput*",
                SearchOption.TopDirectoryOnly
            );

            // Sorted so each log lists the files in a stable, case-insensitive order.
            Array.Sort(
                files,
                StringComparer.OrdinalIgnoreCase
            );

            Squirrel.Info(
                SquirrelChannel.SessionLog,
                phase + ": Found " + files.Length + " LogOutput files."
            );

            foreach (string path in files)
            {
                var info = new FileInfo(path);

                Squirrel.Info(
                    SquirrelChannel.SessionLog,
                    phase
                    + " | Name=" + info.Name
                    + " | Extension=" + info.Extension
                    + " | Bytes=" + info.Length
                    + " | ModifiedUTC="
                    + info.LastWriteTimeUtc.ToString("O")
                );
            }
            string currentPath =
                Path.Combine(
                    directory,
                    BackupFilename
                );

            bool olderExists =
                File.Exists(
                    Path.Combine(
                        directory,
                        OlderFilename
                    )
                );

            bool currentExists =
                File.Exists(currentPath);

            // An -2 file without an -1 file cannot come from a completed rotation, so it is
            // flagged as an anomaly.
            if (olderExists && !currentExists)
            {
                Squirrel.Warning(
                    SquirrelChannel.SessionLog,
                    phase
                    + ": ANOMALY — "
                    + OlderFilename
                    + " exists, but "
                    + BackupFilename
                    + " is missing."
                );
            }
        }
        catch (Exception ex)
        {
            Squirrel.Warning(
                SquirrelChannel.SessionLog,
                phase
                + ": Could not inspect session logs: "
                + ex.Message
            );
        }
    }

    /// <summary>
    /// A failed move is not caught and propagates out of PromotePending before any rotation
    /// happens.
    /// </summary>
    private static void MigrateLegacyFile(
        string directory,
        string legacyName,
        string newName)
    {
        string legacyPath = Path.Combine(directory, legacyName);
        string newPath = Path.Combine(directory, newName);

        if (
            File.Exists(legacyPath)
            && !File.Exists(newPath)
        )
        {
            File.Move(legacyPath, newPath);
        }
    }

    /// <summary>
    /// Copies exactly the byte count seen when the source was opened, so text appended later is
    /// left out. Read and delete sharing lets the log writer keep the file open. An empty source
    /// throws and keeps the existing copy.
    /// </summary>
    internal static void Save(
        string sourcePath,
        string backupPath)
    {
        LogSessionLogState(
            "Shutdown - Before Backup",
            Path.GetDirectoryName(backupPath)!
        );

        Squirrel.Info(
            SquirrelChannel.SessionLog,
            "Shutdown backup requested. Source="
            + Path.GetFileName(sourcePath)
            + " Destination="
            + Path.GetFileName(backupPath)
        );

        string temporaryPath =
            backupPath
            + "."
            + Guid.NewGuid().ToString("N")
            + ".tmp";

        try
        {
            // For example, a 150000-byte log is read as 65536, 65536 and then 18928 bytes.
            byte[] copyBuffer = new byte[65536];

            using (
                var input = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Delete | FileShare.ReadWrite
                )
            )
            {
                long remaining =
                    input.Length;

                if (remaining == 0)
                {
                    throw new IOException(
                        "The source log is empty; the existing saved copy was kept."
                    );
                }

                using (
                    var output = new FileStream(
                        temporaryPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None
                    )
                )
                {
                    while (remaining > 0)
                    {
                        int count =
                            input.Read(
                                copyBuffer,
                                0,
                                (int)Math.Min(
                                    copyBuffer.Length,
                                    remaining
                                )
                            );

                        // A zero-byte read before the expected length is reached means the file
                        // shrank during the copy, so the copy is abandoned.
                        if (count == 0)
                        {
                            throw new IOException(
                                "The source log changed during backup; the existing saved copy was kept."
                            );
                        }

                        output.Write(
                            copyBuffer,
                            0,
                            count
                        );

                        remaining -= count;
                    }

                    // The copy is flushed to disk before it replaces the destination, so the
                    // installed file is complete.
                    output.Flush(flushToDisk: true);
                }
            }

            if (File.Exists(backupPath))
            {
                Squirrel.Info(
                    SquirrelChannel.SessionLog,
                    "Existing PendingSession found. Replacing it with the new session snapshot."
                );

                // No backup name is passed, so the previous destination content is discarded
                // rather than kept.
                File.Replace(
                    temporaryPath,
                    backupPath,
                    destinationBackupFileName: null
                );
            }
            else
            {
                Squirrel.Info(
                    SquirrelChannel.SessionLog,
                    "No existing PendingSession found. Installing the new session snapshot."
                );

                File.Move(temporaryPath, backupPath);
            }

            Squirrel.Info(
                SquirrelChannel.SessionLog,
                "Session snapshot installed successfully."
            );
        }
        finally
        {
            try
            {
                // After a successful install the temporary file is gone already; it remains only
                // when the copy or install failed.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (IOException)
            {
                // Best effort cleanup only.
            }
            catch (UnauthorizedAccessException)
            {
                // Best effort cleanup only.
            }

            // The directory is listed after every attempt, including failed ones, before any
            // exception propagates.
            LogSessionLogState(
                "Shutdown - After Backup Attempt",
                Path.GetDirectoryName(backupPath)!
            );
        }
    }
}
