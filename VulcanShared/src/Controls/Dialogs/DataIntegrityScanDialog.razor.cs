/*
 * Runs a data-integrity scan of one brain and shows what it finds, either inside a draggable
 * BaseDialog or bare in a tools panel. Show, or Initialize in tools-panel mode, calls
 * SetupDialogAndStartScanAsync, which resets state on a thread-pool task and runs StartScanAsync.
 * StartScanAsync awaits the DataIntegrityTaskRunner's GoAsync, stores the issues and extra
 * messages it returns, and re-renders through InvokeAsync. BuildDialogContents picks one of four
 * views from _isScanning, the result counts and _hasCompletedScan. Clicking an issue selects it,
 * which reveals its long description, a link to its entity and up to two action buttons.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Runtime.InteropServices;
using WelreLio.Client;
using WelreLio.Client.DataIntegrity;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// Disposal only cancels and disposes _cancellationTokenSource when it is set; the component holds
/// no other disposable state.
/// </summary>
public class DataIntegrityScanDialog : VenusComponentBase, IDisposable
{
    [Inject]
    private IDependencyResolver DependencyResolver { get; set; } = default!;
    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;
    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = default!;
    [Inject]
    private ILocalizer Localizer { get; set; } = default!;

    [Parameter]
    public ExtendedBrainInfo ActionBrain { get; set; } = null!;

    /// <summary>Shown in the tools panel: the results without the dialog, the scan starting at once.</summary>
    [Parameter]
    public bool IsToolsPanel { get; set; }

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it stays unset in tools-panel mode,
    /// where no BaseDialog is rendered.
    /// </summary>
    private BaseDialog _baseDialog = null!;
    /// <summary>
    /// Resolved only when BackendPlatformInfo.IsDeku is true. When it is null, StartScanAsync logs
    /// and returns, and with no results and no messages the contents show the scan-failed view.
    /// </summary>
    private DataIntegrityTaskRunner? _dataIntegrityTaskRunner;
    private bool _isScanning;
    /// <summary>
    /// Replaced wholesale by the runner's list when a scan completes; the render code reads it
    /// through ?. so a null list counts as no results.
    /// </summary>
    private List<DataIntegrityIssue>? _scanResults = [];
    /// <summary>
    /// Separates a finished scan that found nothing from one that never finished, since both leave
    /// the result lists empty.
    /// </summary>
    private bool _hasCompletedScan;
    private List<string> _additionalMessages = [];
    private DataIntegrityIssue? _selectedIssue;
    private CancellationTokenSource? _cancellationTokenSource;

    private static ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.DataIntegrityScanDialog");

    /// <summary>
    /// In tools-panel mode the contents render straight into this component, with no dialog chrome
    /// and no captured dialog reference.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (IsToolsPanel)
        {
            BuildDialogContents(builder);
            return;
        }
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", Localizer["DataIntegrity.Title", 0]);
        builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
        builder.AddComponentParameter(3, "ShowSubmitButton", true);
        // Re-read on every render, so the submit button re-enables once StartScanAsync's finally
        // block clears _isScanning and re-renders.
        builder.AddComponentParameter(4, "DisableSubmitButton", _isScanning);
        builder.AddComponentParameter(5, "CustomSubmitButtonLabel", Localizer["DataIntegrity.RestartScan", 0]);
        builder.AddComponentParameter(6, "OnSubmitAsync", new Func<Task<bool>>(RestartScanAsync));
        builder.AddComponentParameter(7, "ShowCancelButton", true);
        builder.AddComponentParameter(8, "OnCancel", new Action(CancelCallbackHandler));
        builder.AddComponentParameter(9, "Settings", new BaseDialog.DialogSettings
        {
            IsFullPageWidthWhenNarrow = true,
            IsDraggable = true,
            PersistDialog = true
        });
        // The same content builder serves both modes, here as the dialog's ChildContent.
        builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildDialogContents);
        // Sequence 85 follows on from the 11 to 84 range used by the content builders.
        builder.AddComponentReferenceCapture(85, value => _baseDialog = (BaseDialog)value);
        builder.CloseComponent();
    }

    private void BuildDialogContents(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "dialog-contents mb-4");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "flex flex-col gap-x-4 gap-y-2 max-w-[40rem]");

        // The scanning check comes first, so a rescan hides the old results behind the spinner
        // until new ones arrive.
        if (_isScanning)
        {
            BuildScanningState(builder);
        }
        else if (_scanResults?.Count > 0 || _additionalMessages.Count > 0)
        {
            BuildIssueList(builder);
            if (_selectedIssue != null)
            {
                BuildSelectedIssue(builder, _selectedIssue);
            }
            if (_additionalMessages.Count > 0)
            {
                BuildAdditionalMessages(builder);
            }
        }
        else if (_hasCompletedScan && _scanResults?.Count == 0 && _additionalMessages.Count == 0)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "flex flex-col place-items-center gap-2 p-4");
            builder.AddMarkupContent(75, "<i class=\"fas fa-check-circle text-4xl text-vapp-accent-success\"></i>\n                        ");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "text-center");
            builder.AddContent(78, Localizer["DataIntegrity.NoIssuesFound", 0]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "flex flex-col place-items-center gap-2 p-4");
            builder.AddMarkupContent(81, "<i class=\"fas fa-circle-xmark text-4xl text-vapp-accent-danger\"></i>\n                        ");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "text-center");
            builder.AddContent(84, Localizer["DataIntegrity.ScanFailed", 0]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildScanningState(RenderTreeBuilder builder)
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "flex flex-col place-items-center gap-8 py-4");
        builder.OpenComponent<Spinner>(17);
        builder.AddComponentParameter(18, "ContainerSize", "60px");
        builder.AddComponentParameter(19, "Size", "60px");
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n                    ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "text-vapp-text-muted");
        builder.AddContent(23, Localizer["DataIntegrity.ScanInProgress", 0]);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildIssueList(RenderTreeBuilder builder)
    {
        var results = _scanResults!;
        // A count of 0 here means this branch was reached only because there are extra messages.
        string heading = results.Count > 0
            ? Localizer["DataIntegrity.SelectAnIssue", 0]
            : Localizer["DataIntegrity.NoIssuesFoundRequiringManualResolution", 0];

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "inline-flex flex-row py-1 gap-8");
        builder.OpenElement(26, "label");
        builder.AddAttribute(27, "class", "text-base font-bold mx-auto");
        builder.AddContent(28, heading);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "inline-flex flex-row py-1 gap-8");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "bg-vapp-surface-1 border rounded-md border-vapp-border-subtle w-full px-2 h-48 overflow-auto");

        foreach (var issue in results)
        {
            // Reference equality with _selectedIssue marks the selected row with the highlighted
            // background and border.
            string selectedClass = _selectedIssue == issue ? "bg-vapp-surface-3 border-vapp-border" : "";

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "flex place-items-center px-2 my-2 text-vapp-text-primary rounded-lg border border-vapp-border cursor-pointer hover:bg-vapp-surface-2 " + selectedClass);
            // Each foreach iteration has its own issue variable, so every row's handler selects
            // the issue it shows.
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnIssueClicked(issue)));
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "flex flex-row place-items-top gap-2 w-full");
            builder.AddMarkupContent(38, "<div class=\"flex-shrink-0\"><i class=\"fas fa-fw fa-exclamation-triangle text-vapp-accent-danger\"></i></div>\n                                        ");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "flex-grow flex flex-col gap-1");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "font-bold");
            builder.AddContent(43, issue.ShortDescription);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildSelectedIssue(RenderTreeBuilder builder, DataIntegrityIssue selected)
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "inline-flex flex-row py-1");
        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "mx-auto");
        builder.AddContent(48, selected.LongDescription);
        if (selected.Entity != null)
        {
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "ml-1 cursor-pointer underline text-tcolor-deepblue");
            // Reads _selectedIssue when clicked, which is the same issue that was passed in when
            // this part rendered.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateEntity(_selectedIssue!.Entity)));
            builder.AddContent(52, Localizer["DataIntegrity.ActivateThoughtOrLink", 0]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n                        ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "inline-flex flex-row py-1 gap-8 justify-end");
        // Action and Action2 each add a button only when set; the button's click runs that
        // action's PerformActionAsync.
        var firstAction = selected.Action;
        if (firstAction != null)
        {
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "btn-quiet");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(firstAction.PerformActionAsync)));
            builder.AddContent(59, firstAction.Title);
            builder.CloseElement();
        }
        var secondAction = selected.Action2;
        if (secondAction != null)
        {
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "class", "btn-quiet");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(secondAction.PerformActionAsync)));
            builder.AddContent(63, secondAction.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildAdditionalMessages(RenderTreeBuilder builder)
    {
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "inline-flex flex-col py-1 gap-2");
        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "class", "text-base font-bold mx-auto");
        builder.AddContent(68, Localizer["DataIntegrity.AdditionalMessages", 0]);
        builder.CloseElement();
        foreach (string message in _additionalMessages)
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "text-sm text-vapp-text-muted");
            // Each message is shown as its own bullet-style line prefixed with an asterisk.
            builder.AddContent(71, "* ");
            builder.AddContent(72, message);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void Initialize()
    {
        // The runner comes from the dependency resolver only on this backend; elsewhere the field
        // stays null.
        if (BackendPlatformInfo.IsDeku)
        {
            _dataIntegrityTaskRunner = DependencyResolver.Resolve<DataIntegrityTaskRunner>();
        }
        // The tools panel has no Show call, so its scan starts here; the task goes to
        // EnableExceptionLogging instead of being awaited.
        if (IsToolsPanel)
            SetupDialogAndStartScanAsync().EnableExceptionLogging();
    }

    public void Show()
    {
        // Not awaited, so the dialog opens at once and shows the spinner while the scan runs.
        SetupDialogAndStartScanAsync().EnableExceptionLogging();
        _baseDialog.Show();
    }

    public void Hide()
    {
        _cancellationTokenSource?.Cancel();
        _baseDialog.Hide();
    }

    private async Task SetupDialogAndStartScanAsync()
    {
        // Reset and the scan run on a thread-pool task, and each re-render goes back through
        // InvokeAsync to reach the renderer's dispatcher.
        await Task.Run(async () =>
        {
            Reset();
            await StartScanAsync();
            await InvokeAsync(StateHasChanged);
        });
    }

    /// <summary>
    /// Clears the scan flags, results and selection before a new scan starts.
    /// </summary>
    private void Reset()
    {
        _isScanning = false;
        _hasCompletedScan = false;
        _scanResults.Clear();
        _selectedIssue = null;
        _cancellationTokenSource?.Cancel();
    }

    private async Task<bool> RestartScanAsync()
    {
        // A restart request during a scan is ignored, but true is still returned to the dialog.
        if (!_isScanning)
        {
            await SetupDialogAndStartScanAsync();
        }
        return true;
    }

    private async Task StartScanAsync()
    {
        if (_dataIntegrityTaskRunner == null)
        {
            logger.Error("DataIntegrityTaskRunner is not initialized. Cannot start scan.");
            return;
        }
        try
        {
            _isScanning = true;
            _hasCompletedScan = false;
            _scanResults.Clear();
            // Renders once before awaiting GoAsync so the spinner appears while the runner works.
            await InvokeAsync(StateHasChanged);
            var results = await _dataIntegrityTaskRunner.GoAsync(ClientInfo.ClientId, ActionBrain);
            // Item1 holds the issues listed for selection and Item2 the plain messages listed
            // under the additional-messages heading.
            _scanResults = results.Item1;
            _additionalMessages = results.Item2;
            // Set only after GoAsync returns, so a cancelled scan or one that throws leaves it
            // false and the contents show the scan-failed view.
            _hasCompletedScan = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Handle any errors gracefully
            logger.Error($"Error during data integrity scan. \nException: {ex}");
        }
        finally
        {
            // Runs on success, cancellation and error alike, so the spinner always gives way to
            // one of the result views.
            _isScanning = false;
            await InvokeAsync(StateHasChanged);
        }

    }

    private void OnIssueClicked(DataIntegrityIssue issue)
    {
        // Selecting only changes which issue is highlighted and detailed; it starts no action.
        _selectedIssue = issue;
        StateHasChanged();
    }

    private void ActivateEntity(SyncEntityBase entity)
    {
        try
        {
            // Thoughts map to /brain/{BrainId}/{Id}, links to /brain/{BrainId}/link/{Id}, and
            // attachments to the page of their SourceId. So a link with BrainId b1 and Id l9 gives
            // /brain/b1/link/l9. Any other entity type throws, and the catch below logs it.
            string url = entity switch
            {
                Thought t => $"/brain/{entity.BrainId}/{entity.Id}",
                Link l => $"/brain/{entity.BrainId}/link/{entity.Id}",
                Attachment a => $"/brain/{a.BrainId}/{a.SourceId}",
                _ => throw new ArgumentException("Unsupported entity type for activation.", nameof(entity))
            };

            // Navigates inside the app with forceLoad false and replace false, so the new page is
            // added to the browser history.
            NavigationManager.NavigateTo(url, false, false);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to activate entity: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancels the source if one is set, then hides the dialog through Hide, which cancels again
    /// and calls the dialog's Hide.
    /// </summary>
    private void CancelCallbackHandler()
    {
        _cancellationTokenSource?.Cancel();
        Hide();
    }

    /// <summary>
    /// Cancels before disposing so that anything still waiting on the token is signalled before the
    /// source is released.
    /// </summary>
    public void Dispose()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
    }
}
