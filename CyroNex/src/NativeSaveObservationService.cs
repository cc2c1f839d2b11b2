/*
 * Wraps four native game methods in Harmony Prefix, Postfix and Finalizer patches and forwards
 * each entry, return or exception to the receipt and live-backup services. A Prefix passes its out
 * __state to the Postfix and Finalizer of the same call. Harmony skips postfixes when the original
 * throws, and each Finalizer acts only on a non-null exception, so every call is closed once,
 * either as a return or as a failure. Each patch also logs the managed thread id, which shows
 * whether a save ran on the game's worker thread.
 */
using System;
using System.Threading;
using HarmonyLib;

namespace CyroNex;

internal static class NativeSaveObservationService
{
    static void Report(string message)
    {
        try
        {
            Squirrel.Info(SquirrelChannel.Save, "[NativeObserver] " + message);
        }
        catch
        {
        }
    }

    static int ThreadId => Thread.CurrentThread.ManagedThreadId;

    [HarmonyPatch(typeof(Game), "OnApplicationQuit")]
    static class GameQuitObserver
    {
        /// <summary>
        /// The exit attempt opened here travels through __state to exactly one of Postfix or
        /// Finalizer.
        /// </summary>
        static void Prefix(Game __instance, out LiveSaveBackupService.ExitAttempt __state)
        {
            __state = LiveSaveBackupService.BeginExit(__instance);
            Report("Game.OnApplicationQuit entered; thread=" + ThreadId);
        }

        static void Postfix(LiveSaveBackupService.ExitAttempt __state)
        {
            // A null exception marks the normal return path.
            LiveSaveBackupService.FinishExit(__state, null);
            Report("Game.OnApplicationQuit returned; this does not establish backup success.");
        }

        static void Finalizer(Exception __exception, LiveSaveBackupService.ExitAttempt __state)
        {
            if (__exception != null)
            {
                LiveSaveBackupService.FinishExit(__state, __exception);
                Report("Game.OnApplicationQuit threw " + __exception.GetType().Name);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "SavePlayerToDisk")]
    static class CharacterSaveObserver
    {
        static void Prefix(
            PlayerProfile __instance,
            out NativeLocalCharacterReceiptService.SaveAttempt __state)
        {
            // The attempt pushed here must be the one handed to Complete or Abort, or CloseScope
            // will discard it.
            __state = NativeLocalCharacterReceiptService.Begin(__instance);
            Report("PlayerProfile.SavePlayerToDisk entered; thread=" + ThreadId);
        }

        static void Postfix(
            PlayerProfile __instance,
            bool __result,
            NativeLocalCharacterReceiptService.SaveAttempt __state)
        {
            // Logging runs before Complete, so the native result is logged even if the receipt is
            // later rejected.
            Report("PlayerProfile.SavePlayerToDisk returned " + __result + "; not an independently verified save.");
            NativeLocalCharacterReceiptService.Complete(__state, __instance, __result);
        }

        /// <summary>
        /// The Finalizer returns void, so Harmony does not suppress the exception; the save still
        /// fails in the game after the attempt is aborted.
        /// </summary>
        static void Finalizer(
            Exception __exception,
            NativeLocalCharacterReceiptService.SaveAttempt __state)
        {
            if (__exception != null)
            {
                NativeLocalCharacterReceiptService.Abort(__state);
                Report("PlayerProfile.SavePlayerToDisk threw " + __exception.GetType().Name);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
    static class WorldWorkerObserver
    {
        static void Prefix(ZNet __instance)
        {
            // The world worker gets no __state, so the live-backup service must track its own
            // entry and return.
            LiveSaveBackupService.WorldWorkerEntered(__instance);
            Report("ZNet.SaveWorldThread entered; thread=" + ThreadId);
        }

        static void Postfix()
        {
            LiveSaveBackupService.WorldWorkerReturned(null);
            Report("ZNet.SaveWorldThread returned; EndSave and file verification are still required.");
        }

        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                LiveSaveBackupService.WorldWorkerReturned(__exception);
                Report("ZNet.SaveWorldThread threw " + __exception.GetType().Name);
            }
        }
    }

    [HarmonyPatch(typeof(SaveSystem), "EndSave")]
    static class WorldGenerationObserver
    {
        /// <summary>
        /// __state is set to 0 before the try, so the Postfix receives 0 as the entry generation if
        /// GetSaveNumber throws.
        /// </summary>
        static void Prefix(FileHelpers.FileSource __0, bool __1, out uint __state)
        {
            __state = 0u;
            try
            {
                __state = SaveSystem.GetSaveNumber();
                Report(
                    "SaveSystem.EndSave entered; source=" + __0
                    + "; writeOK=" + __1
                    + "; observedGeneration=" + __state
                    + "; thread=" + ThreadId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The generation is read again after EndSave, and both the entry and current values go to
        /// the live-backup service for comparison.
        /// </summary>
        static void Postfix(FileHelpers.FileSource __0, bool __1, uint __state)
        {
            try
            {
                uint currentGeneration = SaveSystem.GetSaveNumber();
                LiveSaveBackupService.WorldEndSaveObserved(__0, __1, __state, currentGeneration);
                Report(
                    "SaveSystem.EndSave returned; source=" + __0
                    + "; writeOK=" + __1
                    + "; entryGeneration=" + __state
                    + "; currentGeneration=" + currentGeneration
                    + "; this is not a full file-integrity receipt.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// An EndSave exception is only logged; no live-backup state is updated on this path.
        /// </summary>
        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Report("SaveSystem.EndSave threw " + __exception.GetType().Name);
            }
        }
    }
}
