using Microsoft.AspNetCore.Components;

using Venus;
using Venus.Controls.Dialogs;
using Venus.Model;

using WelreLio.Sys.Logging;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// A dialog component for editing PDF export options.
/// </summary>
public partial class PdfExportOptionsDialog : VenusComponentBase
{
    private static ILogger logger = LogManager.GetLogger(typeof(PdfExportOptionsDialog).FullName);

    /// <summary>
    /// Gets or sets the initial options for the dialog.
    /// </summary>
    [Parameter]
    public NoteExportOptions Options { get; set; } = new NoteExportOptions();

    [Inject]
    private WelreLio.Sys.ILocalizer Localizer { get; set; } = null!;

    /// <summary>
    /// Available page size options.
    /// </summary>
    private List<string> _pageSizeOptions = new List<string>
    {
        "A4",
        "Letter",
        "Legal",
        "A3",
        "A5",
        "Tabloid"
    };

    /// <summary>
    /// Mapping of page size keys to display names.
    /// </summary>
    private Dictionary<string, string> _pageSizeDisplayNames = new Dictionary<string, string>
    {
        { "A4", "A4" },
        { "Letter", "Letter (8.5\" × 11\")" },
        { "Legal", "Legal (8.5\" × 14\")" },
        { "A3", "A3" },
        { "A5", "A5" },
        { "Tabloid", "Tabloid (11\" × 17\")" }
    };

    /// <summary>
    /// The dialog instance.
    /// </summary>
    private BaseDialog? _dialog;

    /// <summary>
    /// Task completion source for the async export operation.
    /// </summary>
    private TaskCompletionSource<NoteExportOptions?>? _taskCompletionSource;

    /// <summary>
    /// Track whether top and bottom margins are linked
    /// </summary>
    private bool _linkVertical = false;

    /// <summary>
    /// Track whether left and right margins are linked
    /// </summary>
    private bool _linkHorizontal = false;

    /// <summary>
    /// Shows the dialog and returns the selected options.
    /// </summary>
    /// <param name="defaultOptions">Default options to show in the dialog.</param>
    /// <returns>Task containing the selected options or null if cancelled.</returns>
    public Task<NoteExportOptions?> ShowAsync(NoteExportOptions defaultOptions)
    {
        // Create a copy of the options to avoid modifying the passed object
        Options = new NoteExportOptions
        {
            PageSize = defaultOptions.PageSize,
            MarginTop = defaultOptions.MarginTop,
            MarginBottom = defaultOptions.MarginBottom,
            MarginLeft = defaultOptions.MarginLeft,
            MarginRight = defaultOptions.MarginRight,
            PrintBackground = defaultOptions.PrintBackground,
            Scale = defaultOptions.Scale,
            Landscape = defaultOptions.Landscape,
            BackgroundColor = defaultOptions.BackgroundColor
        };

        // Create a new task completion source
        _taskCompletionSource = new TaskCompletionSource<NoteExportOptions?>();

        // Show the dialog
        _dialog?.Show();

        // This task completes with the edited copy when Export is pressed, or with null when the
        // dialog is cancelled.
        return _taskCompletionSource.Task;
    }

    /// <summary>
    /// Gets the list of display names for page sizes.
    /// </summary>
    private List<string> GetPageSizeDisplayOptions()
    {
        // The indexer throws KeyNotFoundException for any key in _pageSizeOptions that has no
        // entry in _pageSizeDisplayNames, so the two collections must list the same keys.
        return _pageSizeOptions.Select(ps => _pageSizeDisplayNames[ps]).ToList();
    }

    /// <summary>
    /// Gets the display name for a page size key.
    /// </summary>
    private string GetPageSizeDisplayName(string pageSize)
    {
        // A page size with no display name is shown by its raw key, so the select can still show
        // values this dialog does not list.
        return _pageSizeDisplayNames.ContainsKey(pageSize) ? _pageSizeDisplayNames[pageSize] : pageSize;
    }

    /// <summary>
    /// Handles page size selection change.
    /// </summary>
    private void OnPageSizeChanged(string displayName)
    {
        // Find the page size key that matches the display name
        var pageSizeKey = _pageSizeDisplayNames.FirstOrDefault(kvp => kvp.Value == displayName).Key;
        // FirstOrDefault returns a default pair with a null Key when no display name matches, so
        // an unknown selection leaves PageSize unchanged.
        if (!string.IsNullOrEmpty(pageSizeKey))
        {
            Options.PageSize = pageSizeKey;
            // Re-render so the select and any dependent markup reflect the new key.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Handles the export button click.
    /// </summary>
    private async Task<bool> OnExportAsync()
    {
        // Hide the dialog
        _dialog?.Hide();

        // Return the selected options
        _taskCompletionSource?.SetResult(Options);
        return false;
    }

    /// <summary>
    /// Handles dialog cancellation.
    /// </summary>
    private void OnDialogCancelled()
    {
        // Return null to indicate cancellation
        _taskCompletionSource?.SetResult(null);
    }

    /// <summary>
    /// Handles margin value changes with linking behavior.
    /// </summary>
    private void OnMarginChanged(string propertyName, ChangeEventArgs e)
    {
        // A change event with no value leaves every margin as it is.
        if (e.Value == null) return;

        // The text is parsed with the current culture. Text that does not parse is ignored and no
        // margin changes.
        if (!double.TryParse(e.Value.ToString(), out var newValue)) return;

        // Ensure value is within bounds
        newValue = Math.Max(0, Math.Min(3, Math.Round(newValue, 1)));

        // These case strings must match the names passed from the markup. An unknown name changes
        // nothing but still re-renders.
        switch (propertyName)
        {
            case "MarginTop":
                Options.MarginTop = newValue;
                if (_linkVertical) Options.MarginBottom = newValue;
                // When both links are on, all four margins take the edited value. For example,
                // setting Top to 1.2 makes Top, Bottom, Left and Right all 1.2.
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginLeft = newValue;
                    Options.MarginRight = newValue;
                }
                break;

            case "MarginBottom":
                Options.MarginBottom = newValue;
                if (_linkVertical) Options.MarginTop = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginLeft = newValue;
                    Options.MarginRight = newValue;
                }
                break;

            case "MarginLeft":
                Options.MarginLeft = newValue;
                if (_linkHorizontal) Options.MarginRight = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginTop = newValue;
                    Options.MarginBottom = newValue;
                }
                break;

            case "MarginRight":
                Options.MarginRight = newValue;
                if (_linkHorizontal) Options.MarginLeft = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginTop = newValue;
                    Options.MarginBottom = newValue;
                }
                break;
        }

        // Re-render so linked inputs show the values copied to them, and a clamped value replaces
        // what was typed.
        StateHasChanged();
    }

    /// <summary>
    /// Increments a margin value.
    /// </summary>
    private void IncrementMargin(string propertyName)
    {
        // Each case below assigns this before using it.
        double newValue = 0;

        switch (propertyName)
        {
            case "MarginTop":
                // Rounding to one decimal keeps repeated steps on the 0.1 grid. For example, 0.2 +
                // 0.1 gives 0.30000000000000004, which rounds to 0.3. The cap of 3 matches the
                // input's max.
                newValue = Math.Min(3, Math.Round(Options.MarginTop + 0.1, 1));
                Options.MarginTop = newValue;
                if (_linkVertical) Options.MarginBottom = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginLeft = newValue;
                    Options.MarginRight = newValue;
                }
                break;

            case "MarginBottom":
                newValue = Math.Min(3, Math.Round(Options.MarginBottom + 0.1, 1));
                Options.MarginBottom = newValue;
                if (_linkVertical) Options.MarginTop = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginLeft = newValue;
                    Options.MarginRight = newValue;
                }
                break;

            case "MarginLeft":
                newValue = Math.Min(3, Math.Round(Options.MarginLeft + 0.1, 1));
                Options.MarginLeft = newValue;
                if (_linkHorizontal) Options.MarginRight = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginTop = newValue;
                    Options.MarginBottom = newValue;
                }
                break;

            case "MarginRight":
                newValue = Math.Min(3, Math.Round(Options.MarginRight + 0.1, 1));
                Options.MarginRight = newValue;
                if (_linkHorizontal) Options.MarginLeft = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginTop = newValue;
                    Options.MarginBottom = newValue;
                }
                break;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Decrements a margin value.
    /// </summary>
    private void DecrementMargin(string propertyName)
    {
        double newValue = 0;

        switch (propertyName)
        {
            case "MarginTop":
                // The floor of 0 matches the input's min, so stepping down from 0.0 stays at 0.0.
                newValue = Math.Max(0, Math.Round(Options.MarginTop - 0.1, 1));
                Options.MarginTop = newValue;
                if (_linkVertical) Options.MarginBottom = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginLeft = newValue;
                    Options.MarginRight = newValue;
                }
                break;

            case "MarginBottom":
                newValue = Math.Max(0, Math.Round(Options.MarginBottom - 0.1, 1));
                Options.MarginBottom = newValue;
                if (_linkVertical) Options.MarginTop = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginLeft = newValue;
                    Options.MarginRight = newValue;
                }
                break;

            case "MarginLeft":
                newValue = Math.Max(0, Math.Round(Options.MarginLeft - 0.1, 1));
                Options.MarginLeft = newValue;
                if (_linkHorizontal) Options.MarginRight = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginTop = newValue;
                    Options.MarginBottom = newValue;
                }
                break;

            case "MarginRight":
                newValue = Math.Max(0, Math.Round(Options.MarginRight - 0.1, 1));
                Options.MarginRight = newValue;
                if (_linkHorizontal) Options.MarginLeft = newValue;
                if (_linkVertical && _linkHorizontal)
                {
                    Options.MarginTop = newValue;
                    Options.MarginBottom = newValue;
                }
                break;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Toggle vertical linking
    /// </summary>
    private void ToggleLinkVertical()
    {
        // Toggling only flips the flag and does not equalize the paired margins. They match only
        // after the next edit to either one.
        _linkVertical = !_linkVertical;
        StateHasChanged();
    }

    /// <summary>
    /// Toggle horizontal linking
    /// </summary>
    private void ToggleLinkHorizontal()
    {
        // As with vertical linking, existing left and right values are kept until one of them is
        // next edited.
        _linkHorizontal = !_linkHorizontal;
        StateHasChanged();
    }
}
