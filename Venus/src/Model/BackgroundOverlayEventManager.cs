/*
 * Counts open background overlays: each show call raises OverlayDepth before raising
 * OnOverlayShowing, and each hide lowers it first, so handlers read the updated depth.
 */
namespace Venus.Model;

public class BackgroundOverlayEventManager
{
  public int OverlayDepth { get; private set; }

  public EventHandler? OnOverlayShowing;
  public EventHandler? OnOverlayHiding;

  public void FireOverlayShowing()
  {
    OverlayDepth++;
    OnOverlayShowing?.Invoke(this, EventArgs.Empty);
  }

  public void FireOverlayHiding()
  {
    OverlayDepth--;
    OnOverlayHiding?.Invoke(this, EventArgs.Empty);
  }  
}
