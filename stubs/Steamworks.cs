// Stand-in for Steam's cloud storage (Steamworks.SteamRemoteStorage): each key such as
// "characters/Hero.fch" is a file under a local folder (<game>/steam-cloud) that the host sets.
using System;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        public static string Root { get; set; }

        static string PathOf(string key) => Path.Combine(Root, key.Replace('\\', '/'));

        static string[] Keys() => Directory.Exists(Root)
            ? Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(Root, p).Replace('\\', '/')).OrderBy(k => k, StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();

        public static int GetFileCount() => Keys().Length;

        public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes)
        {
            var key = Keys()[iFile];
            pnFileSizeInBytes = GetFileSize(key);
            return key;
        }

        public static int GetFileSize(string pchFile) => File.Exists(PathOf(pchFile)) ? (int)new FileInfo(PathOf(pchFile)).Length : 0;

        public static bool FileExists(string pchFile) => File.Exists(PathOf(pchFile));

        /// <summary>Reads up to cubDataToRead bytes; returns the count read, 0 for a missing key.</summary>
        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            if (!FileExists(pchFile)) return 0;
            using var stream = File.OpenRead(PathOf(pchFile));
            int total = 0, read;
            while (total < cubDataToRead && (read = stream.Read(pvData, total, cubDataToRead - total)) > 0) total += read;
            return total;
        }

        /// <summary>
        /// Always returns true here and lets a file-system error throw, whereas Steam's FileWrite
        /// reports a failed write by returning false.
        /// </summary>
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            var path = PathOf(pchFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            stream.Write(pvData, 0, cubData);
            return true;
        }

        public static bool FileDelete(string pchFile)
        {
            if (!FileExists(pchFile)) return false;
            File.Delete(PathOf(pchFile));
            return true;
        }
    }
}
