namespace StageLink.Client.Net;

/// <summary>
/// Détails d'un changement d'état de connexion : type d'état, hôte, port, message
/// d'erreur et délai avant nouvelle tentative, pour alimenter la barre d'état.
/// </summary>
public sealed record ConnectionStatusEvent(
  ConnectionStatusKind Kind,
  string? Host = null,
  int Port = 0,
  string? ErrorMessage = null,
  double RetrySeconds = 0);
