/*
 * Checks that a Valheim world save on disk is complete and belongs to an expected world.
 * TryCaptureIdentity records the UID, display name and save name from a live World and rejects
 * values unusable as a file name. TryVerifyLocalGeneration takes that identity plus a generation
 * number and validates, in order, the completion marker, the database, the metadata and the chunk
 * mapping for that generation, checking each chunk file named by the mapping as it is read. The
 * validators signal failure by throwing InvalidDataException, which becomes a false result with
 * its message as the reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CyroNex
{
    /// <summary>
    /// Stable identity of one world save. The directory generation is not part of
    /// this type, so a new completed save generation can be validated for the same world.
    /// </summary>
    internal sealed class WorldBackupIdentity
    {
        internal long WorldUid { get; }
        internal string DisplayName { get; }
        internal string SaveName { get; }

        internal WorldBackupIdentity(long worldUid, string displayName, string saveName)
        {
            WorldUid = worldUid;
            DisplayName = displayName;
            SaveName = saveName;
        }
    }

    /// <summary>
    /// Validates vanilla Valheim world filenames and file headers.
    /// </summary>
    internal static class WorldSaveBackupService
    {
        /// <summary>
        /// Every header checked below must hold this exact value: the marker, the database, the
        /// metadata, the mapping and each chunk file.
        /// </summary>
        private const int WorldFormatVersion = 42;
        private const int ChunkMappingHeaderSize = 10; // short version + int worldObjects + int chunks
        private const int ChunkMappingEntrySize = 11; // ushort + byte + uint + int
        /// <summary>
        /// Rejects an oversized declared chunk count before any length arithmetic or looping.
        /// </summary>
        private const int MaximumMappingEntries = 1000000;

        /// <summary>
        /// On failure, identity stays null and a reason is set. Rejected inputs are a null world,
        /// UID 0, a blank display or save name, and a save name that is "." or "..", contains a
        /// slash or backslash, or has any character invalid in a file name.
        /// </summary>
        internal static bool TryCaptureIdentity(World world, out WorldBackupIdentity identity, out string failureReason)
        {
            identity = null;
            failureReason = null;

            if (world == null) { failureReason = "No world was supplied."; return false; }
            if (world.m_uid == 0L) { failureReason = "World UID is missing."; return false; }
            if (string.IsNullOrWhiteSpace(world.m_name)) { failureReason = "World display name is missing."; return false; }
            if (string.IsNullOrWhiteSpace(world.m_worldName)) { failureReason = "World save name is missing."; return false; }
            if (world.m_worldName == "." || world.m_worldName == ".." ||
                world.m_worldName.IndexOf('/') >= 0 || world.m_worldName.IndexOf('\\') >= 0 ||
                world.m_worldName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                failureReason = "World save name is not safe for a backup path.";
                return false;
            }

            identity = new WorldBackupIdentity(world.m_uid, world.m_name, world.m_worldName);
            return true;
        }

        /// <summary>
        /// The first failing check ends the run. A missing file or a read past end of file surfaces
        /// as IOException, because FileNotFoundException and EndOfStreamException derive from it,
        /// so both report the same generic unreadable message.
        /// </summary>
        internal static bool TryVerifyLocalGeneration(
            string sourceDirectory, uint expectedGeneration, WorldBackupIdentity expectedIdentity, out string failureReason)
        {
            failureReason = null;
            if (expectedIdentity == null) { failureReason = "Expected world identity is unavailable."; return false; }
            // Generation 0 is treated as no completed save, so it is rejected before the disk is
            // touched.
            if (expectedGeneration == 0) { failureReason = "No completed world generation was supplied."; return false; }
            if (string.IsNullOrWhiteSpace(sourceDirectory)) { failureReason = "World source directory is missing."; return false; }

            try
            {
                // The directory itself is the root boundary. The file stems below are fixed
                // Valheim filenames and never include user-controlled identity components.
                if (!Path.IsPathFullyQualified(sourceDirectory))
                { failureReason = "World source is not an absolute local path."; return false; }
                // Relative paths are refused just above, so GetFullPath only normalizes segments
                // such as ".." and does not resolve against the current directory.
                string localRoot = Path.GetFullPath(sourceDirectory);
                if (!Directory.Exists(localRoot))
                { failureReason = "World source directory does not exist."; return false; }

                // Example: generation 7 gives _main.7.ok, _main.7.db2, _main.7.fwl2 and
                // _main.7.chunks inside the resolved directory.
                string generation = expectedGeneration.ToString(CultureInfo.InvariantCulture);
                string mainBase = "_main." + generation;
                string marker = Path.Combine(localRoot, mainBase + ".ok");
                string database = Path.Combine(localRoot, mainBase + ".db2");
                string metadata = Path.Combine(localRoot, mainBase + ".fwl2");
                string mapping = Path.Combine(localRoot, mainBase + ".chunks");
                ValidateMarker(marker);
                ValidateDatabase(database);
                ValidateMetadata(metadata, expectedIdentity);
                ValidateChunkMapping(localRoot, mapping);
                return true;
            }
            catch (InvalidDataException ex) { failureReason = ex.Message; }
            catch (IOException) { failureReason = "World files could not be read consistently."; }
            catch (UnauthorizedAccessException) { failureReason = "Access to world save files was denied."; }
            catch (ArgumentException) { failureReason = "World source path is invalid."; }
            catch (NotSupportedException) { failureReason = "World source path is unsupported."; }
            return false;
        }

        /// <summary>
        /// The marker must be exactly four bytes holding the format version as a little-endian int;
        /// a longer or shorter file is rejected before anything is read.
        /// </summary>
        private static void ValidateMarker(string path)
        {
            using (FileStream fs = OpenRead(path))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                if (fs.Length != 4L)
                    throw new InvalidDataException("World completion marker has an invalid length.");
                if (reader.ReadInt32() != WorldFormatVersion)
                    throw new InvalidDataException("World completion marker has an unexpected version.");
            }
        }

        private static void ValidateDatabase(string path)
        {
            using (FileStream fs = OpenRead(path))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                // Requires at least one byte after the version, so a file holding only a header
                // counts as incomplete; the rest of the database is not examined.
                if (fs.Length <= 4L) throw new InvalidDataException("World database is incomplete.");
                int version = reader.ReadInt32();
                if (version != WorldFormatVersion)
                    throw new InvalidDataException("World database version is invalid.");
            }
        }

        private static void ValidateMetadata(string path, WorldBackupIdentity expectedIdentity)
        {
            using (FileStream fs = OpenRead(path))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                if (fs.Length < 8L) throw new InvalidDataException("World metadata is incomplete.");

                // The leading int counts the bytes after itself, so a 100-byte file must declare
                // 96; the sum is computed as long so a large declared value cannot overflow.
                int payloadLength = reader.ReadInt32();
                if (payloadLength <= 0 || payloadLength + 4L != fs.Length)
                    throw new InvalidDataException("World metadata payload length is invalid.");
                int version = reader.ReadInt32();
                if (version != WorldFormatVersion)
                    throw new InvalidDataException("World metadata version is invalid.");

                string displayName = reader.ReadString();
                // These reads discard their values only to move the stream to the UID and the
                // database flag; removing one would misalign every later field.
                reader.ReadString();
                reader.ReadInt32();
                long worldUid = reader.ReadInt64();
                reader.ReadInt32();
                bool hasDatabase = reader.ReadBoolean();

                if (!hasDatabase) throw new InvalidDataException("World metadata does not reference a complete database.");
                if (worldUid != expectedIdentity.WorldUid)
                    throw new InvalidDataException("World UID does not match the expected world.");
                // Ordinal comparison means a difference in letter case alone counts as a different
                // world.
                if (!string.Equals(displayName, expectedIdentity.DisplayName, StringComparison.Ordinal))
                    throw new InvalidDataException("World display name does not match the expected save.");
            }
        }

        private static void ValidateChunkMapping(string directory, string mappingPath)
        {
            using (FileStream fs = OpenRead(mappingPath))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                if (fs.Length < ChunkMappingHeaderSize)
                    throw new InvalidDataException("World chunk mapping is incomplete.");

                short mappingVersion = reader.ReadInt16();
                int worldObjectCount = reader.ReadInt32();
                int chunkCount = reader.ReadInt32();
                if (mappingVersion != WorldFormatVersion)
                    throw new InvalidDataException("World chunk mapping version is invalid.");
                if (worldObjectCount < 0 || chunkCount < 0 || chunkCount > MaximumMappingEntries)
                    throw new InvalidDataException("World chunk mapping counts are invalid.");

                // The file must be exactly the header plus one fixed-size entry per chunk: for
                // example, 3 chunks require 10 + 33 = 43 bytes. Extra or missing bytes are
                // rejected before any entry is read.
                long expectedLength = ChunkMappingHeaderSize + ((long)chunkCount * ChunkMappingEntrySize);
                if (fs.Length != expectedLength)
                    throw new InvalidDataException("World chunk mapping length is invalid.");

                HashSet<int> uniqueChunks = new HashSet<int>();
                // Kept as long so that adding up to a million non-negative int counts cannot
                // overflow.
                long mappedObjectCount = 0;
                for (int i = 0; i < chunkCount; i++)
                {
                    ushort chunkIndex = reader.ReadUInt16();
                    byte chunkSize = reader.ReadByte();
                    uint chunkVersion = reader.ReadUInt32();
                    int itemCount = reader.ReadInt32();
                    // Size must be 0 to 3 so it stays within the low byte of chunkId below; a
                    // version of 0 or a negative item count marks the entry as corrupt.
                    if (chunkSize > 3 || chunkVersion == 0 || itemCount < 0)
                        throw new InvalidDataException("World chunk entry is invalid.");

                    // Packs index and size into one key: for example, index 0x1234 and size 2 give
                    // 0x123402. The version is not part of the key, so two entries that differ
                    // only in version count as duplicates.
                    int chunkId = (chunkIndex << 8) | chunkSize;
                    if (!uniqueChunks.Add(chunkId))
                        throw new InvalidDataException("World chunk mapping contains duplicate entries.");

                    string chunkName = BuildChunkFilename(chunkIndex, chunkSize, chunkVersion);
                    // Each referenced chunk file is opened and checked against this entry before
                    // the next entry is read, so one missing chunk fails the whole generation.
                    ValidateReferencedChunk(Path.Combine(directory, chunkName), itemCount);
                    mappedObjectCount += itemCount;
                }

                // The mapped chunks may hold fewer objects than the header total, but never more.
                if (mappedObjectCount > worldObjectCount)
                    throw new InvalidDataException("World chunk object counts are inconsistent.");
            }
        }

        /// <summary>
        /// Example: index 0x1234, size 2 and version 7 give "12_34__2_7.chunk". The two index bytes
        /// are written as lowercase two-digit hex, while size and version are written in decimal.
        /// </summary>
        private static string BuildChunkFilename(ushort chunkIndex, byte chunkSize, uint chunkVersion)
        {
            string high = ((chunkIndex >> 8) & 255).ToString("x2", CultureInfo.InvariantCulture);
            string low = (chunkIndex & 255).ToString("x2", CultureInfo.InvariantCulture);
            return high + "_" + low + "__" + chunkSize.ToString(CultureInfo.InvariantCulture) + "_" +
                   chunkVersion.ToString(CultureInfo.InvariantCulture) + ".chunk";
        }

        /// <summary>
        /// Requires at least the six-byte header, a short version followed by an int object count,
        /// and that count must equal the one recorded in the mapping entry.
        /// </summary>
        private static void ValidateReferencedChunk(string chunkPath, int expectedObjectCount)
        {
            using (FileStream fs = OpenRead(chunkPath))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                if (fs.Length < 6L) throw new InvalidDataException("Referenced world chunk is incomplete.");
                short chunkVersion = reader.ReadInt16();
                int itemCount = reader.ReadInt32();
                if (chunkVersion != WorldFormatVersion)
                    throw new InvalidDataException("Referenced world chunk version is invalid.");
                if (itemCount != expectedObjectCount)
                    throw new InvalidDataException("Referenced world chunk object count does not match its mapping.");
            }
        }

        /// <summary>
        /// While this stream is open, FileShare.Read lets other handles read the file but not write
        /// it.
        /// </summary>
        private static FileStream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
