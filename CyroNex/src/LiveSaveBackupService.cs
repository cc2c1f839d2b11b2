/*
 * Decides whether a single game quit should produce character and world backups, and runs them
 * when it does. BeginExit runs on the Logout thread. It marks the quit as consumed and stores one
 * ExitAttempt as the active exit. Native save hooks then report into that attempt: RecordCharacter
 * and RecordCharacterFailure for the character, and the WorldWorker methods from the world save
 * thread. FinishExit detaches the attempt and runs FinishCharacter and FinishWorld independently.
 * Each one re-verifies its source, stages a copy, verifies the copy again and rotates it into the
 * backup folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace CyroNex
{
    // Composes two native transactions into one quit attempt.  Character
    // publication and World cloud/local storage remain separate native
    // mechanisms, but neither is consumed unless this same Game.Logout entry
    // owns it.  World backup is fail-closed: any ambiguous or failed world
    // worker enrolls nothing.
    internal static class LiveSaveBackupService
    {
        /// <summary>
        /// Guards _activeExit, _quitConsumed, _restartIntentUtcTicks and the ExitAttempt fields,
        /// which are touched by both the Logout thread and the world worker thread.
        /// </summary>
        private static readonly object Gate = new object();
        // Reserved identity created on the Game.Logout thread.
        internal sealed class ExitAttempt
        {
            internal Guid Id;
            internal SaveBackupTrigger Trigger;
            internal PlayerProfile Profile;
            internal CharacterBackupIdentity CharacterIdentity;
            /// <summary>
            /// Once non-empty, this blocks any character candidate, and FinishCharacter skips the
            /// character backup.
            /// </summary>
            internal string CharacterProblem;
            internal CharacterCandidate Character;
            internal ZNet Net;
            internal World World;
            internal WorldBackupIdentity WorldIdentity;
            internal string WorldProblem;
            /// <summary>
            /// The thread already stored in ZNet.m_saveThread at enrollment. WorldWorkerEntered
            /// ignores it, so a save that began before the quit is not counted.
            /// </summary>
            internal Thread PreviousWorldWorker;
            /// <summary>
            /// Set only by WorldWorkerReturned, and only when the worker finished with exactly one
            /// clean EndSave receipt.
            /// </summary>
            internal WorldCandidate CompletedWorld;
            /// <summary>
            /// Counts new world workers that passed the entry checks. A second one sets
            /// WorldProblem, and FinishWorld accepts the world only when the count is exactly 1.
            /// </summary>
            internal int EligibleWorldWorkers;
        }

        internal sealed class CharacterCandidate
        {
            internal CharacterBackupIdentity Identity;
            internal string Path;
            internal FileHelpers.FileSource Source;
            /// <summary>
            /// Must be 64 bytes. It is compared against the file on disk both before and after
            /// staging.
            /// </summary>
            internal byte[] NativeHash;
        }

        internal sealed class WorldCandidate
        {
            internal FileHelpers.FileSource Source;
            /// <summary>
            /// The entry generation, accepted only when it is nonzero and equal to the committed
            /// generation.
            /// </summary>
            internal uint Generation;
            /// <summary>
            /// Counts EndSave calls seen on this worker. Any count other than 1 makes the candidate
            /// unusable.
            /// </summary>
            internal int EndSaveCalls;
            internal bool EndSaveSucceeded;
            internal string Problem;
        }

        /// <summary>
        /// Reflection handle to ZNet's private save thread field. If it resolves to null, BeginExit
        /// refuses world enrollment instead of throwing.
        /// </summary>
        private static readonly FieldInfo SaveThreadField =
            AccessTools.Field(typeof(ZNet), "m_saveThread");
        /// <summary>
        /// Per-thread slot, so WorldEndSaveObserved can update the candidate without taking Gate.
        /// Threads that were never admitted by WorldWorkerEntered see null and are ignored.
        /// </summary>
        [ThreadStatic]
        private static WorldCandidate _worldWorker;
        /// <summary>
        /// At most one attempt is active. FinishExit clears it only when it is given this same
        /// instance.
        /// </summary>
        private static ExitAttempt _activeExit;
        /// <summary>
        /// Set by BeginExit and never cleared in this class, so only the first qualifying Logout in
        /// the process can enroll.
        /// </summary>
        private static bool _quitConsumed;
        /// <summary>
        /// Zero means no restart intent is pending.
        /// </summary>
        private static long _restartIntentUtcTicks;

        /// <summary>
        /// Stamps the current UTC time. BeginExit treats the next quit as a restart only if it
        /// starts within 30 seconds of this stamp.
        /// </summary>
        internal static void MarkRestartIntent()
        {
            lock (Gate)
            {
                _restartIntentUtcTicks = DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Withdraws a pending restart intent, so the next quit is classified as a normal exit.
        /// </summary>
        internal static void ClearRestartIntent()
        {
            lock (Gate) _restartIntentUtcTicks = 0;
        }

        private static void Info(string message)
        { Squirrel.Info(SquirrelChannel.Backup, "[ExitBackup] " + message); }
        private static void Warn(string message)
        { Squirrel.Warning(SquirrelChannel.Backup, "[ExitBackup] " + message); }
        /// <summary>
        /// Produces a single-line log fragment. Line breaks become spaces, and the message is cut
        /// to 300 characters after the type name, for example "IOException: disk full".
        /// </summary>
        private static string Fault(Exception ex)
        {
            if (ex == null) return "Unknown exception";
            string message = (ex.Message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            if (message.Length > 300) message = message.Substring(0, 300);
            return ex.GetType().Name + ": " + message;
        }

        /// <summary>
        /// Returns null without enrolling when a quit was already consumed, the game is missing, or
        /// the game is shutting down. Otherwise it marks the quit consumed before checking the
        /// backup mode, so a quit the mode excludes still uses up the single attempt.
        /// </summary>
        internal static ExitAttempt BeginExit(Game game)
        {
            try
            {
                lock (Gate)
                {
                    if (_quitConsumed || game == null || game.IsShuttingDown()) return null;
                    _quitConsumed = true;
                    long nowTicks = DateTime.UtcNow.Ticks;
                    long ageTicks = nowTicks - _restartIntentUtcTicks;
                    // Worked case: intent stamped 10 s ago gives an age within 30 s, so the
                    // trigger is a restart. At 45 s, or with a negative age after the clock moved
                    // backwards, the trigger is NormalExit.
                    bool restart = _restartIntentUtcTicks > 0 && ageTicks >= 0
                        && ageTicks <= TimeSpan.FromSeconds(30.0).Ticks;
                    // The intent is consumed by this attempt whichever trigger was chosen.
                    _restartIntentUtcTicks = 0;
                    SaveBackupTrigger trigger = restart
                        ? SaveBackupTrigger.TordaliaRestart : SaveBackupTrigger.NormalExit;
                    if (!SaveBackupCoordinator.IsEnabledFor(trigger))
                    {
                        Info("Exit trigger=" + trigger
                            + "; backup mode excludes this exit.");
                        return null;
                    }

                    ExitAttempt exit = new ExitAttempt
                    {
                        Id = Guid.NewGuid(),
                        Trigger = trigger,
                        Profile = game.GetPlayerProfile(),
                        Net = ZNet.instance,
                        World = ZNet.World
                    };
                    // A character identity failure only records a problem. The attempt still
                    // enrolls so the world side can proceed.
                    if (!CharacterSaveBackupService.TryCaptureIdentity(
                            exit.Profile, out exit.CharacterIdentity, out exit.CharacterProblem))
                    {
                        Warn("Character cannot enroll: " + exit.CharacterProblem);
                    }
                    // World backup needs this process to be the server hosting the world. Clients
                    // and failed identity captures get a WorldProblem, with a default message when
                    // none was supplied.
                    if (exit.Net == null || !exit.Net.IsServer()
                        || !WorldSaveBackupService.TryCaptureIdentity(
                            exit.World, out exit.WorldIdentity, out exit.WorldProblem))
                    {
                        if (string.IsNullOrEmpty(exit.WorldProblem))
                            exit.WorldProblem = "No locally hosted world is available.";
                        Warn("World cannot enroll: " + exit.WorldProblem);
                    }
                    else if (SaveThreadField == null)
                    {
                        exit.WorldProblem = "Native m_saveThread field could not be resolved.";
                        Warn("World cannot enroll: " + exit.WorldProblem);
                    }
                    else
                    {
                        // Remembers the save thread that already exists so a later worker can be
                        // told apart from it.
                        exit.PreviousWorldWorker = SaveThreadField.GetValue(exit.Net) as Thread;
                    }
                    // Enrolled even when both sides carry problems. FinishExit then logs why each
                    // backup was skipped.
                    _activeExit = exit;
                    Info("Exit enrolled; operation=" + exit.Id.ToString("N")
                        + "; trigger=" + trigger + "; mode="
                        + SaveBackupCoordinator.Mode + ".");
                    return exit;
                }
            }
            catch (Exception ex)
            {
                // An exception thrown after the quit was marked consumed leaves it consumed, so no
                // later Logout can enroll.
                Warn("Could not enroll quit; no backup: " + Fault(ex));
                return null;
            }
        }

        /// <summary>
        /// Receipt from the native character publication. It is matched to the active attempt by
        /// profile reference, and is ignored when no character identity was captured at Logout.
        /// </summary>
        internal static void RecordCharacter(
            PlayerProfile profile, CharacterBackupIdentity identity,
            string primaryPath, FileHelpers.FileSource source, byte[] nativeHash)
        {
            lock (Gate)
            {
                ExitAttempt exit = _activeExit;
                if (exit == null || !object.ReferenceEquals(profile, exit.Profile)
                    || exit.CharacterIdentity == null || identity == null) return;

                // First identity defect is retained; later publications from
                // the same exit remain ineligible.
                if (!string.IsNullOrEmpty(exit.CharacterProblem)) return;
                // A second publication in the same exit makes the outcome ambiguous. The first
                // candidate is dropped and the problem blocks any further ones.
                if (exit.Character != null)
                {
                    exit.CharacterProblem = "More than one character publication occurred during exit.";
                    exit.Character = null;
                    Warn(exit.CharacterProblem);
                    return;
                }
                // The hash length is fixed at 64 bytes. A missing hash or blank path is rejected
                // before any identity comparison.
                if (nativeHash == null || nativeHash.Length != 64
                    || string.IsNullOrWhiteSpace(primaryPath))
                {
                    exit.CharacterProblem = "Character receipt lacks a valid hash or primary path.";
                    Warn(exit.CharacterProblem);
                    return;
                }
                // Player id, save file name and display name must all match the identity captured
                // at Logout, using ordinal string comparison.
                if (exit.CharacterIdentity.PlayerId != identity.PlayerId
                    || !string.Equals(exit.CharacterIdentity.SaveFilename,
                        identity.SaveFilename, StringComparison.Ordinal)
                    || !string.Equals(exit.CharacterIdentity.DisplayName,
                        identity.DisplayName, StringComparison.Ordinal))
                {
                    exit.CharacterProblem = "Character identity changed during exit.";
                    Warn(exit.CharacterProblem);
                    return;
                }

                // The hash array is cloned, so later changes to the caller's array do not alter
                // the stored receipt.
                exit.Character = new CharacterCandidate
                {
                    Identity = identity,
                    Path = primaryPath,
                    Source = source,
                    NativeHash = (byte[])nativeHash.Clone()
                };
                Info("Native character candidate accepted; source=" + source + ".");
            }
        }

        /// <summary>
        /// Unlike RecordCharacter, this overwrites any earlier problem text and discards an
        /// accepted candidate, because an explicit failure supersedes a prior success.
        /// </summary>
        internal static void RecordCharacterFailure(PlayerProfile profile, string reason)
        {
            lock (Gate)
            {
                ExitAttempt exit = _activeExit;
                if (exit == null || !object.ReferenceEquals(profile, exit.Profile)) return;
                exit.CharacterProblem = string.IsNullOrWhiteSpace(reason)
                    ? "Character native save had no verifiable publication." : reason;
                exit.Character = null;
                Warn("Character receipt rejected: " + exit.CharacterProblem);
            }
        }

        /// <summary>
        /// Runs on the world save thread. The thread-static slot is cleared first so a candidate
        /// left from an earlier run on this thread is never reused. The thread is admitted only for
        /// an active exit with a world identity, no world problem, the same ZNet instance, and a
        /// thread other than the pre-existing worker.
        /// </summary>
        internal static void WorldWorkerEntered(ZNet net)
        {
            _worldWorker = null;
            lock (Gate)
            {
                ExitAttempt exit = _activeExit;
                if (exit == null || exit.WorldIdentity == null
                    || !string.IsNullOrEmpty(exit.WorldProblem)
                    || !object.ReferenceEquals(exit.Net, net)
                    || object.ReferenceEquals(Thread.CurrentThread,
                        exit.PreviousWorldWorker)) return;

                // The second eligible worker poisons the world side. The first worker's candidate
                // may still complete, but FinishWorld rejects it because WorldProblem is set.
                exit.EligibleWorldWorkers++;
                if (exit.EligibleWorldWorkers > 1)
                {
                    exit.WorldProblem = "Multiple new world workers were observed during quit.";
                    Warn(exit.WorldProblem);
                    return;
                }
                _worldWorker = new WorldCandidate();
            }
        }

        /// <summary>
        /// Called from inside the admitted worker's EndSave. It needs no lock because the candidate
        /// belongs to this thread until WorldWorkerReturned publishes it. Example: entry 7 with
        /// committed 7 is accepted; entry 7 with committed 8 is rejected.
        /// </summary>
        internal static void WorldEndSaveObserved(
            FileHelpers.FileSource source, bool writeOK,
            uint entryGeneration, uint committedGeneration)
        {
            WorldCandidate candidate = _worldWorker;
            if (candidate == null) return;
            candidate.EndSaveCalls++;
            // Any repeat call clears success even if the first call succeeded, so the worker can
            // no longer qualify.
            if (candidate.EndSaveCalls != 1)
            {
                candidate.Problem = "More than one world EndSave call occurred in the final worker.";
                candidate.EndSaveSucceeded = false;
                return;
            }
            if (!writeOK)
            {
                candidate.Problem = "Native World EndSave reported writeOK=false.";
                candidate.EndSaveSucceeded = false;
                return;
            }
            if (entryGeneration == 0)
            {
                candidate.Problem = "World EndSave had no valid generation number.";
                candidate.EndSaveSucceeded = false;
                return;
            }
            if (committedGeneration != entryGeneration)
            {
                candidate.Problem = "World committed generation differs from EndSave entry generation ("
                    + entryGeneration.ToString() + " vs " + committedGeneration.ToString() + ").";
                candidate.EndSaveSucceeded = false;
                return;
            }
            candidate.Source = source;
            candidate.Generation = entryGeneration;
            candidate.EndSaveSucceeded = true;
        }

        internal static void WorldWorkerReturned(Exception error)
        {
            // The slot is read and cleared before any check so this thread never carries the
            // candidate into a later save.
            WorldCandidate candidate = _worldWorker;
            _worldWorker = null;
            if (candidate == null) return;
            lock (Gate)
            {
                ExitAttempt exit = _activeExit;
                // If FinishExit has already detached the attempt, the late result is dropped.
                if (exit == null) return;
                if (error != null || !candidate.EndSaveSucceeded
                    || candidate.EndSaveCalls != 1 || !string.IsNullOrEmpty(candidate.Problem))
                {
                    // A thrown error takes precedence in the message over the candidate's own
                    // problem.
                    exit.WorldProblem = error == null
                        ? candidate.Problem ?? "World worker lacked a successful EndSave receipt."
                        : "World worker threw " + Fault(error);
                    Warn(exit.WorldProblem);
                    return;
                }
                exit.CompletedWorld = candidate;
                Info("World worker completed; source=" + candidate.Source + "; generation="
                    + candidate.Generation + ".");
            }
        }

        /// <summary>
        /// Detaches the attempt under the lock, so a stale or repeated call with another instance
        /// does nothing. The file work then runs outside the lock. A failure in the native quit
        /// discards both candidates, while a failure in one backup does not stop the other.
        /// </summary>
        internal static void FinishExit(ExitAttempt attempt, Exception nativeError)
        {
            if (attempt == null) return;
            lock (Gate)
            {
                if (!object.ReferenceEquals(_activeExit, attempt)) return;
                _activeExit = null;
            }
            if (nativeError != null)
            {
                Warn("Game quit callback threw " + Fault(nativeError)
                    + "; all backup candidates discarded.");
                return;
            }
            try { FinishCharacter(attempt); }
            catch (Exception ex) { Warn("Character backup aborted: " + Fault(ex)); }
            try { FinishWorld(attempt); }
            catch (Exception ex) { Warn("World backup aborted: " + Fault(ex)); }
        }

        /// <summary>
        /// Builds the key used for the staging and backup folders, with the id formatted in
        /// invariant culture. Example: World, 42, "MyWorld" gives "World:42:MyWorld".
        /// </summary>
        private static string StableIdentity(
            BackupSnapshotKind kind, long id, string name)
        {
            return kind.ToString() + ":"
                + id.ToString(CultureInfo.InvariantCulture) + ":" + name;
        }

        /// <summary>
        /// Runs the character path: optional cloud capture, verify the source, resolve the folder,
        /// stage, verify the staged copy, then rotate. Any failing step logs a warning and returns
        /// without committing.
        /// </summary>
        private static void FinishCharacter(ExitAttempt exit)
        {
            CharacterCandidate candidate = exit.Character;
            if (candidate == null || !string.IsNullOrEmpty(exit.CharacterProblem))
            {
                Warn("Character backup skipped: " + (exit.CharacterProblem
                    ?? "No successful native character receipt for this exit."));
                return;
            }
            string sourcePath = candidate.Path;
            string cloudPrivateDirectory = null;
            try
            {
                // Re-check the concrete character artifact against the native
                // hash before staging it.
                if (candidate.Source == FileHelpers.FileSource.Cloud)
                {
                    string captureFault;
                    // For cloud saves, sourcePath is replaced by a private local copy, and
                    // cloudPrivateDirectory is recorded so the finally block can remove it.
                    if (!CloudExitSnapshotService.TryCaptureCharacter(
                            candidate, exit.Id, out sourcePath,
                            out cloudPrivateDirectory, out captureFault))
                    {
                        Warn("Cloud character backup skipped: " + captureFault);
                        return;
                    }
                }
                else if (candidate.Source != FileHelpers.FileSource.Local)
                {
                    Warn("Character backup skipped: unsupported source=" + candidate.Source);
                    return;
                }
                string fault;
                // The source is checked against the native hash before staging, and the staged
                // copy is checked again after, so both match the publication receipt.
                if (!CharacterSaveBackupService.TryVerifyLocalEnvelope(
                        sourcePath, candidate.NativeHash, out fault))
                {
                    Warn("Character primary failed verification: " + fault);
                    return;
                }
                string stableId = StableIdentity(BackupSnapshotKind.Character,
                    candidate.Identity.PlayerId, candidate.Identity.SaveFilename);
                string liveDirectory;
                if (!BackupIdentityDirectoryService.TryResolve(BackupSnapshotKind.Character,
                        stableId, candidate.Identity.SaveFilename, out liveDirectory, out fault))
                {
                    Warn("Character backup folder unavailable: " + fault);
                    return;
                }
                StagedBackupSnapshot staged;
                if (!BackupRotationService.TryStageLocalSnapshot(sourcePath,
                        BackupSnapshotKind.Character, stableId, exit.Id, out staged, out fault))
                {
                    Warn("Character staging failed: " + fault);
                    return;
                }
                // The staged copy is expected under the content directory with the same file name
                // as the source.
                string stagedPath = Path.Combine(staged.ContentDirectory,
                    Path.GetFileName(sourcePath));
                if (!CharacterSaveBackupService.TryVerifyLocalEnvelope(
                        stagedPath, candidate.NativeHash, out fault))
                {
                    Warn("Staged character verification failed: " + fault);
                    return;
                }
                string liveSnapshot;
                // Rotation only runs after both verifications have passed.
                if (!SaveBackupCoordinator.TryCompleteVerifiedStagedRotation(
                        staged, BackupSnapshotKind.Character, stableId, exit.Id,
                        liveDirectory, out liveSnapshot, out fault))
                {
                    Warn("Character rotation failed: " + fault);
                    return;
                }
                Info("Character backup committed; source=" + candidate.Source
                    + "; operation=" + exit.Id.ToString("N")
                    + "; backup directory=" + liveDirectory + ".");
            }
            finally { CloudExitSnapshotService.TryCleanupPrivateCapture(cloudPrivateDirectory); }
        }

        /// <summary>
        /// Mirrors FinishCharacter for the world. It requires exactly one eligible worker, a
        /// completed candidate and no recorded problem before touching any files.
        /// </summary>
        private static void FinishWorld(ExitAttempt exit)
        {
            WorldCandidate candidate = exit.CompletedWorld;
            if (candidate == null || exit.EligibleWorldWorkers != 1
                || !string.IsNullOrEmpty(exit.WorldProblem))
            {
                Warn("World backup skipped: " + (exit.WorldProblem
                    ?? "No unambiguous successful final world worker was observed."));
                return;
            }
            // Verify that the world enrolled at Logout still uses the source
            // observed at the native EndSave.
            if (exit.World == null || exit.World.m_fileSource != candidate.Source)
            {
                Warn("World backup skipped: source changed during native save.");
                return;
            }

            string sourceGenerationDirectory = null;
            string cloudPrivateDirectory = null;
            try
            {
                // Local saves are verified in place in the world's save directory, found by the
                // save name captured at Logout.
                if (candidate.Source == FileHelpers.FileSource.Local)
                {
                    sourceGenerationDirectory = World.GetSaveDirectory(
                        FileHelpers.FileSource.Local, exit.WorldIdentity.SaveName);
                }
                else if (candidate.Source == FileHelpers.FileSource.Cloud)
                {
                    // Capture the cloud generation into a private local
                    // directory before verifying it.
                    string captureFault;
                    // Cloud saves of the confirmed generation are copied into a private local
                    // directory first. That directory then serves as the source for verification
                    // and staging.
                    if (!CloudExitSnapshotService.TryCaptureWorld(exit.WorldIdentity,
                            candidate.Generation, exit.Id, out sourceGenerationDirectory,
                            out cloudPrivateDirectory, out captureFault))
                    {
                        Warn("Cloud world backup skipped: " + captureFault);
                        return;
                    }
                }
                else
                {
                    Warn("World backup skipped: unsupported source=" + candidate.Source);
                    return;
                }
                string fault;
                // Structural verification checks the generation and identity. It runs here against
                // the source and again against the staged content before rotation.
                if (!WorldSaveBackupService.TryVerifyLocalGeneration(
                        sourceGenerationDirectory, candidate.Generation,
                        exit.WorldIdentity, out fault))
                {
                    Warn("World generation failed structural verification: " + fault);
                    return;
                }
                string stableId = StableIdentity(BackupSnapshotKind.World,
                    exit.WorldIdentity.WorldUid, exit.WorldIdentity.SaveName);
                string liveDirectory;
                if (!BackupIdentityDirectoryService.TryResolve(BackupSnapshotKind.World,
                        stableId, exit.WorldIdentity.SaveName, out liveDirectory, out fault))
                {
                    Warn("World backup folder unavailable: " + fault);
                    return;
                }
                StagedBackupSnapshot staged;
                if (!BackupRotationService.TryStageLocalSnapshot(sourceGenerationDirectory,
                        BackupSnapshotKind.World, stableId, exit.Id, out staged, out fault))
                {
                    Warn("World staging failed: " + fault);
                    return;
                }
                if (!WorldSaveBackupService.TryVerifyLocalGeneration(
                        staged.ContentDirectory, candidate.Generation,
                        exit.WorldIdentity, out fault))
                {
                    Warn("Staged world generation failed verification: " + fault);
                    return;
                }
                string liveSnapshot;
                // Only a twice-verified staged snapshot reaches rotation. The snapshot path that
                // rotation returns is not used further here.
                if (!SaveBackupCoordinator.TryCompleteVerifiedStagedRotation(
                        staged, BackupSnapshotKind.World, stableId, exit.Id,
                        liveDirectory, out liveSnapshot, out fault))
                {
                    Warn("World rotation failed: " + fault);
                    return;
                }
                Info("World backup committed; generation=" + candidate.Generation
                    + "; source=" + candidate.Source + "; operation="
                    + exit.Id.ToString("N") + "; backup directory=" + liveDirectory + ".");
            }
            finally { CloudExitSnapshotService.TryCleanupPrivateCapture(cloudPrivateDirectory); }
        }
    }
}
