namespace CyroNex;

internal enum SaveBackupTrigger
{
    NormalExit,
    TordaliaRestart
}

internal enum SaveBackupMode
{
    Disabled,
    NormalExitOnly,
    TordaliaRestartOnly,
    Both
}
