/*
 * Reads a restart request file, waits for the process it names to exit, then starts Steam with
 * -applaunch and the request's arguments. Main passes the request path to LaunchRequest.Load,
 * which parses key=value lines after a version header. It then sets up RestarterSquirrel logging
 * from the parsed diagnostic settings, so nothing before that point is logged. On success the
 * request file and any old .error file are deleted and the exit code is 0. On any exception the
 * exception text goes to the request path plus ".error" and the exit code is 1.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace CyroNex.Restarter
{
    internal static class Program
    {
        /// <summary>
        /// Steam app id placed after -applaunch in BuildSteamCommandLine.
        /// </summary>
        private const int SteamAppId = 892970;
        /// <summary>
        /// Two minutes; if the parent is still running after this, WaitForParent throws
        /// TimeoutException and Main reports a failed restart.
        /// </summary>
        private const int ParentExitTimeoutMilliseconds = 120000;

        /// <summary>
        /// Parsed form of a restart request; only Load fills these fields.
        /// </summary>
        private sealed class LaunchRequest
        {
            public int ParentProcessId;
            public string SteamExecutablePath;
            public string[] ProfileArguments;
            public bool HelperDiagnostics;
            public string HelperLogDirectory;

            /// <summary>
            /// Throws InvalidDataException for a wrong header, an unparsable or missing
            /// ParentProcessId, or a missing or empty Steam path; file read and Base64 errors also
            /// propagate to Main.
            /// </summary>
            public static LaunchRequest Load(string path)
            {
                var lines = File.ReadAllLines(path);
                // The first line must equal the version header exactly, with case and whitespace
                // significant.
                if (lines.Length == 0 ||
                    !string.Equals(lines[0], "CYRONEX_LAUNCH_V2", StringComparison.Ordinal))
                    throw new InvalidDataException("Unsupported restart request.");

                var result = new LaunchRequest();
                var arguments = new List<string>();
                var hasParent = false;
                var hasSteamPath = false;

                for (var index = 1; index < lines.Length; index++)
                {
                    var line = lines[index];
                    var separator = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped; the value keeps
                    // everything after the first '=', so Base64 padding such as "QQ==" survives
                    // intact.
                    if (separator <= 0)
                        continue;

                    var key = line.Substring(0, separator);
                    var value = line.Substring(separator + 1);
                    // Unknown keys are ignored; for repeated keys the last one wins, except
                    // Argument, which accumulates in file order.
                    if (string.Equals(key, "ParentProcessId", StringComparison.Ordinal))
                    {
                        if (!int.TryParse(
                                value,
                                NumberStyles.Integer,
                                CultureInfo.InvariantCulture,
                                out result.ParentProcessId))
                            throw new InvalidDataException("Invalid parent process id.");
                        hasParent = true;
                    }
                    else if (string.Equals(key, "SteamExecutablePath", StringComparison.Ordinal))
                    {
                        result.SteamExecutablePath = Decode(value);
                        hasSteamPath = true;
                    }
                    else if (string.Equals(key, "HelperDiagnostics", StringComparison.Ordinal))
                        result.HelperDiagnostics = string.Equals(value, "1", StringComparison.Ordinal);
                    else if (string.Equals(key, "HelperLogDirectory", StringComparison.Ordinal))
                        result.HelperLogDirectory = Decode(value);
                    else if (string.Equals(key, "Argument", StringComparison.Ordinal))
                        arguments.Add(Decode(value));
                }

                if (!hasParent)
                    throw new InvalidDataException("Missing parent process id.");
                // The path must be present and also decode to a non-empty string;
                // "SteamExecutablePath=" alone fails here.
                if (!hasSteamPath || string.IsNullOrEmpty(result.SteamExecutablePath))
                    throw new InvalidDataException("Missing Steam executable path.");

                result.ProfileArguments = arguments.ToArray();
                return result;
            }

            /// <summary>
            /// Values are Base64 of UTF-8 text; an empty value decodes to an empty string, and
            /// malformed Base64 throws FormatException.
            /// </summary>
            private static string Decode(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return string.Empty;
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // With no arguments the path is empty and the check below throws, so TryWriteError has
            // no path to write beside.
            var requestPath = args != null && args.Length > 0 ? args[0] : string.Empty;
            try
            {
                if (String.IsNullOrEmpty(requestPath) || !File.Exists(requestPath))
                    throw new FileNotFoundException("Restart request file was not found.", requestPath);

                var request = LaunchRequest.Load(requestPath);
                // Until this runs logging is disabled, so a failure in Load is recorded only in
                // the .error file.
                RestarterSquirrel.Initialize(
                    requestPath,
                    request.HelperDiagnostics,
                    request.HelperLogDirectory);
                RestarterSquirrel.Info("Restart request loaded successfully.");
                if (!File.Exists(request.SteamExecutablePath))
                    throw new FileNotFoundException("Steam.exe was not found.", request.SteamExecutablePath);

                // Blocks until the parent exits, or throws on timeout before Steam is started.
                WaitForParent(request.ParentProcessId);
                RestarterSquirrel.Info("Previous Valheim process has exited.");
                // UseShellExecute is false, so FileName must be the Steam executable itself; the
                // working directory is set to the folder that contains it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = request.SteamExecutablePath,
                    Arguments = BuildSteamCommandLine(request.ProfileArguments),
                    WorkingDirectory = Path.GetDirectoryName(request.SteamExecutablePath),
                    UseShellExecute = false
                });
                RestarterSquirrel.Info("Steam launch request submitted.");

                // The request is deleted only after Process.Start returns, so a failed launch
                // leaves the request file for inspection.
                DeleteIfPresent(requestPath);
                DeleteIfPresent(requestPath + ".error");
                return 0;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged; the full exception text goes to the
                // .error file.
                RestarterSquirrel.Error("Restart failed: " + exception.GetType().Name);
                TryWriteError(requestPath, exception);
                return 1;
            }
        }

        /// <summary>
        /// Process.GetProcessById throws ArgumentException when no process has that id, which
        /// counts here as already exited.
        /// </summary>
        private static void WaitForParent(int processId)
        {
            try
            {
                using (var parent = Process.GetProcessById(processId))
                {
                    if (!parent.WaitForExit(ParentExitTimeoutMilliseconds))
                        throw new TimeoutException("Valheim did not exit before the restart timeout.");
                }
            }
            catch (ArgumentException)
            {
                // The parent already exited before the helper could attach.
            }

            // The 1.5 second pause also happens when the parent was already gone.
            Thread.Sleep(1500);
        }

        /// <summary>
        /// Example: arguments ["-console", "a b"] produce -applaunch 892970 -console "a b"; with no
        /// arguments only -applaunch 892970.
        /// </summary>
        private static string BuildSteamCommandLine(string[] profileArguments)
        {
            var values = profileArguments ?? new string[0];
            var joined = string.Join(" ", values.Select(QuoteArgument));
            // A single empty argument still appends "" because QuoteArgument returns two quote
            // characters for it.
            if (string.IsNullOrEmpty(joined))
                return "-applaunch " + SteamAppId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "-applaunch " + SteamAppId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + joined;
        }

        /// <summary>
        /// Quotes one argument so the Windows command-line splitter yields it back unchanged;
        /// values with no whitespace or quotes pass through as is.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";
            if (value.All(c => !char.IsWhiteSpace(c) && c != '"'))
                return value;

            var builder = new StringBuilder();
            builder.Append('"');
            var pendingBackslashes = 0;

            foreach (var current in value)
            {
                // Backslashes are counted rather than written, because how many to emit depends on
                // whether a quote follows.
                if (current == '\\')
                {
                    pendingBackslashes++;
                    continue;
                }

                if (current == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote; a"b
                    // becomes "a\"b".
                    builder.Append('\\', pendingBackslashes * 2 + 1);
                    builder.Append('"');
                    pendingBackslashes = 0;
                    continue;
                }

                builder.Append('\\', pendingBackslashes);
                pendingBackslashes = 0;
                builder.Append(current);
            }

            // Trailing backslashes are doubled so the closing quote is not escaped; C:\Games\
            // becomes "C:\Games\\".
            builder.Append('\\', pendingBackslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Best effort: any write failure is swallowed so Main still returns 1.
        /// </summary>
        private static void TryWriteError(string requestPath, Exception exception)
        {
            if (String.IsNullOrEmpty(requestPath))
                return;

            try
            {
                // Overwrites any earlier .error file, UTF-8 without BOM.
                File.WriteAllText(requestPath + ".error", exception.ToString(), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletion errors are ignored so cleanup cannot turn a successful launch into a failure.
        /// </summary>
        private static void DeleteIfPresent(String path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
