/*
 * Routes CyroNex diagnostic messages to a BepInEx log source, with one boolean config switch per
 * channel deciding whether that channel writes. Initialize stores the log source and binds every
 * switch under the Diagnostics section. After that, Info, Warning and Error check the channel's
 * switch through IsEnabled and write the message prefixed with the channel name. Until Initialize
 * runs, the logger and the switches are null, so every call is silently dropped and both public
 * flags read false.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace CyroNex
{
    /// <summary>
    /// Each member is mapped to its own config switch in IsEnabled, and its enum name is written
    /// into the log prefix, so renaming a member changes the log output.
    /// </summary>
    internal enum SquirrelChannel
    {
        General,
        Save,
        Backup,
        SessionLog,
        Restart,
        Helper,
        GuestReturn,
        Authentication
    }

    internal static class Squirrel
    {
        /// <summary>
        /// Null until Initialize succeeds; the write methods test it first, so logging before setup
        /// does nothing instead of throwing NullReferenceException.
        /// </summary>
        private static ManualLogSource _logger;
        private static ConfigEntry<bool> _general;
        private static ConfigEntry<bool> _save;
        private static ConfigEntry<bool> _backup;
        private static ConfigEntry<bool> _sessionLog;
        private static ConfigEntry<bool> _restart;
        private static ConfigEntry<bool> _helper;
        private static ConfigEntry<bool> _guestReturn;
        private static ConfigEntry<bool> _authentication;

        /// <summary>
        /// Reads the current config value on every access, so changing the setting at runtime takes
        /// effect at once; false before Initialize.
        /// </summary>
        internal static bool HelperEnabled
        {
            get { return _helper != null && _helper.Value; }
        }

        internal static bool SaveDiagnosticsEnabled
        {
            get { return _save != null && _save.Value; }
        }

        /// <summary>
        /// Both arguments are checked before any field is assigned, so a failed call leaves earlier
        /// state untouched. Every switch defaults to false, so nothing is logged until a user turns
        /// a channel on.
        /// </summary>
        internal static void Initialize(ManualLogSource logger, ConfigFile config)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            if (config == null) throw new ArgumentNullException("config");
            _logger = logger;

            _general = config.Bind("Diagnostics", "GeneralDiagnostics", false,
                "Enable general CyroNex diagnostic logging.");
            _save = config.Bind("Diagnostics", "SaveDiagnostics", false,
                "Log world and character save operations.");
            _backup = config.Bind("Diagnostics", "BackupDiagnostics", false,
                "Log backup creation, verification, and rotation.");
            _sessionLog = config.Bind("Diagnostics", "SessionLogDiagnostics", false,
                "Log session-log backup, pending-file promotion, filename changes, and rotation verification.");
            _restart = config.Bind("Diagnostics", "RestartDiagnostics", false,
                "Log restart requests and restart lifecycle events.");
            _helper = config.Bind("Diagnostics", "HelperDiagnostics", false,
                "Enable diagnostics for the external Restarter Helper.");
            _guestReturn = config.Bind("Diagnostics", "GuestReturnDiagnostics", false,
                "Log automatic multiplayer guest-return operations.");
            _authentication = config.Bind("Diagnostics", "AuthenticationDiagnostics", false,
                "Log authentication decisions without recording passwords or ticket secrets.");
        }

        internal static void Info(SquirrelChannel channel, string message)
        {
            if (_logger == null || !IsEnabled(channel)) return;
            // Example: channel Backup and message "done" produce "[Squirrel/Backup] done" at Info
            // level; Warning and Error use the same prefix.
            _logger.LogInfo("[Squirrel/" + channel.ToString() + "] " + message);
        }

        internal static void Warning(SquirrelChannel channel, string message)
        {
            if (_logger == null || !IsEnabled(channel)) return;
            _logger.LogWarning("[Squirrel/" + channel.ToString() + "] " + message);
        }

        internal static void Error(SquirrelChannel channel, string message)
        {
            if (_logger == null || !IsEnabled(channel)) return;
            _logger.LogError("[Squirrel/" + channel.ToString() + "] " + message);
        }

        private static bool IsEnabled(SquirrelChannel channel)
        {
            // Each case checks for a null entry before reading Value, and any value outside the
            // declared channels falls to default and is suppressed.
            switch (channel)
            {
                case SquirrelChannel.General:
                    return _general != null && _general.Value;
                case SquirrelChannel.Save:
                    return _save != null && _save.Value;
                case SquirrelChannel.Backup:
                    return _backup != null && _backup.Value;
                case SquirrelChannel.SessionLog:
                    return _sessionLog != null && _sessionLog.Value;
                case SquirrelChannel.Restart:
                    return _restart != null && _restart.Value;
                case SquirrelChannel.Helper:
                    return _helper != null && _helper.Value;
                case SquirrelChannel.GuestReturn:
                    return _guestReturn != null && _guestReturn.Value;
                case SquirrelChannel.Authentication:
                    return _authentication != null && _authentication.Value;
                default:
                    return false;
            }
        }
    }
}
