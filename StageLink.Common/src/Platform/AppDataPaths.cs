namespace StageLink.Common.Platform;

/// <summary>
/// Résolution des dossiers de données : on utilise le chemin NEUF <c>Maestro/StageLink</c>
/// quand il existe. Sinon l'ancien dossier <c>StageLink</c> est migré (copie puis renommage) ;
/// si la migration échoue, on reste sur l'ancien.
///
/// Si le dossier ancien <c>StageLink</c> n'existe pas, on crée directement <c>Maestro/StageLink</c>.
/// </summary>
public static class AppDataPaths
{
    /// <summary>
    /// Résout ou migre un sous-dossier de données.
    /// </summary>
    public static string GetDataDirectory(string appSubfolder)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var oldDir = Path.Combine(localAppData, "StageLink", appSubfolder);
        var newDir = Path.Combine(localAppData, "Maestro", "StageLink", appSubfolder);

        // Nouveau chemin — toujours prioritaire quand il existe.
        if (Directory.Exists(newDir))
            return newDir;

        // Ancien dossier — migration dans le nouveau dossier (copie + rename atomique).
        if (Directory.Exists(oldDir))
        {
            // The new directory was just found missing, so a move onto it should normally succeed;
            // it fails if another process creates it first.
            if (TryMigrate(oldDir, newDir))
                return newDir; // succès — utiliser le nouveau
            // On failure the old directory stays in use, so migration is tried again on every call
            // until it works.
            return oldDir;     // fallback — on continue sur l'ancien
        }

        // Pas d'ancien dossier — créer nouveau.
        Directory.CreateDirectory(newDir);
        return newDir;
    }

    /// <summary>
    /// Résout ou migre un fichier racine de l'ancien dossier vers <paramref name="targetDirectory"/>.
    /// </summary>
    public static string MigrateLegacyRootFile(string fileName, string targetDirectory)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var oldPath = Path.Combine(localAppData, "StageLink", fileName);
        var newPath = Path.Combine(targetDirectory, fileName);

        // An existing new file wins; the old file is then left as it is and never compared.
        if (File.Exists(newPath))
            return newPath; // déjà migré

        if (File.Exists(oldPath))
        {
            if (TryMigrateFile(oldPath, newPath))
                return newPath;
            return oldPath; // fallback
        }

        // Rien à migrer.
        return newPath;
    }

    // ─── Internes ──────────────────────────────────────────────────────────────

    private static bool TryMigrateFile(string oldPath, string newPath)
    {
        // Copying to a unique temporary name first means a half-copied file never sits at newPath.
        var tempPath = newPath + ".migrating." + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            File.Copy(oldPath, tempPath);
            // File.Move without overwrite throws if newPath has appeared in the meantime; the
            // catch then falls back to the old file.
            File.Move(tempPath, newPath); // atomique
            return true;
        }
        catch
        {
            // Cleanup errors are swallowed so the fallback result still comes back.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return false;
        }
    }

    private static bool TryMigrate(string oldDir, string newDir)
    {
        // The copy goes to a sibling temporary directory, so newDir only exists once it is
        // complete and the existence check in GetDataDirectory stays reliable.
        var tempDir = newDir + ".migrating." + Guid.NewGuid().ToString("N");
        try
        {
            // Only the parent is created; creating newDir itself would make the later
            // Directory.Move fail.
            Directory.CreateDirectory(Path.GetDirectoryName(newDir)!);

            // Copie récursive fichier par fichier.
            CopyDirectoryRecursive(oldDir, tempDir);

            // Rename atomique — si le dossier cible existe déjà, échoue sans écrire.
            Directory.Move(tempDir, newDir);
            return true;
        }
        catch
        {
            // Nettoyage best-effort du dossier temporaire.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
            return false;
        }
    }

    private static void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        // File.Copy without overwrite throws on a name clash, which aborts the whole migration.
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)));
        foreach (var sub in Directory.GetDirectories(sourceDir))
            CopyDirectoryRecursive(sub, Path.Combine(destDir, Path.GetFileName(sub)));
    }
}
