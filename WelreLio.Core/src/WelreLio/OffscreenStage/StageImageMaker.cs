/*
 * Base for a stage controller that is never active, runs no animation and ignores input;
 * subclasses supply DoRelayout and DoAddToStage. RelayoutAsync lays out at once and flags that
 * content is needed, which a later AddToStageIfNeededAsync call adds.
 */
using System.Threading.Tasks;
using WelreLio.Graphics;

namespace WelreLio.OffscreenStage
{
  public abstract class StageImageMaker : IStageController
  {
    protected readonly Stage stage;

    private bool needsAddToStage = false;
    private bool needsRelayout = false;

    public Stage GetStage()
    {
      return stage;
    }

    public System.Action NeedsRedraw_Raw { get; set; }

    public bool ProcessAnimation()
    {
      return false;
    }

    public bool IsActive()
    {
      return false;
    }

    public StageImageMaker( Stage stage )
    {
      this.stage = stage;
    }


    public void RegisterRawInputEvent( StageInputEvent sie, bool noRecurse )
    {
    }

    public Task RelayoutAsync()
    {
      needsAddToStage = true;

      NeedsRedraw_Raw?.Invoke();
      DoRelayout();

      return Task.CompletedTask;
    }

    private void AddToStage()
    {
      // With needsRelayout set, this call only sets the font size and leaves needsAddToStage true,
      // so DoAddToStage runs on the next call.
      if( needsRelayout )
      {
        stage.DeviceIndependentFontSize = 12f;
        needsRelayout = false;
      }
      else
      {
        DoAddToStage();
        needsAddToStage = false;
      }
    }
    public Task AddToStageIfNeededAsync()
    {
      if( needsAddToStage )
        AddToStage();

      return Task.CompletedTask;
    }




    public abstract void DoAddToStage();

    public abstract void DoRelayout();
  }
}
