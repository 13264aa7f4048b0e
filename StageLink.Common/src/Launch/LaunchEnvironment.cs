namespace StageLink.Common.Launch;

/// <summary>
/// Variables d'environnement de lancement, transmises par le Launcher (parent)
/// au processus enfant Control/Host.
/// </summary>
public static class LaunchEnvironment
{
    /// <summary>
    /// Variable names read by the child process; renaming one side alone breaks the hand-off.
    /// </summary>
    public const string LauncherExePathVariable = "STAGELINK_LAUNCHER_EXE_PATH";
    public const string LanguagePreferenceVariable = "STAGELINK_LANGUAGE_OVERRIDE";
}
