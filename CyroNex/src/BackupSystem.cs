/*
 * Validates and stages character and world saves for backup, returning false with a human-readable
 * reason instead of throwing. A local character save is checked as a length-prefixed payload
 * followed by a length-prefixed SHA-512 digest, which must match both the file's own payload and a
 * hash supplied by the caller. Cloud saves are read through Steam Remote Storage: each key is read
 * to its exact reported size, and the bytes are written into a freshly created private folder
 * under the data root. Repeated reads and file listings are compared, so a file whose content or
 * listing changes while it is being copied is rejected. The private folder can then be removed by
 * TryCleanupPrivateCapture, which deletes only folders whose names have the exact two-GUID shape
 * that CreatePrivateCapture produces.
 */
using BepInEx;
using CyroNex;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks;
using System.IO;
using System.Security.Cryptography;

namespace CyroNex
{
    /// <summary>
    /// Holds the three profile values a character backup is keyed on; TryCaptureIdentity builds one
    /// only after all three pass its checks.
    /// </summary>
    internal sealed class CharacterBackupIdentity
    {
        internal long PlayerId { get; }
        internal string DisplayName { get; }
        internal string SaveFilename { get; }

        internal CharacterBackupIdentity(long playerId, string displayName, string saveFilename)
        {
            PlayerId = playerId;
            DisplayName = displayName;
            SaveFilename = saveFilename;
        }
    }

    internal static class CharacterSaveBackupService
    {
        /// <summary>
        /// Size in bytes of a SHA-512 digest; used both for the caller's expected hash and for the
        /// digest stored inside the save file.
        /// </summary>
        private const int ExpectedHashLength = 64;
        /// <summary>
        /// Payload is hashed in 64 KiB chunks, so a large save is never held in memory whole.
        /// </summary>
        private const int CopyBufferSize = 64 * 1024;

        /// <summary>
        /// Never throws: a null profile or a failed check yields false with a reason, and any
        /// exception from the profile getters is reported by its type name only.
        /// </summary>
        internal static bool TryCaptureIdentity(PlayerProfile profile, out CharacterBackupIdentity identity, out string failureReason)
        {
            identity = null;
            failureReason = null;
            if (profile == null)
            {
                failureReason = "No active character profile was supplied.";
                return false;
            }

            try
            {
                long playerId = profile.GetPlayerID();
                string displayName = profile.GetName();
                string saveFilename = profile.GetFilename();
                // Zero is treated as "no ID"; any other value, negative included, is accepted.
                if (playerId == 0)
                {
                    failureReason = "Character has no valid player ID.";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    failureReason = "Character display name is missing.";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(saveFilename))
                {
                    failureReason = "Character save filename is missing.";
                    return false;
                }
                // "." and ".." contain no invalid characters, so they are rejected explicitly; the
                // invalid-character set includes the directory separator, so a name that passes
                // cannot point outside a folder when it is later combined into a path.
                if (saveFilename == "." || saveFilename == ".." ||
                    saveFilename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    failureReason = "Character save filename is invalid.";
                    return false;
                }
                identity = new CharacterBackupIdentity(playerId, displayName, saveFilename);
                return true;
            }
            catch (Exception exception)
            {
                failureReason = "Could not capture character identity: " + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Expects the layout [int32 payload length][payload][int32 hash length][64-byte hash] with
        /// nothing after it. For a 1000-byte payload the file must be exactly 4 + 1000 + 4 + 64 =
        /// 1072 bytes, and the SHA-512 of those 1000 bytes must equal both the stored digest and
        /// expectedPayloadHash.
        /// </summary>
        internal static bool TryVerifyLocalEnvelope(string sourcePath, byte[] expectedPayloadHash, out string failureReason)
        {
            failureReason = null;
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                failureReason = "Character source path is missing.";
                return false;
            }
            if (expectedPayloadHash == null || expectedPayloadHash.Length != ExpectedHashLength)
            {
                failureReason = "Expected character save hash is unavailable.";
                return false;
            }

            try
            {
                // A relative path would resolve against the process's current directory, so only
                // fully qualified paths are opened.
                if (!Path.IsPathFullyQualified(sourcePath))
                {
                    failureReason = "Character source is not a local absolute path.";
                    return false;
                }

                using FileStream source = new FileStream(
                    sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using BinaryReader reader = new BinaryReader(source);
                long fileSize = source.Length;
                // 72 bytes is the size with an empty payload, so anything shorter cannot even hold
                // both length prefixes and the digest.
                if (fileSize < checked(4L + 4L + ExpectedHashLength))
                {
                    failureReason = "Character file is incomplete.";
                    return false;
                }
                // BinaryReader reads the prefix little-endian; zero or negative lengths are
                // rejected before they are used in size arithmetic.
                int payloadLength = reader.ReadInt32();
                if (payloadLength <= 0)
                {
                    failureReason = "Character payload length is invalid.";
                    return false;
                }
                long expectedFileSize = checked(4L + payloadLength + 4L + ExpectedHashLength);
                // An exact size match rules out both truncation and appended data before any
                // hashing starts.
                if (fileSize != expectedFileSize)
                {
                    failureReason = "Character file length does not match its declared contents.";
                    return false;
                }

                byte[] actualHash;
                using (IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA512))
                {
                    byte[] buffer = new byte[CopyBufferSize];
                    int remaining = payloadLength;
                    // Read may return fewer bytes than requested, so the loop keeps going until
                    // the declared payload length is consumed; a zero return means the stream
                    // ended before that.
                    while (remaining > 0)
                    {
                        int requested = Math.Min(remaining, buffer.Length);
                        int actual = reader.Read(buffer, 0, requested);
                        if (actual <= 0)
                        {
                            failureReason = "Character payload ended early.";
                            return false;
                        }
                        digest.AppendData(buffer, 0, actual);
                        remaining -= actual;
                    }
                    actualHash = digest.GetHashAndReset();
                }

                // The stored digest carries its own length prefix, which must equal the SHA-512
                // size.
                int recordedHashLength = reader.ReadInt32();
                if (recordedHashLength != ExpectedHashLength)
                {
                    failureReason = "Character hash length is invalid.";
                    return false;
                }
                byte[] recordedHash = reader.ReadBytes(ExpectedHashLength);
                if (recordedHash.Length != ExpectedHashLength)
                {
                    failureReason = "Character hash is incomplete.";
                    return false;
                }
                // Confirms the reader stopped exactly at the end of the file after the digest.
                if (source.Position != fileSize)
                {
                    failureReason = "Unexpected trailing character data.";
                    return false;
                }
                // The first comparison detects a payload that no longer matches the digest stored
                // with it. The second ties the file to the save operation the caller expects.
                // FixedTimeEquals returns false when lengths differ.
                if (!CryptographicOperations.FixedTimeEquals(actualHash, recordedHash))
                {
                    failureReason = "Character file failed its integrity check.";
                    return false;
                }
                if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedPayloadHash))
                {
                    failureReason = "Character file does not match the expected save operation.";
                    return false;
                }
                return true;
            }
            catch (IOException)
            {
                failureReason = "Character save could not be read consistently.";
            }
            catch (UnauthorizedAccessException)
            {
                failureReason = "Access to the character save was denied.";
            }
            catch (ArgumentException)
            {
                failureReason = "Character source path is invalid.";
            }
            catch (NotSupportedException)
            {
                failureReason = "Character source path is unsupported.";
            }
            catch (CryptographicException)
            {
                failureReason = "Character hash verification failed.";
            }
            return false;
        }
    }

    /// <summary>
    /// Copies Steam Cloud character and world files into private local folders. Reads and listings
    /// are repeated, and the copy counts only if the repeats agree.
    /// </summary>
    internal static class CloudExitSnapshotService
    {
        /// <summary>
        /// Caps are 256 MiB per file, 3 GiB across one world capture, and 100000 keys in a Cloud
        /// listing.
        /// </summary>
        private const int MaxFileBytes = 256 * 1024 * 1024;
        private const long MaxTotalBytes = 3L * 1024L * 1024L * 1024L;
        private const int MaxFiles = 100000;
        /// <summary>
        /// Folder under the data root; each capture gets its own subfolder, created by
        /// CreatePrivateCapture.
        /// </summary>
        private const string PrivateFolder = ".CyroNexCloudCapture";

        /// <summary>
        /// Produces a single-line log fragment: line breaks become spaces and the message is cut to
        /// 240 characters.
        /// </summary>
        private static string Describe(Exception ex)
        {
            string message = (ex.Message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            if (message.Length > 240) message = message.Substring(0, 240);
            return ex.GetType().Name + ": " + message;
        }

        /// <summary>
        /// Allocates a buffer of exactly the reported size, reads into it, and lets
        /// TryVerifyCloudRead require that the read count equals that size. The receipt is
        /// discarded, and any exception becomes a failure reason.
        /// </summary>
        private static bool TryReadExact(string key, out byte[] data, out string reason)
        {
            data = null; reason = null;
            try
            {
                int size = SteamRemoteStorage.GetFileSize(key);
                // Because zero and negative sizes are rejected here, the cast to ulong below is
                // always of a positive value.
                if (size <= 0 || size > MaxFileBytes)
                {
                    reason = "Cloud key has invalid/unsupported size: " + key;
                    return false;
                }
                byte[] buffer = new byte[size];
                int read = SteamRemoteStorage.FileRead(key, buffer, size);
                if (!CloudSaveService.TryVerifyCloudRead(key, (ulong)size, buffer, read, out CloudReadReceipt _, out reason))
                    return false;
                data = buffer;
                return true;
            }
            catch (Exception ex) { reason = "Cloud read could not complete (" + Describe(ex) + ")"; return false; }
        }

        /// <summary>
        /// The folder name is the operation ID and a fresh GUID, both as 32 hex digits joined by
        /// '-', 65 characters in all. That is the shape TryCleanupPrivateCapture requires. The
        /// fresh GUID keeps repeated captures for one operation apart. Throws IOException when the
        /// data root is unavailable; callers catch it.
        /// </summary>
        private static string CreatePrivateCapture(Guid id)
        {
            if (!SaveBackupCoordinator.TryGetDataRoot(out string appData, out string rootReason))
                throw new IOException("CyroNex data directory is unavailable: " + rootReason);
            string parent = Path.Combine(appData, PrivateFolder);
            Directory.CreateDirectory(parent);
            string path = Path.Combine(parent, id.ToString("N") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// CreateNew throws if the file already exists, so two keys can never silently overwrite
        /// one staged file. Flush(true) asks the OS to write the data through to disk before the
        /// stream closes.
        /// </summary>
        private static void WriteExact(string path, byte[] data)
        {
            using FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(data, 0, data.Length);
            output.Flush(true);
        }

        /// <summary>
        /// Null or different-length arrays are unequal. Otherwise the SHA-256 digests of both are
        /// compared instead of the raw bytes.
        /// </summary>
        private static bool SameBytes(byte[] first, byte[] second)
        {
            if (first == null || second == null || first.Length != second.Length) return false;
            using SHA256 sha = SHA256.Create();
            byte[] firstHash = sha.ComputeHash(first), secondHash = sha.ComputeHash(second);
            return CryptographicOperationsUnavailableSafeEquals(firstHash, secondHash);
        }
        /// <summary>
        /// ORs together the XOR of every byte pair without stopping early. For example, 0x12
        /// against 0x12 adds 0, while 0x12 against 0x13 sets bit 0x01, so diff becomes non-zero and
        /// the result is false.
        /// </summary>
        private static bool CryptographicOperationsUnavailableSafeEquals(byte[] first, byte[] second)
        {
            if (first.Length != second.Length) return false;
            int diff = 0;
            for (int i = 0; i < first.Length; i++) diff |= first[i] ^ second[i];
            return diff == 0;
        }

        /// <summary>
        /// The candidate's path must equal the Cloud key derived from its save filename. The key is
        /// then read twice in full, and the first copy is staged as SaveFilename + ".fch" only if
        /// both reads hash the same. If writing fails, captureDirectory is already set when false
        /// is returned, so the created folder can still be passed to TryCleanupPrivateCapture.
        /// </summary>
        internal static bool TryCaptureCharacter(LiveSaveBackupService.CharacterCandidate character, Guid operationId,
            out string savedPath, out string captureDirectory, out string reason)
        {
            savedPath = null; captureDirectory = null; reason = null;
            string key = SaveSystem.GetCharacterPath(FileHelpers.FileSource.Cloud, character.Identity.SaveFilename);
            if (!string.Equals(character.Path, key, StringComparison.Ordinal))
            { reason = "Character Cloud publication did not match its native key."; return false; }
            // Both reads share one reason slot; the second read runs only if the first succeeded.
            if (!TryReadExact(key, out byte[] first, out reason) || !TryReadExact(key, out byte[] second, out reason)) return false;
            if (!SameBytes(first, second)) { reason = "Character Cloud content changed between complete reads."; return false; }
            try
            {
                captureDirectory = CreatePrivateCapture(operationId);
                savedPath = Path.Combine(captureDirectory, character.Identity.SaveFilename + ".fch");
                WriteExact(savedPath, first);
                return true;
            }
            catch (Exception ex) { reason = "Character Cloud staging failed (" + Describe(ex) + ")"; return false; }
        }

        /// <summary>
        /// Lists every Cloud key by index. A count of zero or above MaxFiles, or any blank name or
        /// negative size, fails the whole listing instead of skipping that entry.
        /// </summary>
        private static bool TryEnumerate(out string[] all, out string reason)
        {
            all = null; reason = null;
            try
            {
                int count = SteamRemoteStorage.GetFileCount();
                if (count <= 0 || count > MaxFiles)
                { reason = "Cloud enumeration reported invalid file count."; return false; }
                string[] keys = new string[count];
                for (int i = 0; i < count; i++)
                {
                    keys[i] = SteamRemoteStorage.GetFileNameAndSize(i, out int size);
                    if (string.IsNullOrWhiteSpace(keys[i]) || size < 0)
                    { reason = "Cloud enumeration returned an invalid entry."; return false; }
                }
                all = keys; return true;
            }
            catch (Exception ex) { reason = "Cloud enumeration failed (" + Describe(ex) + ")"; return false; }
        }

        /// <summary>
        /// Sequence: list keys, keep the flat files under the world's folder, read and stage each
        /// one while recording its SHA-256, and list again to confirm against the first listing.
        /// Then every key is re-read and its hash compared, and a third listing is confirmed. Any
        /// disagreement fails the capture.
        /// </summary>
        internal static bool TryCaptureWorld(WorldBackupIdentity world, uint generation, Guid operationId,
            out string savedDirectory, out string captureDirectory, out string reason)
        {
            savedDirectory = null; captureDirectory = null; reason = null;
            // Converted to forward slashes with no leading slash, so it compares directly with
            // normalized Cloud keys.
            string directory = World.GetSaveDirectory(FileHelpers.FileSource.Cloud, world.SaveName)
                .Replace('\\', '/').TrimStart('/');
            string prefix = directory.TrimEnd('/') + "/";
            if (!TryEnumerate(out string[] all, out reason)) return false;
            List<string> keys = new List<string>();
            HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in all)
            {
                string normalized = raw.Replace('\\', '/');
                // Keys outside the world folder are ignored. Inside it, a nested path, a dot name,
                // an invalid file-name character, or a case-insensitive duplicate fails the whole
                // capture, because each key becomes one file directly in the capture folder.
                if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string relative = normalized.Substring(prefix.Length);
                if (relative.Length == 0 || relative.IndexOf('/') >= 0 || relative == "." || relative == ".." ||
                    relative.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !expected.Add(normalized))
                { reason = "Cloud world contains an invalid/duplicate key."; return false; }
                // The key is kept in its raw form because it is read back by that exact name.
                keys.Add(raw);
            }
            // Four is the number of generation files TryConfirmWorldFileListing requires, so fewer
            // keys cannot pass. The diagnostic counts keys under "worlds/<SaveName>/" and its
            // "_main." files for comparison with the computed prefix.
            if (keys.Count < 4)
            {
                string expectedPrefix = "worlds/" + world.SaveName + "/";
                int rawWorldMatches = 0;
                int rawMainMatches = 0;
                string sample = null;
                foreach (string raw in all)
                {
                    string normalized = raw.Replace('\\', '/');
                    if (normalized.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        rawWorldMatches++;
                        if (normalized.Substring(expectedPrefix.Length).StartsWith("_main.", StringComparison.OrdinalIgnoreCase))
                        {
                            rawMainMatches++;
                            if (sample == null) sample = normalized;
                        }
                    }
                }
                Squirrel.Warning(SquirrelChannel.Backup,
                    "[ExitBackup] Cloud world listing diagnostic: expectedPrefix=" + prefix + "; matched=" + keys.Count +
                    "; totalKeys=" + all.Length +
                    "; directWorldMatches=" + rawWorldMatches +
                    "; directMainFiles=" + rawMainMatches +
                    "; exampleMainKey=" + (sample ?? "<none>") + ".");
                reason = "Cloud world does not have its four generation files."; return false;
            }
            try
            {
                captureDirectory = CreatePrivateCapture(operationId);
                // First-pass digests keyed by raw Cloud key; the second pass looks each key up
                // here.
                Dictionary<string, byte[]> hashes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (string key in keys)
                {
                    if (!TryReadExact(key, out byte[] data, out reason)) return false;
                    // The running total is checked for overflow and tested against the 3 GiB cap
                    // after each file, so the capture stops at the first file that crosses it.
                    total = checked(total + data.LongLength); if (total > MaxTotalBytes) { reason = "Cloud world exceeds the configured safety size limit."; return false; }
                    // The filter above already proved this relative part is a plain file name.
                    string relative = key.Replace('\\', '/').Substring(prefix.Length);
                    WriteExact(Path.Combine(captureDirectory, relative), data);
                    using SHA256 sha = SHA256.Create(); hashes[key] = sha.ComputeHash(data);
                }
                // Both confirmations compare the original listing (all) with a fresh one and
                // require the generation's four files. One confirmation comes before the second
                // read pass and one after it, so the re-read content is bracketed by unchanged
                // listings.
                if (!TryEnumerate(out string[] beforeListing, out reason)) return false;
                if (!CloudSaveService.TryConfirmWorldFileListing(directory, generation, all, beforeListing, out _, out reason)) return false;
                foreach (string key in keys)
                {
                    if (!TryReadExact(key, out byte[] data, out reason)) return false;
                    using SHA256 sha = SHA256.Create();
                    byte[] hash = sha.ComputeHash(data);
                    // Any file whose second read hashes differently from its staged copy fails the
                    // capture.
                    if (!CryptographicOperationsUnavailableSafeEquals(hashes[key], hash)) { reason = "Cloud world content changed during capture."; return false; }
                }
                if (!TryEnumerate(out string[] afterListing, out reason)) return false;
                if (!CloudSaveService.TryConfirmWorldFileListing(directory, generation, all, afterListing, out _, out reason)) return false;
                // Both outputs name the same folder.
                savedDirectory = captureDirectory;
                return true;
            }
            catch (Exception ex) { reason = "Cloud world capture failed (" + Describe(ex) + ")"; return false; }
        }

        /// <summary>
        /// Deletes a capture folder only when it is a direct child of the private root, its
        /// 65-character name parses as two "N"-format GUIDs with '-' at index 32, it exists, and
        /// neither it nor any entry directly inside it is a reparse point. A mismatch returns
        /// silently; an exception is logged and swallowed.
        /// </summary>
        internal static void TryCleanupPrivateCapture(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                if (!SaveBackupCoordinator.TryGetDataRoot(out string appData, out string _)) return;
                string root = Path.GetFullPath(Path.Combine(appData, PrivateFolder));
                string full = Path.GetFullPath(path);
                string name = Path.GetFileName(full);
                if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) ||
                    name.Length != 65 || name[32] != '-' || !Guid.TryParseExact(name.Substring(0, 32), "N", out _) ||
                    !Guid.TryParseExact(name.Substring(33), "N", out _) || !Directory.Exists(full) ||
                    (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return;
                // Only immediate entries are checked; captures made by this class hold plain files
                // directly in the folder, with no subfolders.
                foreach (string entry in Directory.EnumerateFileSystemEntries(full))
                    if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) return;
                Directory.Delete(full, true);
            }
            catch (Exception ex)
            {
                Squirrel.Warning(SquirrelChannel.Backup, "[ExitBackup] Private Cloud capture cleanup failed: " + Describe(ex));
                return;
            }
        }
    }

    /// <summary>
    /// Both the constructor and the getter clone the digest, so no caller can change the stored
    /// bytes through a shared array.
    /// </summary>
    internal sealed class CloudReadReceipt
    {
        private readonly byte[] _sha256;
        internal string LogicalKey { get; }
        internal long ByteCount { get; }
        internal byte[] GetSha256() { return (byte[])_sha256.Clone(); }
        internal CloudReadReceipt(string logicalKey, long byteCount, byte[] sha256)
        { LogicalKey = logicalKey; ByteCount = byteCount; _sha256 = (byte[])sha256.Clone(); }
    }

    /// <summary>
    /// Pure validation helpers for Cloud reads and world listings; they touch no storage
    /// themselves.
    /// </summary>
    internal static class CloudSaveService
    {
        /// <summary>
        /// Size in bytes of a SHA-256 digest.
        /// </summary>
        private const int Sha256Length = 32;

        /// <summary>
        /// The reported size must be 1 to int.MaxValue, the buffer must be exactly that long, and
        /// the read count must equal it. For example, a reported size of 5000 with 4096 bytes read
        /// fails as incomplete. A zero or negative read count is reported separately, as a failed
        /// read.
        /// </summary>
        internal static bool TryVerifyCloudRead(
            string logicalKey,
            ulong providerReportedSize,
            byte[] data,
            int actualBytesRead,
            out CloudReadReceipt receipt,
            out string failureReason)
        {
            receipt = null;
            failureReason = null;
            if (string.IsNullOrWhiteSpace(logicalKey))
            {
                failureReason = "Cloud file identity is missing.";
                return false;
            }
            if (providerReportedSize == 0 || providerReportedSize > int.MaxValue)
            {
                failureReason = "Cloud file size is invalid or unsupported.";
                return false;
            }
            if (data == null)
            {
                failureReason = "Cloud provider returned no data.";
                return false;
            }
            if (actualBytesRead <= 0)
            {
                failureReason = "Cloud provider did not report a successful full read.";
                return false;
            }
            long expectedSize = (long)providerReportedSize;
            if (data.Length != expectedSize)
            {
                failureReason = "Cloud read buffer size does not match the provider's reported file size.";
                return false;
            }
            if (actualBytesRead != expectedSize)
            {
                failureReason = "Cloud read was incomplete.";
                return false;
            }
            try
            {
                byte[] hash;
                using (SHA256 sha256 = SHA256.Create())
                    hash = sha256.ComputeHash(data, 0, actualBytesRead);
                if (hash.Length != Sha256Length)
                {
                    failureReason = "Cloud file fingerprint is invalid.";
                    return false;
                }
                receipt = new CloudReadReceipt(logicalKey, actualBytesRead, hash);
                return true;
            }
            catch (CryptographicException)
            {
                failureReason = "Cloud file fingerprint calculation failed.";
                return false;
            }
        }

        /// <summary>
        /// Both listings are reduced to keys under the world folder, compared case-insensitively,
        /// and must form the same non-empty set. For generation 7 and directory "saves/w", the set
        /// must contain "saves/w/_main.7.ok", ".db2", ".fwl2" and ".chunks" under that name.
        /// Generation 0 is rejected.
        /// </summary>
        internal static bool TryConfirmWorldFileListing(
            string cloudWorldDirectory,
            uint expectedGeneration,
            string[] beforeRead,
            string[] afterRead,
            out string[] confirmedFiles,
            out string failureReason)
        {
            confirmedFiles = null;
            failureReason = null;
            if (string.IsNullOrWhiteSpace(cloudWorldDirectory))
            {
                failureReason = "Cloud world directory is missing.";
                return false;
            }
            if (expectedGeneration == 0)
            {
                failureReason = "Expected Cloud world generation is missing.";
                return false;
            }
            if (beforeRead == null || afterRead == null)
            {
                failureReason = "Cloud file enumeration is incomplete.";
                return false;
            }
            string prefix = cloudWorldDirectory.Replace('\\', '/').TrimEnd('/') + "/";
            HashSet<string> beforeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> afterFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!CollectWorldFiles(beforeRead, prefix, beforeFiles))
            {
                failureReason = "Initial Cloud world listing is invalid.";
                return false;
            }
            if (!CollectWorldFiles(afterRead, prefix, afterFiles))
            {
                failureReason = "Final Cloud world listing is invalid.";
                return false;
            }
            if (beforeFiles.Count == 0)
            {
                failureReason = "Cloud world contains no matching files.";
                return false;
            }
            if (!beforeFiles.SetEquals(afterFiles))
            {
                failureReason = "Cloud world file listing changed during the read operation.";
                return false;
            }
            // Invariant culture yields plain digits, so the generation number is formatted the
            // same way in every locale.
            string generation = expectedGeneration.ToString(CultureInfo.InvariantCulture);
            string mainPrefix = prefix + "_main." + generation;
            string[] requiredFiles = new[]
            {
                mainPrefix + ".ok",
                mainPrefix + ".db2",
                mainPrefix + ".fwl2",
                mainPrefix + ".chunks"
            };
            foreach (string required in requiredFiles)
            {
                if (!beforeFiles.Contains(required))
                {
                    failureReason = "Cloud world is missing a required generation file.";
                    return false;
                }
            }
            // The confirmed list is a sorted, case-insensitive copy of the matched set;
            // TryCaptureWorld discards it.
            List<string> confirmed = new List<string>(beforeFiles);
            confirmed.Sort(StringComparer.OrdinalIgnoreCase);
            confirmedFiles = confirmed.ToArray();
            return true;
        }
        /// <summary>
        /// A blank entry anywhere in the listing invalidates it, even outside the prefix. Under the
        /// prefix, nested paths are allowed, but a leading slash, any "../" or "/.." sequence, a
        /// dot name, or a case-insensitive duplicate makes it invalid.
        /// </summary>
        private static bool CollectWorldFiles(string[] observedPaths, string prefix, HashSet<string> results)
        {
            foreach (string observed in observedPaths)
            {
                if (string.IsNullOrWhiteSpace(observed))
                    return false;
                string normalized = observed.Replace('\\', '/');
                if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                string relative = normalized.Substring(prefix.Length);
                if (relative.Length == 0 || relative.StartsWith("/", StringComparison.Ordinal) ||
                    relative.Contains("../") || relative.Contains("/..") ||
                    relative == "." || relative == "..")
                    return false;
                if (!results.Add(normalized))
                    return false;
            }
            return true;
        }
    }
}
