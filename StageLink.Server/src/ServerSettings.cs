using System.IO;
using System.Text.Json;

namespace StageLink.Server;

/// <summary>
/// Préférences du serveur, enregistrées en JSON dans le dossier de données de l'application
/// (stagelink-server-settings.json).
/// </summary>
public sealed class ServerSettings
{
    /// <summary>
    /// Every property has a public setter and a default, so a JSON file missing a field still loads
    /// with that default instead of failing.
    /// </summary>
    public bool AutoStartOnBoot { get; set; }
    public int DemoMaxSessions { get; set; }
    public bool TooltipsEnabled { get; set; } = true;
    public string Language { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public int DemoTrialDays { get; set; } = 30;
    public int DemoSessionLimitMinutes { get; set; } = 25;
    public string DemoNagMessage { get; set; } = "Version d'essai StageLink - achete une licence pour debloquer l'utilisation illimitee.";
    public string DemoMaxSessionsCountMode { get; set; } = "afterTrial";

    public ServerSettings()
    {
    }

    private static string FilePath
    {
        get
        {
            return Path.Combine(AppDataPaths.DataDirectory, "stagelink-server-settings.json");
        }
    }

    public static ServerSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file containing only "null" deserializes to null and falls through to a fresh
                // instance rather than returning null to callers.
                var settings = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(FilePath));
                if (settings is not null)
                {
                    return settings;
                }
            }
        }
        catch
        {
            // Fichier illisible (ex. ancien format incompatible) : repartir sur un etat propre.
        }

        // Reached when the file is missing, unreadable or malformed; nothing is written back until
        // Save is called.
        return new ServerSettings();
    }

    public void Save()
    {
        try
        {
            // Any IO or serialization error is swallowed, so a failed save leaves the previous
            // file in place and callers get no signal.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch
        {
            // Non bloquant : on retentera au prochain enregistrement.
        }
    }
}

/// <summary>
/// Réglages de test lus depuis un fichier texte posé à côté de l'exécutable.
/// </summary>
internal static class ServerTestOnlySettings
{
    private const string SendBufferFileName = "send-buffer-kb.txt";

    /// <summary>
    /// Taille du tampon d'envoi en Ko (bornée entre 64 et 4096), ou null si le fichier est absent ou illisible.
    /// </summary>
    public static int? SendBufferKb()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, SendBufferFileName);
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out int kb))
            {
                // A value such as 10000 becomes 4096 and 8 becomes 64; unparseable text or a
                // missing file yields null.
                return Math.Clamp(kb, 64, 4096);
            }
        }
        catch
        {
        }
        return null;
    }
}
