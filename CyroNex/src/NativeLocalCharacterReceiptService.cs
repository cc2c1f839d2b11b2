/*
 * Tracks one native character save from entry to return and decides whether it earns a receipt.
 * Begin captures the profile's identity and pushes a SaveAttempt onto a per-thread stack. While
 * that attempt is on top, the GenerateHash and ReplaceOldFile postfixes record the digest and the
 * publication paths into it. Complete, or Abort when the save threw, must receive that same
 * attempt so CloseScope can pop it. Complete then rejects unless every check passes. Local
 * publications are re-verified against the hash before LiveSaveBackupService.RecordCharacter;
 * Cloud publications are recorded after path matching alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace CyroNex;

internal static class NativeLocalCharacterReceiptService
{
    /// <summary>
    /// Observed publication sources are compared against these two values; Complete rejects any
    /// other source as unsupported.
    /// </summary>
    const FileHelpers.FileSource LocalSource = (FileHelpers.FileSource)2;
    const FileHelpers.FileSource CloudSource = (FileHelpers.FileSource)4;

    /// <summary>
    /// Each thread gets its own stack, null until Begin first runs there, so observers on a thread
    /// with no open save see no attempt. Nested saves on one thread push on top, so observers
    /// always write to the innermost attempt.
    /// </summary>
    [ThreadStatic]
    static Stack<SaveAttempt> _activeAttempts;

    /// <summary>
    /// Logging failures are swallowed so a fault in the log call cannot propagate into the patched
    /// save method.
    /// </summary>
    static void Report(string message)
    {
        try
        {
            Squirrel.Info(SquirrelChannel.Save, "[NativeReceipt] " + message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The failure is recorded against the profile captured at Begin, not against any profile
    /// passed to Complete.
    /// </summary>
    static void Reject(SaveAttempt attempt, string reason)
    {
        Report(reason);
        if (attempt != null)
        {
            LiveSaveBackupService.RecordCharacterFailure(attempt.Profile, reason);
        }
    }

    /// <summary>
    /// A failed or throwing identity capture does not stop the attempt; the reason is stored so
    /// Complete can reject with it later. Null is returned only when the push fails, and a null
    /// attempt makes Abort and Complete do nothing because CloseScope returns false.
    /// </summary>
    internal static SaveAttempt Begin(PlayerProfile profile)
    {
        var attempt = new SaveAttempt { Profile = profile };

        try
        {
            if (CharacterSaveBackupService.TryCaptureIdentity(
                    profile,
                    out var identity,
                    out var identityFailure))
            {
                attempt.Identity = identity;
            }
            else
            {
                attempt.IdentityFailure = identityFailure;
            }
        }
        catch (Exception ex)
        {
            attempt.IdentityFailure = "Character identity capture threw " + ex.GetType().Name;
        }

        try
        {
            _activeAttempts ??= new Stack<SaveAttempt>();
            _activeAttempts.Push(attempt);
        }
        catch (Exception ex)
        {
            Report("Could not open character receipt scope: " + ex.GetType().Name);
            return null;
        }

        return attempt;
    }

    /// <summary>
    /// Top of this thread's stack, or null when the stack is missing or empty; both observers use
    /// this to find where to record.
    /// </summary>
    static SaveAttempt CurrentAttempt
    {
        get
        {
            var attempts = _activeAttempts;
            return attempts == null || attempts.Count <= 0 ? null : attempts.Peek();
        }
    }

    /// <summary>
    /// Pops only when the given attempt is on top. On a mismatch the whole stack is cleared, which
    /// also discards outer attempts. For example, with stack [A, B] and B on top, CloseScope(A)
    /// clears both and returns false; a later CloseScope(B) then finds an empty stack and returns
    /// false too.
    /// </summary>
    static bool CloseScope(SaveAttempt attempt)
    {
        if (attempt == null)
        {
            return false;
        }

        var attempts = _activeAttempts;
        if (attempts == null || attempts.Count == 0 || !ReferenceEquals(attempts.Peek(), attempt))
        {
            attempts?.Clear();
            Report("Character save scope mismatch; receipt discarded.");
            return false;
        }

        attempts.Pop();
        return true;
    }

    /// <summary>
    /// Runs when the native save threw; a failure is recorded only if the scope closed cleanly, and
    /// every exception is swallowed.
    /// </summary>
    internal static void Abort(SaveAttempt attempt)
    {
        try
        {
            if (CloseScope(attempt))
            {
                Reject(attempt, "Character native save threw; no receipt issued.");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// CloseScope runs first so the stack is popped even when a later check rejects. The checks
    /// then run in order: native result, profile, identity, hash, publication count, source and
    /// paths.
    /// </summary>
    internal static void Complete(SaveAttempt attempt, PlayerProfile profile, bool nativeReturnedTrue)
    {
        try
        {
            if (!CloseScope(attempt))
            {
                return;
            }

            // The profile must be the very object seen at Begin, compared by reference.
            if (!nativeReturnedTrue || !ReferenceEquals(profile, attempt.Profile))
            {
                Reject(attempt, "Character native result or profile changed; receipt discarded.");
                return;
            }

            if (attempt.Identity == null)
            {
                Reject(
                    attempt,
                    "Character receipt skipped: " + (attempt.IdentityFailure ?? "identity unavailable"));
                return;
            }

            // Identity is captured again after the save and compared ordinally on PlayerId,
            // DisplayName and SaveFilename. When capture succeeds but a field differs,
            // captureFailure is null, so the message falls back to "identity mismatch".
            if (!CharacterSaveBackupService.TryCaptureIdentity(
                    profile,
                    out var current,
                    out var captureFailure)
                || current.PlayerId != attempt.Identity.PlayerId
                || !string.Equals(current.DisplayName, attempt.Identity.DisplayName, StringComparison.Ordinal)
                || !string.Equals(current.SaveFilename, attempt.Identity.SaveFilename, StringComparison.Ordinal))
            {
                Reject(
                    attempt,
                    "Character identity changed during save; receipt discarded: "
                    + (captureFailure ?? "identity mismatch"));
                return;
            }

            // Exactly one GenerateHash call during the scope is accepted. A second call leaves the
            // first digest stored but raises the count to 2, which is rejected here. The 64-byte
            // length matches a SHA-512 digest.
            if (attempt.HashCallCount != 1 || attempt.NativeHash == null || attempt.NativeHash.Length != 64)
            {
                Reject(attempt, "Character hash observation was missing or ambiguous; receipt discarded.");
                return;
            }

            if (attempt.PublicationCount != 1)
            {
                Reject(attempt, "Character publication was missing or ambiguous; receipt discarded.");
                return;
            }

            // A Cloud publication is recorded once its paths match, without any envelope read, and
            // the log says it is not a persistence receipt.
            if (attempt.PublishedSource == CloudSource)
            {
                string cloudPath = SaveSystem.GetCharacterPath(CloudSource, attempt.Identity.SaveFilename);
                if (!MatchesPublication(attempt, cloudPath))
                {
                    Reject(attempt, "Character Cloud publication keys are ambiguous; receipt discarded.");
                    return;
                }

                LiveSaveBackupService.RecordCharacter(
                    profile,
                    attempt.Identity,
                    cloudPath,
                    CloudSource,
                    attempt.NativeHash);
                Report("Character Cloud publication observed; waiting for a full read; not a persistence receipt.");
                return;
            }

            if (attempt.PublishedSource != LocalSource)
            {
                Reject(
                    attempt,
                    "Character source=" + attempt.PublishedSource.ToString() + "; verification unsupported.");
                return;
            }

            // The local primary path must be absolute and equal the observed published path, with
            // its .new and .old companions.
            string localPath = SaveSystem.GetCharacterPath(LocalSource, attempt.Identity.SaveFilename);
            if (!Path.IsPathFullyQualified(localPath) || !MatchesPublication(attempt, localPath))
            {
                Reject(
                    attempt,
                    "Character local publication paths did not match the saved profile; receipt discarded.");
                return;
            }

            // The file at the observed path is checked against the digest captured during the
            // save.
            if (!CharacterSaveBackupService.TryVerifyLocalEnvelope(
                    attempt.PublishedPath,
                    attempt.NativeHash,
                    out var verificationFailure))
            {
                Reject(attempt, "Character local primary verification failed: " + verificationFailure);
                return;
            }

            LiveSaveBackupService.RecordCharacter(
                profile,
                attempt.Identity,
                attempt.PublishedPath,
                LocalSource,
                attempt.NativeHash);
            Report("Character local primary verified against its native SHA-512 and observed publication; no backup was created.");
        }
        catch (Exception ex)
        {
            // Any exception raised during the checks becomes a rejection instead of escaping into
            // the game's save call.
            Reject(
                attempt,
                "Character receipt verification was aborted: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Compares ordinally. For example, with primaryPath P, the attempt must hold exactly P, P +
    /// ".new" and P + ".old"; a difference in letter case alone fails.
    /// </summary>
    static bool MatchesPublication(SaveAttempt attempt, string primaryPath)
    {
        return string.Equals(attempt.PublishedPath, primaryPath, StringComparison.Ordinal)
               && string.Equals(attempt.NewPath, primaryPath + ".new", StringComparison.Ordinal)
               && string.Equals(attempt.OldPath, primaryPath + ".old", StringComparison.Ordinal);
    }

    /// <summary>
    /// Per-save record. Begin fills Profile, Identity and IdentityFailure, the two observers fill
    /// the rest, and Complete reads it all.
    /// </summary>
    internal sealed class SaveAttempt
    {
        internal PlayerProfile Profile;
        internal CharacterBackupIdentity Identity;
        internal string IdentityFailure;
        /// <summary>
        /// Counts every hash call while this attempt is on top; NativeHash keeps only the first
        /// result.
        /// </summary>
        internal int HashCallCount;
        internal byte[] NativeHash;
        internal int PublicationCount;
        internal string PublishedPath;
        internal string NewPath;
        internal string OldPath;
        internal FileHelpers.FileSource PublishedSource;
    }

    [HarmonyPatch(typeof(ZPackage), "GenerateHash")]
    static class NativeDigestObserver
    {
        /// <summary>
        /// Clone keeps a private copy, so later changes to the returned array cannot alter the
        /// recorded digest. If the first result is null or not 64 bytes long, NativeHash stays null
        /// and Complete rejects.
        /// </summary>
        static void Postfix(byte[] __result)
        {
            try
            {
                var attempt = CurrentAttempt;
                if (attempt == null)
                {
                    return;
                }

                attempt.HashCallCount++;
                if (attempt.HashCallCount == 1 && __result != null && __result.Length == 64)
                {
                    attempt.NativeHash = (byte[])__result.Clone();
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(FileHelpers), "ReplaceOldFile")]
    static class NativePublicationObserver
    {
        /// <summary>
        /// Parameters bind by position: published path, new path, old path and source. The fourth
        /// argument is not read. Only the first publication is stored; any later one only raises
        /// the count, which Complete rejects.
        /// </summary>
        static void Postfix(string __0, string __1, string __2, FileHelpers.FileSource __4)
        {
            try
            {
                var attempt = CurrentAttempt;
                if (attempt == null)
                {
                    return;
                }

                attempt.PublicationCount++;
                if (attempt.PublicationCount != 1)
                {
                    return;
                }

                attempt.PublishedPath = __0;
                attempt.NewPath = __1;
                attempt.OldPath = __2;
                attempt.PublishedSource = __4;
            }
            catch
            {
            }
        }
    }
}
