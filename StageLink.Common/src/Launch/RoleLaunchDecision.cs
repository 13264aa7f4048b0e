namespace StageLink.Common.Launch;

public enum RoleLaunchAction
{
    LaunchControl,
    LaunchHost,
    ShowChooser,
    /// <summary>Aucun role exploitable retourne par le chooser (ex: fenetre fermee).</summary>
    Cancelled,
}

/// <summary>
/// Transition de donnees pure du GATE CLI : --role resolu, ou decision du chooser (role ou annulation).
/// </summary>
public static class RoleLaunchDecision
{
    /// <summary>
    /// No role from the command line (null) means the chooser is shown, never a default role.
    /// </summary>
    public static RoleLaunchAction FromRole(AppRole? role) => role switch
    {
        AppRole.Control => RoleLaunchAction.LaunchControl,
        AppRole.Host => RoleLaunchAction.LaunchHost,
        _ => RoleLaunchAction.ShowChooser,
    };

    /// <summary>
    /// Same role mapping as FromRole, but a null pick means the user cancelled, not that the
    /// chooser should open again.
    /// </summary>
    public static RoleLaunchAction FromChooserResult(AppRole? chosen) => chosen switch
    {
        AppRole.Control => RoleLaunchAction.LaunchControl,
        AppRole.Host => RoleLaunchAction.LaunchHost,
        _ => RoleLaunchAction.Cancelled,
    };
}
