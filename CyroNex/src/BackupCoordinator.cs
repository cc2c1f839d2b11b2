namespace CyroNex
{
    internal enum BackupSnapshotKind { Character, World }
    internal enum SaveBackupTrigger { NormalExit, TordaliaRestart }

    /// <summary>
    /// Selects which SaveBackupTrigger values lead to a backup; Both covers NormalExit and
    /// TordaliaRestart.
    /// </summary>
    internal enum SaveBackupMode
    {
        Disabled,
        NormalExitOnly,
        TordaliaRestartOnly,
        Both
    }

}
