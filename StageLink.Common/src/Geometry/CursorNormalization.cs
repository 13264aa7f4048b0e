namespace StageLink.Common.Geometry;

/// <summary>
/// Normalisation du curseur : position ABSOLUE dans la zone capturée, indépendante de la
/// résolution décodée côté Control. Aucun aller-retour vers les pixels d'écran du Control.
/// </summary>
public static class CursorNormalization
{
    /// <summary>
    /// cursorX/Y AU SENS WINDOWS (screen-space virtuel multi-écran, peut être négatif),
    /// primaryOriginX/Y = origine du moniteur principal dans ce même espace (0 sur un mono-écran),
    /// capturedWidth/Height = taille de la zone CAPTURÉE (région ou moniteur principal entier).
    /// Retourne les coordonnées normalisées (x, y), non bornées (hors de [0,1] si le curseur
    /// sort de la zone capturée), ou null si la taille de la zone capturée est invalide.
    /// </summary>
    public static (float X, float Y)? ToNormalized(
        int cursorX,
        int cursorY,
        int primaryOriginX,
        int primaryOriginY,
        int capturedWidth,
        int capturedHeight)
    {
        // A zero or negative size would divide by zero or flip the sign, so callers get null
        // instead of a value.
        if (capturedWidth <= 0 || capturedHeight <= 0)
        {
            return null;
        }

        // The float cast comes before the division to avoid integer division. Example: cursor 960,
        // origin 0, width 1920 gives 0.5; cursor -100 gives about -0.052.
        var x = (float)(cursorX - primaryOriginX) / capturedWidth;
        var y = (float)(cursorY - primaryOriginY) / capturedHeight;
        return (x, y);
    }

    /// <summary>
    /// Vrai si la position a changé depuis le dernier envoi (dédoublonnage idle).
    /// </summary>
    public static bool PositionChanged(int lastX, int lastY, int newX, int newY)
        => lastX != newX || lastY != newY;
}
