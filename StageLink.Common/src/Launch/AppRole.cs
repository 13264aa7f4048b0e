namespace StageLink.Common.Launch;

/// <summary>
/// The enum names double as the --role values only via ParseRoleValue, which accepts the aliases
/// too.
/// </summary>
public enum AppRole
{
    /// <summary>
    /// Poste demandeur : capture, voit l'écran distant, envoie contrôle/fichiers.
    /// </summary>
    Control,
    /// <summary>
    /// Poste autorisé : partage son écran, reçoit les actions, peut envoyer des fichiers.
    /// </summary>
    Host
}
