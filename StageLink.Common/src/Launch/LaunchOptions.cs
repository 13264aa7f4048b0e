namespace StageLink.Common.Launch;

/// <summary>
/// Options de lancement : rôle demandé, s'il y en a un.
/// </summary>
public sealed record LaunchOptions(AppRole? Role);
