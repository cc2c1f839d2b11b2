/*
 * Writes optional diagnostic lines for the restart helper to a single UTF-8 log file. Initialize
 * must run first: it resets state, decides whether logging is enabled and picks the file, and
 * while logging is disabled Info, Warning and Error do nothing. Each write appends one timestamped
 * line under a lock, and Write swallows any I/O failure, so logging cannot abort the restart.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CyroNex.Restarter
{
    internal static class RestarterSquirrel
    {
        /// <summary>
        /// Serializes appends so concurrent Write calls do not interleave lines.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static bool _enabled;
        private static string _logPath;

        /// <summary>
        /// Logging stays off unless it is requested and the request file sits in a directory named
        /// "config" (compared case-insensitively). The default log folder is CyroNex beside
        /// that config directory.
        /// </summary>
        internal static void Initialize(string requestPath, bool enabled, string dataDirectory)
        {
            // State is reset first, so every early return below leaves logging disabled.
            _enabled = false;
            _logPath = null;

            if (!enabled || String.IsNullOrEmpty(requestPath))
                return;
            try
            {
                // The request file's own directory must be named config for logging to proceed.
                var configDirectory = Path.GetDirectoryName(Path.GetFullPath(requestPath));
                if (String.IsNullOrEmpty(configDirectory))
                    return;
                if (!string.Equals(
                        Path.GetFileName(configDirectory),
                        "config",
                        StringComparison.OrdinalIgnoreCase))
                    return;

                // The default log folder is built from the parent of the config directory; a
                // config directory at a drive root has no parent and disables logging.
                var bepInExDirectory = Directory.GetParent(configDirectory);
                if (bepInExDirectory == null)
                    return;

                var defaultLogDirectory = Path.Combine(
                    bepInExDirectory.FullName,
                    "CyroNex");
                // True when dataDirectory was blank or unusable; only then is the default folder
                // tried.
                var usedConfiguredDirectory = !TryUseDirectory(dataDirectory);
                if (usedConfiguredDirectory && !TryUseDirectory(defaultLogDirectory))
                    return;

                _enabled = true;
                // The warning is written only when a non-blank configured directory failed and the
                // default succeeded.
                if (usedConfiguredDirectory && !string.IsNullOrWhiteSpace(dataDirectory))
                    Warning("Configured helper log directory was unavailable; using BepInEx/CyroNex.");
                Info("Helper diagnostic session initialized.");
            }
            catch
            {
                _enabled = false;
                _logPath = null;
            }
        }

        /// <summary>
        /// On success sets _logPath to CyroNexHelper.log inside the directory and returns true.
        /// </summary>
        private static bool TryUseDirectory(string directory)
        {
            if (String.IsNullOrWhiteSpace(directory))
                return false;

            try
            {
                if (!Path.IsPathRooted(directory))
                    return false;
                // Rejects roots that do not end in a separator, such as a drive-relative "C:logs"
                // whose root is "C:".
                var root = Path.GetPathRoot(directory);
                if (String.IsNullOrEmpty(root)
                    || !root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    return false;

                Directory.CreateDirectory(directory);
                var candidate = Path.Combine(directory, "CyroNexHelper.log");
                // Appending empty text creates the file if needed and proves it is writable before
                // it is adopted.
                File.AppendAllText(candidate, String.Empty, new UTF8Encoding(false));
                _logPath = candidate;
                return true;
            }
            catch
            {
                // Clears the path so a failed configured directory leaves nothing behind before
                // the default is tried.
                _logPath = null;
                return false;
            }
        }

        internal static void Info(string message) { Write("INFO", message); }
        internal static void Warning(string message) { Write("WARNING", message); }
        internal static void Error(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            if (!_enabled || String.IsNullOrEmpty(_logPath)) return;
            try {
                // UTC timestamp in round-trip "O" format, then the level tag and the message.
                var line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) +
                    " [RestarterSquirrel/" + level + "] " + message + Environment.NewLine;
                lock (SyncRoot) File.AppendAllText(_logPath, line, new UTF8Encoding(false));
            } catch { }
        }
    }
}
