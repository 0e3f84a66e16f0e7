/*
 * A repair that a user can trigger for an issue. PerformActionAsync runs the subclass's
 * PerformActionInternalAsync at most once per instance; a second call only raises an "already
 * performed" alert.
 */
using WelreLio.Core;

namespace WelreLio.Client.DataIntegrity;

public abstract class DataIntegrityTaskAction
{
  private bool actionWasInvoked;

  protected readonly Guid _clientId;

  protected readonly NotificationManager notificationManager;

  public abstract string Title { get; }

  public DataIntegrityTaskAction(Guid clientId, NotificationManager notificationManager)
  {
    _clientId = clientId;
    this.notificationManager = notificationManager;
  }

  public async Task PerformActionAsync()
  {
    if (actionWasInvoked)
    {
      await notificationManager.RaiseAlertAsync(
        _clientId,
        Localization.GetText("DataIntegrity.ActionAlreadyPerformedTitle"),
        Localization.GetText("DataIntegrity.ActionAlreadyPerformedDescription"));
      return;
    }

    // The flag is set before awaiting, so a repeat call made while the repair is still running is
    // refused too.
    actionWasInvoked = true;

    await PerformActionInternalAsync();
  }

  protected abstract Task PerformActionInternalAsync();
}
