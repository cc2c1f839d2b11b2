/*
 * Adds a Save & Restart control to Valheim's in-game Escape menu. After a cancellable countdown it
 * writes a resume marker and a launch request into the BepInEx config folder, starts
 * CyroNex.Restarter.exe with the request path, backs up the session log and quits. On the next
 * launch, Awake reads the resume token from the command line and checks it against the marker's
 * token and age. It then renames the marker to an active file and runs a coroutine that drives the
 * start screen to reselect the saved character and local world. Update runs every frame to advance
 * the countdown and to build and reposition the cloned menu button, ornament and notice labels,
 * whose shared state lives in the private fields. Game members are reached through reflection
 * helpers that read fields before properties and turn most failures into null or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroNex
{
    /// <summary>
    /// BepInEx loads this MonoBehaviour once. Awake binds configuration and checks for a pending
    /// resume, and the Unity messages Update and OnApplicationQuit drive the rest.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class CyroNexPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ZallaTra.CyroNex";
        public const string PluginName = "CyroNex";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Prefix of the command-line argument that carries the resume token. BuildLaunchRequest
        /// strips any older copy and appends a fresh one, and GetResumeTokenFromCommandLine reads
        /// it back, ignoring case.
        /// </summary>
        private const string ResumeArgument = "--tordalia-resume=";
        /// <summary>
        /// Once a launch accepts the resume marker, the marker is renamed to this file, so a second
        /// launch with the same token finds no marker. ResumeWhenReady deletes this file after it
        /// dispatches the selection.
        /// </summary>
        private const string ActiveResumeFilename = "CyroNex.resume.active";
        /// <summary>
        /// Written by BeginRestart and read by TryPrepareResume. All three files live in the
        /// BepInEx config folder, through the path properties below.
        /// </summary>
        private const string ProfileFilename = "CyroNex.resume";
        /// <summary>
        /// Launch request for the helper. Its full path is the only argument the helper receives,
        /// and ReportPreviousHelperFailure reads a file at that path with ".error" appended.
        /// </summary>
        private const string LaunchFilename = "CyroNex.launch";
        /// <summary>
        /// How long ShowNotice keeps a message visible under the restart button. It is measured in
        /// unscaled time, so Time.timeScale does not stretch it.
        /// </summary>
        private const float NoticeDurationSeconds = 5f;
        /// <summary>
        /// Shown when two seconds or less of the countdown are left, and again once the helper has
        /// started. Update compares _noticeText with this text so that the notice is shown only
        /// once.
        /// </summary>
        private const string BackupWaitNotice = "CyroNex is working. Valheim may seem frozen.\nPlease wait; it will close and restart automatically.";
        /// <summary>
        /// Added to the Quit dialog only while a normal-exit backup is enabled.
        /// </summary>
        private const string QuitWaitNotice = "CyroNex: Backups may take a moment.\nIf Valheim seems frozen, please wait.";

        /// <summary>
        /// BepInEx restricts CountdownSeconds to 1..30 and MaximumResumeAgeSeconds to 30..900
        /// through their AcceptableValueRange descriptions.
        /// </summary>
        private ConfigEntry<int> _countdownSeconds;
        private ConfigEntry<bool> _autoResume;
        private ConfigEntry<bool> _resumeHostedSession;
        private ConfigEntry<bool> _autoReconnectRemoteServer;
        private ConfigEntry<bool> _requireNoOtherPlayers;
        private ConfigEntry<int> _maximumResumeAgeSeconds;
        private ConfigEntry<KeyboardShortcut> _restartShortcut;
        private ConfigEntry<string> _steamExecutableOverride;
        private ConfigEntry<bool> _backupSessionLog;
        /// <summary>
        /// Set after a successful backup, so the restart path and OnApplicationQuit copy the log
        /// only once per session. It stays false after a failure, so a later call can retry.
        /// </summary>
        private bool _sessionLogBackedUp;
        /// <summary>
        /// Kept so that a failed PatchAll can be rolled back with UnpatchAll on this instance's own
        /// Id, which leaves other Harmony patches in place.
        /// </summary>
        private Harmony _nativeSaveDiagnosticsHarmony;

        /// <summary>
        /// _restartAt is an unscaled-time deadline. _restartStarted stays true once BeginRestart
        /// commits, which hides the button and blocks further starts; it is reset only if the
        /// restart throws.
        /// </summary>
        private bool _countdownActive;
        private bool _restartStarted;
        private float _restartAt;
        /// <summary>
        /// Current notice text and its unscaled-time expiry. RefreshNativeRestartUi shows the label
        /// only while the text is non-empty and the expiry has not passed.
        /// </summary>
        private string _noticeText;
        private float _noticeUntil;
        /// <summary>
        /// UI objects cloned from Valheim's menu. Unity's overloaded null check makes a destroyed
        /// object compare equal to null, so the block that clones them runs again after the menu is
        /// rebuilt.
        /// </summary>
        private Button _nativeRestartButton;
        private TMP_Text _nativeRestartButtonText;
        private TMP_Text _nativeQuitDialogNoticeText;
        private TMP_Text _nativeRestartNoticeText;
        private RectTransform _nativeRestartTopOrnament;

        /// <summary>
        /// Record of what to reopen after the restart. Free-text fields are Base64 encoded, so an
        /// '=' or a line break in a name cannot break the one-key-per-line format. Booleans are
        /// stored as "1" or "0".
        /// </summary>
        private sealed class ResumeMarker
        {
            public string ResumeToken;
            public long CreatedUtcTicks;
            public string TargetKind;
            public string CharacterName;
            public string CharacterFileName;
            public string WorldName;
            public string WorldUid;
            public bool RestoreHostedSession;
            public bool PublicServer;
            public bool CrossplayServer;

            /// <summary>
            /// Produces Key=value lines joined with Environment.NewLine, plus a trailing newline. A
            /// null token or kind becomes an empty value, and a null name encodes to an empty
            /// Base64 string, which Decode turns back into an empty string.
            /// </summary>
            public string Serialize()
            {
                var values = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Header"] = "CyroNex.Resume.v1",
                    ["ResumeToken"] = ResumeToken ?? string.Empty,
                    ["CreatedUtcTicks"] = CreatedUtcTicks.ToString(CultureInfo.InvariantCulture),
                    ["TargetKind"] = TargetKind ?? string.Empty,
                    ["CharacterName"] = Encode(CharacterName),
                    ["CharacterFileName"] = Encode(CharacterFileName),
                    ["WorldName"] = Encode(WorldName),
                    ["WorldUid"] = Encode(WorldUid),
                    ["RestoreHostedSession"] = RestoreHostedSession ? "1" : "0",
                    ["PublicServer"] = PublicServer ? "1" : "0",
                    ["CrossplayServer"] = CrossplayServer ? "1" : "0"
                };
                return string.Join(Environment.NewLine, values.Select(kv => kv.Key + "=" + kv.Value)) + Environment.NewLine;
            }

            /// <summary>
            /// Looks values up by key, so line order and unknown keys do not matter, and missing
            /// keys read as empty strings. If CreatedUtcTicks is absent or not an integer, TryParse
            /// leaves the field at 0. TryPrepareResume then measures the age from DateTime's tick
            /// zero, far beyond the largest allowed maximum of 900 seconds, and discards the
            /// marker.
            /// </summary>
            public static ResumeMarker Parse(IEnumerable<string> lines)
            {
                var values = ParseValues(lines);
                var marker = new ResumeMarker();
                marker.ResumeToken = Get(values, "ResumeToken");
                long.TryParse(Get(values, "CreatedUtcTicks"), NumberStyles.Integer, CultureInfo.InvariantCulture, out marker.CreatedUtcTicks);
                marker.TargetKind = Get(values, "TargetKind");
                marker.CharacterName = Decode(Get(values, "CharacterName"));
                marker.CharacterFileName = Decode(Get(values, "CharacterFileName"));
                marker.WorldName = Decode(Get(values, "WorldName"));
                marker.WorldUid = Decode(Get(values, "WorldUid"));
                // Any value other than exactly "1" reads as false, including a missing key.
                marker.RestoreHostedSession = Get(values, "RestoreHostedSession") == "1";
                marker.PublicServer = Get(values, "PublicServer") == "1";
                marker.CrossplayServer = Get(values, "CrossplayServer") == "1";
                return marker;
            }
        }

        /// <summary>
        /// Instructions for the external helper. RequestPath is not written into the file; it
        /// reaches the helper as the command-line argument that StartRestarter builds.
        /// </summary>
        private sealed class LaunchRequest
        {
            public int ParentProcessId;
            public string SteamExecutablePath;
            public string[] ProfileArguments;
            public string RequestPath;
            public bool HelperDiagnostics;
            public string HelperLogDirectory;

            /// <summary>
            /// Writes a header line and the fixed fields, then one Argument= line per profile
            /// argument. Order and duplicates are kept for the relaunch. Paths and arguments are
            /// Base64 encoded, which keeps spaces, quotes and '=' intact.
            /// </summary>
            public string Serialize()
            {
                var lines = new List<string>
                {
                    "CYRONEX_LAUNCH_V2",
                    "ParentProcessId=" + ParentProcessId.ToString(CultureInfo.InvariantCulture),
                    "SteamExecutablePath=" + Encode(SteamExecutablePath),
                    "HelperDiagnostics=" + (HelperDiagnostics ? "1" : "0"),
                    "HelperLogDirectory=" + Encode(HelperLogDirectory)
                };
                // A null argument array writes no Argument lines instead of failing.
                foreach (var argument in ProfileArguments ?? Array.Empty<string>())
                {
                    lines.Add("Argument=" + Encode(argument));
                }
                return string.Join(Environment.NewLine, lines) + Environment.NewLine;
            }
        }

        private string ResumePath => Path.Combine(Paths.ConfigPath, ProfileFilename);
        private string ActiveResumePath => Path.Combine(Paths.ConfigPath, ActiveResumeFilename);
        private string LaunchPath => Path.Combine(Paths.ConfigPath, LaunchFilename);

        /// <summary>
        /// The order matters here. Squirrel and SaveBackupCoordinator are initialized before their
        /// SaveDiagnosticsEnabled and Mode decide whether to patch. Log promotion runs before this
        /// session can back up its own log, and the previous helper's error is reported before a
        /// new resume starts.
        /// </summary>
        private void Awake()
        {
            // Defaults are a 5-second countdown, auto-resume and hosted-session restore turned on,
            // and a 180-second window for accepting a resume marker.
            _countdownSeconds = Config.Bind("Restart", "CountdownSeconds", 5, new ConfigDescription("Seconds allowed to cancel a restart.", new AcceptableValueRange<int>(1, 30)));
            _autoResume = Config.Bind("Restart", "AutoResumeLocalWorld", true, "Automatically reopen the same local world after restart.");
            _resumeHostedSession = Config.Bind("Restart", "ResumeHostedSession", true, "Restore hosted/public/crossplay settings for a locally hosted world.");
            // Read only in BuildResumeMarker. Turning it on there just logs a warning, and the
            // restart still returns to the menu.
            _autoReconnectRemoteServer = Config.Bind("Restart", "AutoReconnectRemoteServer", false, "Reserved for future remote-server reconnect support. Currently returns to the menu after restart.");
            _requireNoOtherPlayers = Config.Bind("Safety", "RequireNoOtherPlayers", true, "Block a locally hosted restart while another player is connected.");
            _maximumResumeAgeSeconds = Config.Bind("Safety", "MaximumResumeAgeSeconds", 180, new ConfigDescription("Maximum age of a resume request.", new AcceptableValueRange<int>(30, 900)));
            // The default is Ctrl+F8. Update acts on it only when IsRestartMenuAvailable is true.
            _restartShortcut = Config.Bind("Hotkeys", "Restart", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), "Optional restart shortcut used while the Escape menu is open.");
            _steamExecutableOverride = Config.Bind("Compatibility", "SteamExecutableOverride", string.Empty, "Optional full path to Steam.exe for nonstandard installations.");
            _backupSessionLog = Config.Bind("Logging", "BackupSessionLog", true, "On/Off for session log backups and startup rotation. Saves the current LogOutput.log to LogOutput-PendingSession.txt before restart or normal exit. Pending is a temporary holding copy containing the actual log, not an empty placeholder. At the next launch Pending becomes LogOutput-1.txt (most recent prior session), the old 1 becomes LogOutput-2.txt (oldest), and the old 2 is replaced. Keeps three sessions including the current log. Crashes and forced termination may bypass saving.");
            Squirrel.Initialize(Logger, Config);
            SaveBackupCoordinator.Initialize(Config, message => Logger.LogWarning("[CyroNex/Storage] " + message));
            // Save observers are patched only when diagnostics are on or a backup mode is active.
            // If patching fails partway, UnpatchAll with this instance's Id removes whatever was applied.
            if (Squirrel.SaveDiagnosticsEnabled || SaveBackupCoordinator.Mode != SaveBackupMode.Disabled)
            {
                try
                {
                    _nativeSaveDiagnosticsHarmony = new Harmony("ZallaTra.CyroNex.NativeSaveDiagnostics");
                    // Applies every Harmony patch class in the assembly that contains
                    // NativeSaveObservationService.
                    _nativeSaveDiagnosticsHarmony.PatchAll(typeof(NativeSaveObservationService).Assembly);
                    Squirrel.Info(SquirrelChannel.Save, "Native save observers installed for this session.");
                    Squirrel.Info(SquirrelChannel.Backup, "Exit backup receipt hooks installed; BackupMode=" + SaveBackupCoordinator.Mode + ".");
                }
                catch (Exception error)
                {
                    try { _nativeSaveDiagnosticsHarmony?.UnpatchAll(_nativeSaveDiagnosticsHarmony.Id); } catch { }
                    Logger.LogWarning("Native save diagnostics could not be installed: " + error.GetType().Name);
                }
            }
            Squirrel.Info(SquirrelChannel.General, "CyroNex Squirrel initialized.");
            TryPromoteSessionLog();
            ReportPreviousHelperFailure();
            // Runs last, so the resume check uses the already bound MaximumResumeAgeSeconds, and
            // the coroutine starts after all startup logging.
            TryPrepareResume();
            Logger.LogInfo("CyroNex " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Covers normal exits. After a restart, the flag set by the earlier backup in BeginRestart
        /// makes this call return at once.
        /// </summary>
        private void OnApplicationQuit()
        {
            TryBackupSessionLog();
        }

        /// <summary>
        /// Runs once at startup, before this session writes a pending copy, so the previous
        /// session's pending log is rotated into LogOutput-1.txt. Any exception is logged, and
        /// startup continues.
        /// </summary>
        private void TryPromoteSessionLog()
        {
            if (!_backupSessionLog.Value) return;
            try
            {
                if (SessionLogBackup.PromotePending(Paths.BepInExRootPath))
                {
                    Logger.LogInfo("Session log history advanced: LogOutput-1.txt is the most recent prior session; LogOutput-2.txt is the oldest.");
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not advance session log history: " + error.Message);
            }
        }

        /// <summary>
        /// The null check on the config entry covers a quit that arrives before Awake has bound it.
        /// </summary>
        private void TryBackupSessionLog()
        {
            if (_sessionLogBackedUp || _backupSessionLog == null || !_backupSessionLog.Value)
            {
                return;
            }

            try
            {
                // Only BepInEx disk listeners with an open writer count. Each one is flushed so
                // that LogOutput.log on disk holds the latest lines before SessionLogBackup.Save
                // copies it.
                var diskListeners = BepInEx.Logging.Logger.Listeners.OfType<BepInEx.Logging.DiskLogListener>().Where(listener => listener.LogWriter != null).ToArray();
                if (diskListeners.Length == 0)
                {
                    // Throwing here goes to the warning below without touching the existing
                    // pending copy, and the flag stays false.
                    throw new IOException("No active BepInEx disk logger was found; the existing backup was kept.");
                }

                Logger.LogInfo("Backing up this session's LogOutput.log before shutdown.");
                foreach (var listener in diskListeners)
                {
                    // A writer already disposed during shutdown is skipped instead of aborting the
                    // backup.
                    try { listener.LogWriter.Flush(); } catch (ObjectDisposedException) { }
                }

                var path = Path.Combine(Paths.BepInExRootPath, "LogOutput-PendingSession.txt");
                SessionLogBackup.Save(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), path);
                _sessionLogBackedUp = true;
                Logger.LogInfo("Session log backup saved: " + path);
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not back up the session log: " + error.Message);
            }
        }

        /// <summary>
        /// Each frame this advances or cancels an active countdown, accepts the shortcut, then
        /// builds and refreshes the menu UI. The countdown branches return early, so the UI is not
        /// refreshed on the frame a restart begins or is cancelled.
        /// </summary>
        private void Update()
        {
            if (_countdownActive)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    CancelCountdown();
                    return;
                }
                // Unscaled time is not affected by Time.timeScale. _countdownActive is cleared
                // before BeginRestart, so if validation fails there, no countdown is left running.
                if (Time.unscaledTime >= _restartAt)
                {
                    _countdownActive = false;
                    BeginRestart();
                    return;
                }
                // Example: with the default 5 seconds queued at time 10, this fires on the first
                // frame at or after time 13. Because of the text comparison, it fires only once.
                if (_restartAt - Time.unscaledTime <= 2f && _noticeText != BackupWaitNotice)
                {
                    ShowNotice(BackupWaitNotice);
                }
            }

            // During an active countdown, the shortcut calls StartCountdown again instead of
            // cancelling. That call revalidates and sets a fresh full-length deadline.
            if (_restartShortcut.Value.IsDown() && IsRestartMenuAvailable())
            {
                StartCountdown();
            }

            EnsureNativeRestartButton();
            RefreshNativeRestartUi();
        }

        private void OnGUI()
        {
            if (!IsRestartMenuAvailable()) return;
            // Native Valheim UI is handled in EnsureNativeRestartButton/RefreshNativeRestartUi.
        }

        /// <summary>
        /// True only in-world with a local player, before any restart has started, and while the
        /// pause menu root is active in the hierarchy.
        /// </summary>
        private bool IsRestartMenuAvailable()
        {
            if (_restartStarted || Player.m_localPlayer == null) return false;
            var menu = Menu.instance;
            if (menu == null || menu.m_root == null) return false;
            // Valheim keeps Menu.m_root initialised while the in-world Start/Pause menu is visible.
            // Avoid FejdStartup/world-selection states so the restart UI does not appear in the
            // selection menu while still allowing a normal click-again or Ctrl+F8 restart.
            return menu.m_root.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Called every frame from Update. The first time a Settings button is found, it clones
        /// that button, the ornament next to it and the button's label. After that it only
        /// recomputes positions from QUIT, so the controls follow QUIT if it moves, and it sets the
        /// label and visibility.
        /// </summary>
        private void EnsureNativeRestartButton()
        {
            var menu = Menu.instance;
            if (menu == null || menu.m_root == null) return;
            EnsureNativeQuitDialogNotice(menu);
            if (_nativeRestartButton == null)
            {
                // Menu fields are read by name through reflection. If Settings is not found,
                // nothing is built this frame, and the attempt repeats on the next frame.
                var settingsButton = GetMember(menu, "m_settingsButton") as Button;
                if (settingsButton == null) return;

                // Reuse Valheim's own Settings button appearance/behavior instead of building a new one in Menu.m_root.
                var clone = Instantiate(settingsButton.gameObject, settingsButton.transform.parent);
                clone.name = "CyroNexRestartButton";
                // Activating the clone here is only temporary; the end of this method sets the
                // real visibility from IsRestartMenuAvailable.
                clone.SetActive(true);
                _nativeRestartButton = clone.GetComponent<Button>();
                var restartButtonLayout = clone.GetComponent<LayoutElement>();
                if (restartButtonLayout == null) restartButtonLayout = clone.AddComponent<LayoutElement>();
                // ignoreLayout stops any layout group on the parent from moving the clone, because
                // positions are set by hand below. The same step is repeated for every cloned
                // object.
                restartButtonLayout.ignoreLayout = true;
                if (_nativeRestartButton == null) return;
                _nativeRestartButtonText = _nativeRestartButton.GetComponentInChildren<TMP_Text>(true);
                // Replacing the event discards the listeners that Instantiate copied from
                // Settings, so a click on the clone does not also open Settings.
                _nativeRestartButton.onClick = new Button.ButtonClickedEvent();
                _nativeRestartButton.onClick.AddListener(OnNativeRestartButtonClicked);

                // Clone Valheim's native menu ornament for the Restart button.
                if (_nativeRestartTopOrnament == null)
                {
                    // The ornament is searched for among the children of the Settings button's
                    // grandparent, matching the name "ornament" in any case. The first match wins.
                    var settingsContainer = settingsButton.transform.parent != null ? settingsButton.transform.parent.parent : null;
                    Transform nativeOrnament = null;
                    if (settingsContainer != null)
                    {
                        for (int i = 0; i < settingsContainer.childCount; i++)
                        {
                            var child = settingsContainer.GetChild(i);
                            if (string.Equals(child.name, "ornament", StringComparison.OrdinalIgnoreCase))
                            {
                                nativeOrnament = child;
                                break;
                            }
                        }
                    }

                    if (nativeOrnament != null)
                    {
                        var ornamentClone = Instantiate(nativeOrnament.gameObject, nativeOrnament.transform.parent);
                        ornamentClone.name = "CyroNexTopOrnament";
                        var ornamentLayout = ornamentClone.GetComponent<LayoutElement>();
                        if (ornamentLayout == null) ornamentLayout = ornamentClone.AddComponent<LayoutElement>();
                        ornamentLayout.ignoreLayout = true;
                        // Turning off raycast targets keeps the decorative copy from catching
                        // clicks meant for the buttons.
                        foreach (var graphic in ornamentClone.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                        _nativeRestartTopOrnament = ornamentClone.transform as RectTransform;
                        if (_nativeRestartTopOrnament != null)
                        {
                            // These centre anchors and the (-120, -170) offset are only a starting
                            // point; the per-frame block below moves the ornament relative to
                            // QUIT.
                            _nativeRestartTopOrnament.anchorMin = new Vector2(0.5f, 0.5f);
                            _nativeRestartTopOrnament.anchorMax = new Vector2(0.5f, 0.5f);
                            _nativeRestartTopOrnament.pivot = new Vector2(0.5f, 0.5f);
                            _nativeRestartTopOrnament.anchoredPosition = new Vector2(-120f, -170f);
                            _nativeRestartTopOrnament.localScale = Vector3.one;
                        }
                    }
                }

                var restartRect = clone.transform as RectTransform;
                var sourceRect = settingsButton.transform as RectTransform;
                var quitButton = GetMember(menu, "m_quitButton") as Button;
                var quitRect = quitButton != null ? quitButton.transform as RectTransform : null;
                if (restartRect != null && sourceRect != null)
                {
                    restartRect.anchorMin = sourceRect.anchorMin;
                    restartRect.anchorMax = sourceRect.anchorMax;
                    restartRect.pivot = sourceRect.pivot;
                    // The width is fixed at 300, and the height is copied from Settings.
                    restartRect.sizeDelta = new Vector2(300f, sourceRect.sizeDelta.y);
                    // QUIT uses the stock/group position; Restart remains a sibling below it.
                    float restartY = quitRect != null ? quitRect.anchoredPosition.y - 145f : sourceRect.anchoredPosition.y - 230f;
                    restartRect.anchoredPosition = new Vector2(sourceRect.anchoredPosition.x, restartY);
                }

                // Reuse Valheim's TMP label style for the feedback text and place it below the Restart button.
                if (_nativeRestartNoticeText == null && _nativeRestartButtonText != null)
                {
                    // The notice is parented beside the button, not inside it, so hiding one does
                    // not hide the other. It starts hidden, with text 20% smaller than the
                    // button's.
                    var noticeClone = Instantiate(_nativeRestartButtonText.gameObject, _nativeRestartButton.transform.parent);
                    noticeClone.name = "CyroNexRestartNotice";
                    var noticeLayout = noticeClone.GetComponent<LayoutElement>();
                    if (noticeLayout == null) noticeLayout = noticeClone.AddComponent<LayoutElement>();
                    noticeLayout.ignoreLayout = true;
                    _nativeRestartNoticeText = noticeClone.GetComponent<TMP_Text>();
                    _nativeRestartNoticeText.text = string.Empty;
                    _nativeRestartNoticeText.alignment = TextAlignmentOptions.Center;
                    _nativeRestartNoticeText.enableAutoSizing = false;
                    _nativeRestartNoticeText.fontSize = _nativeRestartButtonText.fontSize * 0.8f;
                    var noticeRect = noticeClone.GetComponent<RectTransform>();
                    if (restartRect != null)
                    {
                        noticeRect.anchorMin = restartRect.anchorMin;
                        noticeRect.anchorMax = restartRect.anchorMax;
                        noticeRect.pivot = new Vector2(0.5f, 0.5f);
                        noticeRect.sizeDelta = new Vector2(520f, 50f);
                    }
                    _nativeRestartNoticeText.gameObject.SetActive(false);
                }
            }

            // Keep the Restart button 145 px below QUIT.
            if (_nativeRestartButton != null)
            {
                // Runs every frame, so after the first build the button follows QUIT's current
                // position and overrides the Settings-based placement above.
                var restartRect = _nativeRestartButton.transform as RectTransform;
                var quitButton = GetMember(menu, "m_quitButton") as Button;
                var quitRect = quitButton != null ? quitButton.transform as RectTransform : null;
                if (restartRect != null && quitRect != null)
                {
                    restartRect.anchoredPosition = new Vector2(quitRect.anchoredPosition.x, quitRect.anchoredPosition.y - 145f);
                }
            }

            if (_nativeRestartTopOrnament != null)
            {
                var quitButton = GetMember(menu, "m_quitButton") as Button;
                var quitRect = quitButton != null ? quitButton.transform as RectTransform : null;
                if (quitRect != null)
                {
                    // Place the ornament between QUIT and Restart, slightly to the left.
                    _nativeRestartTopOrnament.anchoredPosition = new Vector2(quitRect.anchoredPosition.x - 50f, quitRect.anchoredPosition.y - 60f);
                }
            }

            if (_nativeRestartNoticeText != null)
            {
                var noticeRect = _nativeRestartNoticeText.transform as RectTransform;
                var quitButton = GetMember(menu, "m_quitButton") as Button;
                var quitRect = quitButton != null ? quitButton.transform as RectTransform : null;
                if (noticeRect != null && quitRect != null)
                {
                    // Example: with QUIT at (0, -40), Restart sits at y -185, the ornament at
                    // (-50, -100), and this notice at y -235, which is 50 below the button centre.
                    noticeRect.anchoredPosition = new Vector2(quitRect.anchoredPosition.x, quitRect.anchoredPosition.y - 195f);
                }
            }

            if (_nativeRestartButtonText != null)
            {
                // Shows the whole seconds left, rounded up and never below zero; with 2.3 seconds
                // left it reads "CANCEL RESTART (3)". RefreshNativeRestartUi sets the same text
                // again later in the same frame.
                _nativeRestartButtonText.text = _countdownActive ? string.Format("CANCEL RESTART ({0})", Mathf.Max(0, Mathf.CeilToInt(_restartAt - Time.unscaledTime))) : "SAVE & RESTART MODDED";
            }
            if (_nativeRestartButton != null)
            {
                // Visibility is recomputed each frame, so the button disappears in the start
                // screen and once a restart has begun.
                _nativeRestartButton.gameObject.SetActive(IsRestartMenuAvailable());
            }
        }
        /// <summary>
        /// Adds a yellow wait notice to Valheim's Quit confirmation dialog while a normal-exit
        /// backup is enabled, and hides it when that setting is off. It is called every frame,
        /// before the Restart button is built.
        /// </summary>
        private void EnsureNativeQuitDialogNotice(Menu menu)
        {
            bool backupEnabled = SaveBackupCoordinator.IsEnabledFor(SaveBackupTrigger.NormalExit);
            if (_nativeQuitDialogNoticeText != null && !backupEnabled)
            {
                _nativeQuitDialogNoticeText.gameObject.SetActive(false);
            }
            if (!backupEnabled) return;
            var quitDialog = GetMember(menu, "m_quitDialog") as Transform;
            if (quitDialog == null) return;
            // An existing notice is reused only while it still sits under the current dialog. If
            // the dialog is a new object, a fresh clone is made.
            if (_nativeQuitDialogNoticeText != null && _nativeQuitDialogNoticeText.transform.IsChildOf(quitDialog))
            {
                _nativeQuitDialogNoticeText.text = QuitWaitNotice;
                _nativeQuitDialogNoticeText.gameObject.SetActive(true);
                return;
            }

            TMP_Text sourceText = null;
            // The first TMP text not inside a Button is taken as the dialog's prompt label. If
            // there is none, the Restart button's label becomes the style source, and the clone is
            // parented to the dialog itself.
            foreach (var text in quitDialog.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text != null && text.GetComponentInParent<Button>(true) == null)
                {
                    sourceText = text;
                    break;
                }
            }

            bool useDialogStyle = sourceText != null;
            if (sourceText == null) sourceText = _nativeRestartButtonText;
            if (sourceText == null) return;

            // Dialog labels are styled/anchored separately from the main buttons. Clone the native prompt
            // label and keep a clear gap above the buttons.
            var parent = useDialogStyle ? sourceText.transform.parent : quitDialog;
            var clone = Instantiate(sourceText.gameObject, parent);
            clone.name = "CyroNexQuitWaitNotice";
            var noticeText = clone.GetComponent<TMP_Text>();
            var rect = clone.transform as RectTransform;
            var sourceRect = sourceText.transform as RectTransform;
            if (noticeText == null || rect == null)
            {
                // A copy without text or a RectTransform cannot be placed, so it is destroyed
                // instead of being left in the dialog, and the next frame tries again.
                UnityEngine.Object.Destroy(clone);
                return;
            }

            var layout = clone.GetComponent<LayoutElement>();
            if (layout == null) layout = clone.AddComponent<LayoutElement>();
            layout.ignoreLayout = true;

            // The Quit dialog has no guaranteed layout root, so place this clone relative to the native
            // prompt label when one exists.
            rect.anchorMin = useDialogStyle && sourceRect != null ? sourceRect.anchorMin : new Vector2(0.5f, 0.5f);
            rect.anchorMax = useDialogStyle && sourceRect != null ? sourceRect.anchorMax : new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(510f, 60f);
            // Example: a prompt label at (0, 40) puts the notice at (0, -144), which is 184 units
            // lower. With the fallback source, the notice sits at (0, -146) from the dialog's
            // centre.
            rect.anchoredPosition = useDialogStyle && sourceRect != null
                ? sourceRect.anchoredPosition + new Vector2(0f, -184f)
                : new Vector2(0f, -146f);

            noticeText.text = QuitWaitNotice;
            noticeText.alignment = TextAlignmentOptions.Center;
            noticeText.enableAutoSizing = false;
            // The font size is kept between 17 and 20: a 24-point prompt gives 20, and a 14-point
            // one gives 17.
            noticeText.fontSize = Mathf.Clamp(sourceText.fontSize, 17f, 20f);
            noticeText.color = new Color(1.0f, 0.9f, 0.2f, 1f);
            noticeText.outlineColor = new Color32(15, 12, 4, 255);
            noticeText.outlineWidth = 0.20f;
            noticeText.margin = Vector4.zero; noticeText.raycastTarget = false;
            clone.SetActive(true);

            _nativeQuitDialogNoticeText = noticeText;
        }

        /// <summary>
        /// Runs after EnsureNativeRestartButton each frame. It changes only text, size and
        /// visibility and creates no objects.
        /// </summary>
        private void RefreshNativeRestartUi()
        {
            if (_nativeRestartButtonText != null)
            {
                _nativeRestartButtonText.text = _countdownActive ? string.Format("CANCEL RESTART ({0})", Mathf.Max(0, Mathf.CeilToInt(_restartAt - Time.unscaledTime))) : "SAVE & RESTART MODDED";
            }
            if (_nativeRestartNoticeText != null)
            {
                var active = !string.IsNullOrEmpty(_noticeText) && Time.unscaledTime < _noticeUntil;
                _nativeRestartNoticeText.gameObject.SetActive(active);
                if (active)
                {
                    _nativeRestartNoticeText.text = _noticeText;
                    _nativeRestartNoticeText.alignment = TextAlignmentOptions.Center;
                    _nativeRestartNoticeText.margin = Vector4.zero;
                    // The one-line cancel message keeps the button's full text size; other notices
                    // use 80%.
                    bool cancelNotice = string.Equals(_noticeText, "Restart cancelled.", StringComparison.Ordinal);
                    _nativeRestartNoticeText.fontSize = _nativeRestartButtonText.fontSize * (cancelNotice ? 1f : 0.8f);
                }
            }
        }

        /// <summary>
        /// Queues a restart after validating it. If validation fails, the reason is shown and
        /// nothing is queued. Example: with CountdownSeconds 5 queued at unscaled time 100, Update
        /// begins the restart on the first frame at or after 105.
        /// </summary>
        private void StartCountdown()
        {
            if (_restartStarted) return;
            string error;
            if (!ValidateRestart(out error))
            {
                ShowNotice(error);
                return;
            }
            _countdownActive = true;
            _restartAt = Time.unscaledTime + _countdownSeconds.Value;
            ShowNotice("Restart queued. Press Escape to cancel.\nOr click the button again.");
        }

        private void CancelCountdown()
        {
            _countdownActive = false;
            ShowNotice("Restart cancelled.");
        }

        /// <summary>
        /// The single cloned button toggles: a click during a countdown cancels it, and any other
        /// click queues one.
        /// </summary>
        private void OnNativeRestartButtonClicked()
        {
            if (_countdownActive)
            {
                CancelCountdown();
            }
            else
            {
                StartCountdown();
            }
        }

        /// <summary>
        /// Checked when the restart is queued and again when the countdown ends, because a player
        /// may connect or the helper file may disappear in between. The peer check is skipped when
        /// RequireNoOtherPlayers is off.
        /// </summary>
        private bool ValidateRestart(out string error)
        {
            error = null;
            if (!File.Exists(GetHelperPath()))
            {
                error = "CyroNex.Restarter.exe is missing from the plugin folder.";
                return false;
            }
            if (_requireNoOtherPlayers.Value && GetConnectedPeerCount() > 0)
            {
                error = "Restart blocked while another player is connected.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Commits the restart. _restartStarted is set first, so repeated calls and the menu button
        /// stop at once. The resume marker is written before the launch request that carries its
        /// token. The helper starts before the log backup, the restart intent and Application.Quit.
        /// Any exception clears the intent and the flag so the player can try again, and files
        /// already written stay on disk.
        /// </summary>
        private void BeginRestart()
        {
            if (_restartStarted) return;
            string error;
            if (!ValidateRestart(out error))
            {
                ShowNotice(error);
                return;
            }
            try
            {
                _restartStarted = true;
                // Each attempt gets a new 32-hex-digit token that ties this marker to the next
                // launch. TryPrepareResume ignores a marker whose token differs from the one on
                // the command line.
                var token = Guid.NewGuid().ToString("N");
                var marker = BuildResumeMarker(token);
                AtomicWrite(ResumePath, marker.Serialize());
                var launch = BuildLaunchRequest(token);
                AtomicWrite(LaunchPath, launch.Serialize());
                Squirrel.Info(SquirrelChannel.Restart, "Restart launch request written.");
                StartRestarter(launch);
                Squirrel.Info(SquirrelChannel.Restart, "External Restarter Helper started.");
                ShowNotice(BackupWaitNotice);
                TryBackupSessionLog();
                // Set just before quitting; the catch below clears it if anything in this block
                // throws.
                LiveSaveBackupService.MarkRestartIntent();
                Application.Quit();
            }
            catch (Exception exception)
            {
                LiveSaveBackupService.ClearRestartIntent();
                _restartStarted = false;
                Logger.LogError(exception);
                ShowNotice("Restart failed: " + exception.Message);
            }
        }

        /// <summary>
        /// TargetKind defaults to "Menu" and becomes "LocalWorld" only when auto-resume is on and
        /// GetWorldIfIsHost yields a world. The character is captured in both cases, but
        /// ResumeWhenReady restores it only for LocalWorld.
        /// </summary>
        private ResumeMarker BuildResumeMarker(string token)
        {
            var marker = new ResumeMarker { ResumeToken = token, CreatedUtcTicks = DateTime.UtcNow.Ticks, TargetKind = "Menu" };
            if (_autoResume.Value)
            {
                var world = TryGetHostedWorld();
                if (world != null)
                {
                    marker.TargetKind = "LocalWorld";
                    marker.WorldName = Convert.ToString(GetMember(world, "m_name"), CultureInfo.InvariantCulture);
                    // Both the name and the UID are stored, so FindWorld can prefer the UID and
                    // fall back to the name.
                    marker.WorldUid = Convert.ToString(GetMember(world, "m_uid"), CultureInfo.InvariantCulture);
                    marker.RestoreHostedSession = _resumeHostedSession.Value;
                    // Public status is read from ZNet; crossplay is on when ZNet's online
                    // backend is PlayFab.
                    TryCaptureHostedSettings(marker);
                }
                else if (_autoReconnectRemoteServer.Value)
                {
                    Logger.LogWarning("Remote-server auto reconnect is not available in this build; restart will return to the menu.");
                }
            }
            // A missing profile, a missing GetFilename or a throwing call leaves the character
            // fields null. Those encode to empty values, and TryRestoreCharacter then stops a
            // LocalWorld resume.
            var profile = TryGetCurrentPlayerProfile();
            if (profile != null)
            {
                marker.CharacterName = Convert.ToString(GetMember(profile, "m_playerName"), CultureInfo.InvariantCulture);
                var fileMethod = AccessTools.Method(profile.GetType(), "GetFilename");
                if (fileMethod != null)
                {
                    try { marker.CharacterFileName = Convert.ToString(fileMethod.Invoke(profile, null), CultureInfo.InvariantCulture); } catch { }
                }
            }
            return marker;
        }

        /// <summary>
        /// Builds the relaunch argument list from this process's own command line. A missing
        /// Steam.exe throws here, and BeginRestart reports that as a failed restart.
        /// </summary>
        private LaunchRequest BuildLaunchRequest(string token)
        {
            var steam = TryFindSteamExecutable();
            if (string.IsNullOrEmpty(steam)) throw new FileNotFoundException("Steam.exe could not be located.");
            // Skip(1) drops the executable path that GetCommandLineArgs puts first.
            var originalArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
            var profileArgs = new List<string>();
            for (int i = 0; i < originalArgs.Length; i++)
            {
                var arg = originalArgs[i];
                // Old resume tokens are dropped so they do not pile up across repeated restarts.
                if (arg.StartsWith(ResumeArgument, StringComparison.OrdinalIgnoreCase)) continue;
                if (IsManagedDoorstopArgument(arg))
                {
                    // A doorstop flag also removes its value when the next argument does not start
                    // with '-'. Example: [-console, --doorstop-enable, true,
                    // --tordalia-resume=abc] keeps only -console, and then the loader flags and a
                    // new token are appended.
                    if (i + 1 < originalArgs.Length && !originalArgs[i + 1].StartsWith("-", StringComparison.Ordinal)) i++;
                    continue;
                }
                profileArgs.Add(arg);
            }
            AddActiveProfileLoaderArguments(profileArgs);
            profileArgs.Add(ResumeArgument + token);
            string helperLogDirectory = null;
            string helperLogError;
            // The helper log directory is requested only when helper diagnostics are on. If the
            // data root is unavailable, a warning is logged and the directory stays null, which
            // Encode writes as an empty value.
            if (Squirrel.HelperEnabled && !SaveBackupCoordinator.TryGetDataRoot(out helperLogDirectory, out helperLogError))
                Logger.LogWarning("[CyroNex/Storage] Helper log unavailable: " + helperLogError);
            return new LaunchRequest { ParentProcessId = Process.GetCurrentProcess().Id, SteamExecutablePath = steam, ProfileArguments = profileArgs.ToArray(), RequestPath = LaunchPath, HelperDiagnostics = Squirrel.HelperEnabled, HelperLogDirectory = helperLogDirectory };
        }

        /// <summary>
        /// Starts the helper hidden, in the helper's own folder, with the launch request path as
        /// its single Windows-quoted argument.
        /// </summary>
        private void StartRestarter(LaunchRequest request)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = GetHelperPath(),
                Arguments = QuoteWindowsArgument(request.RequestPath),
                WorkingDirectory = Path.GetDirectoryName(GetHelperPath()) ?? Directory.GetCurrentDirectory(),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        /// <summary>
        /// The helper is looked for in the same folder as this plugin's DLL, and ValidateRestart
        /// checks that the file exists at this path.
        /// </summary>
        private string GetHelperPath()
        {
            var directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            return Path.Combine(directory, "CyroNex.Restarter.exe");
        }

        /// <summary>
        /// Search order: the configured override if that file exists, then the executable of any
        /// running steam process, then Steam under Program Files (x86) and Program Files. Returns
        /// null when none is found.
        /// </summary>
        private string TryFindSteamExecutable()
        {
            var configured = _steamExecutableOverride.Value?.Trim();
            if (!string.IsNullOrEmpty(configured) && File.Exists(configured)) return configured;
            try
            {
                foreach (var process in Process.GetProcessesByName("steam"))
                {
                    try
                    {
                        // MainModule can throw for a process this one cannot inspect. Such errors
                        // are ignored, and each Process object is disposed.
                        var path = process.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
                    }
                    catch { }
                    finally { process.Dispose(); }
                }
            }
            catch { }
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
            {
                if (string.IsNullOrEmpty(root)) continue;
                var candidate = Path.Combine(root, "Steam", "Steam.exe");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Matches by prefix after stripping leading dashes and lowercasing, so both doorstop
        /// naming styles are caught. Example: "--Doorstop-Target-Assembly" becomes
        /// "doorstop-target-assembly", which starts with "doorstop-target", and
        /// "--doorstop-enabled" starts with "doorstop-enable".
        /// </summary>
        private static bool IsManagedDoorstopArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return false;
            var normalized = arg.TrimStart('-').ToLowerInvariant();
            return normalized.StartsWith("doorstop-enable", StringComparison.Ordinal)
                || normalized.StartsWith("doorstop-target", StringComparison.Ordinal)
                || normalized.StartsWith("doorstop_target", StringComparison.Ordinal)
                || normalized.StartsWith("doorstop_enabled", StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds back the doorstop flags that point the relaunched game at this BepInEx's preloader.
        /// The flag names depend on the doorstop version file in the folder above the BepInEx root.
        /// </summary>
        private static void AddActiveProfileLoaderArguments(List<string> arguments)
        {
            _ = Paths.BepInExRootPath; // Validates BepInEx initialization before capturing its own loader path.
            var bepInExPreloader = Path.Combine(Paths.BepInExAssemblyDirectory, "BepInEx.Preloader.dll");
            var doorstopVersionPath = Path.Combine(Path.GetDirectoryName(Paths.BepInExRootPath) ?? Paths.BepInExRootPath, ".doorstop_version");
            // A version file whose text starts with "4" selects --doorstop-enabled and
            // --doorstop-target-assembly. A missing file or any other version uses the older
            // --doorstop-enable and --doorstop-target.
            bool usesModernSyntax = File.Exists(doorstopVersionPath) && File.ReadAllText(doorstopVersionPath).Trim().StartsWith("4", StringComparison.Ordinal);
            if (usesModernSyntax)
            {
                arguments.Add("--doorstop-enabled"); arguments.Add("true");
                arguments.Add("--doorstop-target-assembly"); arguments.Add(bepInExPreloader);
                return;
            }
            arguments.Add("--doorstop-enable"); arguments.Add("true");
            arguments.Add("--doorstop-target"); arguments.Add(bepInExPreloader);
        }

        /// <summary>
        /// Runs in Awake and does nothing unless the command line has a token and a marker exists
        /// on disk. A marker with a different token is left untouched, and one older than
        /// MaximumResumeAgeSeconds is deleted. Example: a 180-second limit rejects a marker written
        /// 200 seconds earlier.
        /// </summary>
        private void TryPrepareResume()
        {
            var token = GetResumeTokenFromCommandLine();
            if (string.IsNullOrEmpty(token) || !File.Exists(ResumePath)) return;
            ResumeMarker marker;
            try { marker = ResumeMarker.Parse(File.ReadAllLines(ResumePath)); }
            catch (Exception error) { Logger.LogWarning("Could not parse resume marker: " + error.Message); return; }
            if (!string.Equals(marker.ResumeToken, token, StringComparison.Ordinal)) return;
            var age = DateTime.UtcNow - new DateTime(marker.CreatedUtcTicks, DateTimeKind.Utc);
            if (age.TotalSeconds > _maximumResumeAgeSeconds.Value) { DeleteIfPresent(ResumePath); return; }
            try
            {
                // Moving the marker to the active name uses it up, so another launch with the same
                // token finds nothing. If the move fails, the resume is abandoned.
                if (File.Exists(ActiveResumePath)) File.Delete(ActiveResumePath);
                File.Move(ResumePath, ActiveResumePath);
            }
            catch { return; }
            StartCoroutine(ResumeWhenReady(marker));
        }

        /// <summary>
        /// Drives the start screen one step at a time, yielding one frame between checks. A single
        /// 120-second realtime deadline covers every wait, so slow loading in one step leaves less
        /// time for the next. Any failure stops at the menu and leaves the active marker on disk.
        /// </summary>
        private IEnumerator ResumeWhenReady(ResumeMarker marker)
        {
            var deadline = Time.realtimeSinceStartup + 120f;
            FejdStartup startup = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                startup = FejdStartup.instance;
                if (startup != null) break;
                yield return null;
            }
            if (startup == null) yield break;

            bool selectionDispatched = false;
            if (string.Equals(marker.TargetKind, "LocalWorld", StringComparison.Ordinal))
            {
                // After OnStartGame, the coroutine polls m_profiles until it holds at least one
                // entry or the shared deadline passes.
                try { startup.OnStartGame(); }
                catch (Exception error)
                {
                    Logger.LogWarning("Resume could not activate Start Game: " + error.Message);
                    yield break;
                }

                while (Time.realtimeSinceStartup < deadline)
                {
                    var profilesBeforeSelection = GetMember(startup, "m_profiles") as ICollection;
                    if (profilesBeforeSelection != null && profilesBeforeSelection.Count > 0) break;
                    yield return null;
                }
                // The list is read again after the loop, so the timeout and success cases share
                // one check.
                var profiles = GetMember(startup, "m_profiles") as ICollection;
                if (profiles == null || profiles.Count == 0)
                {
                    Logger.LogWarning("Resume timed out waiting for character profiles.");
                    yield break;
                }
                if (!TryRestoreCharacter(marker))
                {
                    Logger.LogWarning("Saved character could not be restored; stopping at the menu.");
                    yield break;
                }

                // After ShowStartGame, m_worlds is polled the same way as the profiles.
                var showStart = AccessTools.Method(startup.GetType(), "ShowStartGame");
                if (showStart == null)
                {
                    Logger.LogWarning("Resume could not find Valheim's world selection method.");
                    yield break;
                }
                try { showStart.Invoke(startup, null); }
                catch (Exception error)
                {
                    Logger.LogWarning("Resume could not open world selection: " + error.Message);
                    yield break;
                }

                while (Time.realtimeSinceStartup < deadline)
                {
                    var worldsBeforeSelection = GetMember(startup, "m_worlds") as ICollection;
                    if (worldsBeforeSelection != null && worldsBeforeSelection.Count > 0) break;
                    yield return null;
                }
                var worlds = GetMember(startup, "m_worlds") as ICollection;
                if (worlds == null || worlds.Count == 0)
                {
                    Logger.LogWarning("Resume timed out waiting for worlds.");
                    yield break;
                }

                selectionDispatched = TryResumeLocalWorld(marker);
            }
            else
            {
                // A Menu target needs no selection, so only the active marker is removed.
                selectionDispatched = true;
            }
            // The active file is deleted only when a world start call completed or no selection
            // was needed.
            if (selectionDispatched) DeleteIfPresent(ActiveResumePath);
        }

        /// <summary>
        /// Selects the saved character by matching the filename that each profile's GetFilename
        /// returns, ignoring case. The first match decides: a missing m_fileSource, a missing
        /// SelectCharacter method or a throwing call fails the restore without trying later
        /// profiles.
        /// </summary>
        private bool TryRestoreCharacter(ResumeMarker marker)
        {
            if (string.IsNullOrEmpty(marker.CharacterFileName)) return false;
            var instance = FejdStartup.instance;
            if (instance == null) return false;
            var profiles = GetMember(instance, "m_profiles") as IEnumerable;
            if (profiles == null) return false;
            foreach (var profile in profiles)
            {
                if (profile == null) continue;
                var fileMethod = AccessTools.Method(profile.GetType(), "GetFilename");
                if (fileMethod == null) continue;
                string filename;
                try { filename = Convert.ToString(fileMethod.Invoke(profile, null), CultureInfo.InvariantCulture); }
                catch { continue; }
                if (!string.Equals(filename, marker.CharacterFileName, StringComparison.OrdinalIgnoreCase)) continue;
                var fileSource = GetMember(profile, "m_fileSource");
                if (fileSource == null) return false;
                var selectMethod = AccessTools.Method(instance.GetType(), "SelectCharacter");
                if (selectMethod == null) return false;
                try { selectMethod.Invoke(instance, new object[] { filename, fileSource }); Logger.LogInfo("Restored character profile \"" + filename + "\"."); return true; }
                catch (Exception error) { Logger.LogWarning("Character resume failed: " + error.Message); return false; }
            }
            Logger.LogWarning("Saved character profile \"" + marker.CharacterFileName + "\" could not be found.");
            return false;
        }

        /// <summary>
        /// Puts the found world into the start screen's m_world and applies the saved public and
        /// crossplay toggles. It then calls OnWorldStart, or StartGame when OnWorldStart is not
        /// found. Returns true only when that call completes without throwing.
        /// </summary>
        private bool TryResumeLocalWorld(ResumeMarker marker)
        {
            var instance = FejdStartup.instance;
            if (instance == null) return false;
            var world = FindWorld(marker.WorldName, marker.WorldUid);
            if (world == null)
            {
                Logger.LogWarning("Saved world could not be resolved; stopping at the menu. Name=\"" + marker.WorldName + "\" UID=\"" + marker.WorldUid + "\".");
                return false;
            }
            SetMember(instance, "m_world", world);
            RestoreHostedSettings(instance, marker);
            var startMethod = AccessTools.Method(instance.GetType(), "OnWorldStart") ?? AccessTools.Method(instance.GetType(), "StartGame");
            if (startMethod != null)
            {
                try { startMethod.Invoke(instance, null); return true; }
                catch (Exception error) { Logger.LogWarning("Local-world resume failed: " + error.Message); }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the start screen or its world list is unavailable, or when neither the
        /// UID nor the name matches. Entries that are not World objects are skipped.
        /// </summary>
        private World FindWorld(string name, string uid)
        {
            var instance = FejdStartup.instance;
            if (instance == null) return null;
            var worlds = GetMember(instance, "m_worlds") as IEnumerable;
            if (worlds == null) return null;
            // A world with the same UID wins wherever it is listed; otherwise the first world in
            // list order with the same name is returned.
            World byName = null;
            foreach (var item in worlds)
            {
                var world = item as World;
                if (world == null) continue;
                var worldName = Convert.ToString(GetMember(world, "m_name"), CultureInfo.InvariantCulture);
                var worldUid = Convert.ToString(GetMember(world, "m_uid"), CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(uid) && string.Equals(uid, worldUid, StringComparison.Ordinal)) return world;
                if (byName == null && !string.IsNullOrEmpty(name) && string.Equals(name, worldName, StringComparison.Ordinal)) byName = world;
            }
            return byName;
        }


        /// <summary>
        /// Null when ZNet or its GetWorldIfIsHost method is missing or the call throws, which
        /// leaves the marker's target at Menu. Otherwise it returns whatever that method returns.
        /// </summary>
        private object TryGetHostedWorld()
        {
            var zNet = ZNet.instance;
            if (zNet == null) return null;
            var method = AccessTools.Method(zNet.GetType(), "GetWorldIfIsHost");
            if (method == null) return null;
            try { return method.Invoke(zNet, null); } catch { return null; }
        }
        /// <summary>
        /// Null when Game or its GetPlayerProfile method is unavailable, or when the call throws.
        /// </summary>
        private object TryGetCurrentPlayerProfile()
        {
            var game = Game.instance; if (game == null) return null;
            var method = AccessTools.Method(game.GetType(), "GetPlayerProfile");
            try { return method?.Invoke(game, null); } catch { return null; }
        }
        /// <summary>
        /// The host's peer connections are the other players only, so each one counts. If ZNet is
        /// missing, GetPeerConnections is not found or the call throws, the result is 0 and the
        /// restart is allowed.
        /// </summary>
        private int GetConnectedPeerCount() { var zNet = ZNet.instance; if (zNet == null) return 0; var method = AccessTools.Method(zNet.GetType(), "GetPeerConnections"); try { var peers = method?.Invoke(zNet, null) as ICollection; return peers == null ? 0 : peers.Count; } catch { return 0; } }
        /// <summary>
        /// Leaves both flags false when ZNet is absent. The backend is read by GetStaticMember as a
        /// field or property and compared by its string form.
        /// </summary>
        private void TryCaptureHostedSettings(ResumeMarker marker) { var zNet = ZNet.instance; if (zNet == null) return; marker.PublicServer = ZNet.IsOpenServer(); marker.CrossplayServer = Convert.ToString(GetStaticMember(typeof(ZNet), "m_onlineBackend"), CultureInfo.InvariantCulture) == "PlayFab"; }
        /// <summary>
        /// Applied before the world starts, so the start screen's toggles match the saved session.
        /// It is skipped when RestoreHostedSession was off at restart time, and each toggle is set
        /// only if it exists.
        /// </summary>
        private void RestoreHostedSettings(object startup, ResumeMarker marker) { if (!marker.RestoreHostedSession) return; var fejd = startup as FejdStartup; if (fejd == null) return; if (fejd.m_publicServerToggle != null) fejd.m_publicServerToggle.isOn = marker.PublicServer; if (fejd.m_crossplayServerToggle != null) fejd.m_crossplayServerToggle.isOn = marker.CrossplayServer; }
        /// <summary>
        /// Returns the text after the first argument that has the prefix, ignoring case. A bare
        /// prefix gives an empty string, which TryPrepareResume treats as no token.
        /// </summary>
        private static string GetResumeTokenFromCommandLine() { foreach (var arg in Environment.GetCommandLineArgs()) if (arg.StartsWith(ResumeArgument, StringComparison.OrdinalIgnoreCase)) return arg.Substring(ResumeArgument.Length); return null; }
        /// <summary>
        /// The error file sits beside the launch request. It is logged and then deleted so each
        /// report appears once; if reading fails, the file stays for the next start.
        /// </summary>
        private void ReportPreviousHelperFailure() { var errorPath = LaunchPath + ".error"; if (!File.Exists(errorPath)) return; try { var text = File.ReadAllText(errorPath); Logger.LogWarning("Previous restart helper reported: " + text); File.Delete(errorPath); } catch { } }
        /// <summary>
        /// Each call restarts the five-second display window and also writes the text to the log.
        /// </summary>
        private void ShowNotice(string text) { _noticeText = text; _noticeUntil = Time.unscaledTime + NoticeDurationSeconds; Logger.LogInfo(text); }
        /// <summary>
        /// Looks up a static field first, then a property, by name through AccessTools. Returns
        /// null when neither exists or the type is null.
        /// </summary>
        private static object GetStaticMember(Type type, string name) { if (type == null) return null; var field = AccessTools.Field(type, name); if (field != null) return field.GetValue(null); var property = AccessTools.Property(type, name); return property?.GetValue(null, null); }
        /// <summary>
        /// The same lookup on an instance. A null instance gives null, so a chain of reads on a
        /// missing object ends in null instead of throwing.
        /// </summary>
        private static object GetMember(object instance, string name) { if (instance == null) return null; var type = instance.GetType(); var field = AccessTools.Field(type, name); if (field != null) return field.GetValue(instance); var property = AccessTools.Property(type, name); return property?.GetValue(instance, null); }
        /// <summary>
        /// Writes a field if one is found, otherwise a writable property, and does nothing when
        /// neither exists.
        /// </summary>
        private static void SetMember(object instance, string name, object value) { if (instance == null) return; var type = instance.GetType(); var field = AccessTools.Field(type, name); if (field != null) { field.SetValue(instance, value); return; } var property = AccessTools.Property(type, name); if (property != null && property.CanWrite) property.SetValue(instance, value, null); }
        /// <summary>
        /// Writes the whole text to a .tmp file without a byte-order mark, then replaces the
        /// target. The delete is needed because File.Move does not overwrite an existing file, so
        /// the target path briefly does not exist between the two steps.
        /// </summary>
        private static void AtomicWrite(string path, string text) { var temporary = path + ".tmp"; File.WriteAllText(temporary, text, new UTF8Encoding(false)); if (File.Exists(path)) File.Delete(path); File.Move(temporary, path); }
        /// <summary>
        /// Ignores every failure, so cleanup cannot interrupt the caller.
        /// </summary>
        private static void DeleteIfPresent(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        /// <summary>
        /// Quotes for the usual Windows command-line parsing rules. A value without whitespace or
        /// quotes passes unchanged, and an empty value becomes a pair of quotes. Backslashes before
        /// a quote are doubled plus one escaping backslash, and trailing backslashes are doubled
        /// before the closing quote. Example: C:\My Dir\ becomes "C:\My Dir\\", and a\"b becomes
        /// "a\\\"b".
        /// </summary>
        internal static string QuoteWindowsArgument(string value) { if (string.IsNullOrEmpty(value)) return "\"\""; if (value.All(c => !char.IsWhiteSpace(c) && c != '"')) return value; var result = new StringBuilder(); result.Append('"'); int slashes = 0; foreach (var c in value) { if (c == '\\') slashes++; else if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); slashes = 0; } else { result.Append('\\', slashes); slashes = 0; result.Append(c); } } result.Append('\\', slashes * 2); result.Append('"'); return result.ToString(); }
        /// <summary>
        /// Splits each line at its first '=', so Base64 padding in a value survives:
        /// "WorldName=QUI=" gives key WorldName and value QUI=. Lines with no '=' or starting with
        /// one are skipped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseValues(IEnumerable<string> lines) { var values = new Dictionary<string, string>(StringComparer.Ordinal); foreach (var line in lines) { var separator = line.IndexOf('='); if (separator > 0) values[line.Substring(0, separator)] = line.Substring(separator + 1); } return values; }
        /// <summary>
        /// A missing key gives an empty string rather than null.
        /// </summary>
        private static string Get(Dictionary<string, string> values, string key) { string value; return values.TryGetValue(key, out value) ? value : string.Empty; }
        /// <summary>
        /// Null is encoded like an empty string, giving an empty result.
        /// </summary>
        private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)); }
        /// <summary>
        /// Empty or malformed Base64 decodes to an empty string instead of throwing. A damaged
        /// marker therefore yields blank names, and a LocalWorld resume stops when nothing matches
        /// them.
        /// </summary>
        private static string Decode(string value) { if (string.IsNullOrEmpty(value)) return string.Empty; try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); } catch { return string.Empty; } }
    }
}
