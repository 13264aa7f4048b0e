using System.IO;
using System.Text.Json;

namespace StageLink.Client;

/// <summary>
/// Préférences du poste de contrôle, enregistrées en JSON dans le dossier de données de
/// l'application (stagelink-client-settings.json).
/// </summary>
public sealed class ClientSettings
{
    public string Language { get; set; } = "";
    /// <summary>Slider level, 1 to 10; see <see cref="QualityPreset"/>.</summary>
    public int QualityLevel { get; set; } = QualityPreset.DefaultLevel;
    public bool TooltipsEnabled { get; set; } = true;

    private static string FilePath => Path.Combine(AppDataPaths.DataDirectory, "stagelink-client-settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file gives the defaults; nothing is written until Save.
    /// </summary>
    public static ClientSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath));
                if (settings is not null) return settings;
            }
        }
        catch
        {
            // Fichier illisible : on repart des valeurs par defaut.
        }
        return new ClientSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch
        {
            // Non bloquant : on retentera au prochain enregistrement.
        }
    }
}

/// <summary>
/// Réglages de test lus depuis un fichier posé à côté de l'exécutable.
/// </summary>
internal static class TestOnlySettings
{
    private const string ExcludeFromCaptureFileName = "exclude-from-capture.txt";

    /// <summary>
    /// True when the file exists: the window is then kept out of screen captures, as on a loopback
    /// connection.
    /// </summary>
    public static bool ExcludeFromCapture()
    {
        try { return File.Exists(Path.Combine(AppContext.BaseDirectory, ExcludeFromCaptureFileName)); }
        catch { return false; }
    }
}
