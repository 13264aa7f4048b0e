namespace StageLink.Client.Rendering;

/// <summary>
/// Contrôle fenêtre minimal servant de support à D3D11. Opaque et sans double buffering GDI
/// pour éviter tout effacement de fond parasite pendant les présentations DXGI.
/// </summary>
public sealed class RenderSurface : Control
{
  public RenderSurface()
  {
    // Opaque together with AllPaintingInWmPaint stops WinForms from painting a background over
    // what DXGI presents.
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
    BackColor = Color.Black;
    TabStop = true;
  }

  /// <summary>
  /// This is left empty on purpose, so that no GDI erase flickers between presents.
  /// </summary>
  protected override void OnPaintBackground(PaintEventArgs pevent)
  {
  }
}
