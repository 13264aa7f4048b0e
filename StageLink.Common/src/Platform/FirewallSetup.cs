using System.Diagnostics;

namespace StageLink.Common.Platform;

/// <summary>
/// Ouvre le pare-feu Windows pour l'exécutable du processus appelant, via un netsh élevé UNIQUE
/// (« runas ») qui ne s'exécute qu'une fois (fichier-flag). À appeler au tout début du processus.
/// </summary>
public static class FirewallSetup
{
    /// <param name="dataDirectory">Dossier où poser le fichier-flag.</param>
    public static void EnsureRuleOnce(string ruleName, string dataDirectory)
    {
        // The flag lives in the data directory, so each data directory gets netsh run once,
        // whatever the rule name.
        var flag = Path.Combine(dataDirectory, "stagelink-firewall-configured.flag");

        // Fast-path pour quand le fichier-flag existe déjà : pas de processus netsh lancé.
        if (File.Exists(flag))
            return;
        try
        {
            var exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (exe is not null)
            {
                // Quotes are stripped so the name cannot end the quoted name= argument early.
                var safeName = (ruleName ?? "").Replace("\"", "");
                var psi = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall add rule name=\"{safeName}\" dir=in action=allow program=\"{exe}\" enable=yes profile=any",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using var p = Process.Start(psi);
                // Écrit le flag UNIQUEMENT si netsh a réussi (exit code 0) : pas de flag collant si
                // l'utilisateur refuse l'élévation ou si une restriction empêche l'ajout de règle.
                if (p is not null && p.WaitForExit(10000) && p.ExitCode == 0)
                {
                    // The flag's content is only a timestamp; only its existence is checked.
                    try { File.WriteAllText(flag, DateTime.UtcNow.ToString("O")); } catch { }
                }
            }
        }
        catch { /* refus UAC ou indisponible */ }
    }
}
