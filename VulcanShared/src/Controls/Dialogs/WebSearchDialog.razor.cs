/*
 * Lets the user run a web search: the query is percent-encoded, put into the selected engine's URL
 * template, and opened through the cascading interaction context's AttachmentOpener. The engine
 * list, stored as JSON, and the selected engine name live in user settings and are reloaded on
 * initialization and on each Show. A sibling SearchEngineEditDialog edits the list, and its OnSave
 * writes it back and repairs the selection. Show also sets a flag so that the next render focuses
 * and selects the query text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using System.Text.Json;

namespace VulcanShared.Controls.Dialogs;

public class WebSearchDialog : ComponentBase
{
    #region Cascading values

    [CascadingParameter]
    public IInteractionContext? InteractionContext { get; set; }


    #endregion

    #region Dependencies

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = null!;

    [Inject]
    private VenusJS VenusJS { get; set; } = null!;

    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    #endregion

    #region Properties

    /// <summary>
    /// Bound to the query input on every input event; Show overwrites it.
    /// </summary>
    public string QueryText { get; set; } = ""; // Query text to search for

    private List<SearchEngineInfo> _searchEngines = new();
    private List<string> _searchEngineNames = new();
    /// <summary>
    /// Fallback engine name, kept until settings load and used when loading throws and no default
    /// names exist.
    /// </summary>
    private string _selectedSearchEngine = "Google";

    #endregion

    #region rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", Localizer["WebSearchDialog.Title"]);
        builder.AddComponentParameter(2, "ShowSubmitButton", true);
        builder.AddComponentParameter(3, "ShowCancelButton", true);
        builder.AddComponentParameter(4, "CustomSubmitButtonLabel", Localizer["WebSearchDialog.Search"]);
        // BaseDialog receives PerformSearchAsync's result: true when no search ran, false once a
        // URL was built.
        builder.AddComponentParameter(5, "OnSubmitAsync", new Func<Task<bool>>(PerformSearchAsync));
        builder.AddComponentParameter(6, "OnCancel", new Action(Cancel));
        builder.AddComponentParameter(7, "Settings", new BaseDialog.DialogSettings { IsDraggable = true, IsFullPageWidthWhenNarrow = true });
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "flex flex-col gap-4");

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "flex flex-col gap-2");
            content.OpenElement(13, "input");
            content.AddAttribute(14, "class", "text-input");
            content.AddAttribute(15, "type", "text");
            content.AddAttribute(16, "placeholder", Localizer["WebSearchDialog.QueryPlaceholder"]);
            content.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
            content.AddAttribute(18, "value", BindConverter.FormatValue(QueryText));
            content.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, value => QueryText = value, QueryText));
            content.SetUpdatesAttributeName("value");
            // The captured reference is what OnAfterRenderAsync focuses.
            content.AddElementReferenceCapture(20, value => _queryInput = value);
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(22, "div");
            content.AddAttribute(23, "class", "flex items-center gap-2");

            content.OpenElement(24, "label");
            content.AddAttribute(25, "class", "text-sm");
            content.AddContent(26, Localizer["WebSearchDialog.SearchEngine"]);
            content.AddContent(27, ":");
            content.CloseElement();

            content.OpenElement(29, "div");
            content.AddAttribute(30, "class", "flex-grow");
            content.OpenComponent<BasicSelectControl>(31);
            content.AddComponentParameter(32, "Options", _searchEngineNames);
            // Only the name at render time is passed; later picks come back through OnChange.
            content.AddComponentParameter(33, "InitialValue", _selectedSearchEngine);
            content.AddComponentParameter(34, "OnChange", EventCallback.Factory.Create<string>(this, OnSearchEngineChanged));
            content.CloseComponent();
            content.CloseElement();

            content.OpenComponent<CompactButton>(36);
            content.AddComponentParameter(37, "FAIcon", "pencil");
            content.AddComponentParameter(38, "Label", Localizer["WebSearchDialog.EditSearchEngines"]);
            content.AddComponentParameter(39, "ShowLabel", false);
            content.AddComponentParameter(40, "ShowOutline", true);
            content.AddComponentParameter(41, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            content.AddComponentParameter(42, "SelectedBgColorClasses", "bg-vapp-btn-active");
            content.AddComponentParameter(43, "SelectedTextColorClasses", "text-vapp-text-on-accent");
            content.AddComponentParameter(44, "OutlineColors", "outline-vapp-border");
            content.AddComponentParameter(45, "OnClickCallback", EventCallback.Factory.Create(this, ShowEditSearchEnginesDialog));
            content.CloseComponent();

            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(46, value => _baseDialog = (BaseDialog)value);
        builder.CloseComponent();

        // Rendered as a sibling of BaseDialog, outside its child content, and given the current
        // engine list.
        builder.OpenComponent<SearchEngineEditDialog>(48);
        builder.AddComponentParameter(49, "SearchEngines", _searchEngines);
        builder.AddComponentParameter(50, "OnSave", EventCallback.Factory.Create<List<SearchEngineInfo>>(this, SaveSearchEngines));
        builder.AddComponentReferenceCapture(51, value => _searchEngineEditDialog = (SearchEngineEditDialog)value);
        builder.CloseComponent();
    }

    #endregion

    #region lifecycle

    protected override async Task OnInitializedAsync()
    {
        await LoadSearchEnginesAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once per Show: the flag is cleared before the awaits, so later renders skip the
        // focus and selection.
        if (_shouldSelectText)
        {
            _shouldSelectText = false;
            await _queryInput.FocusAsync();
            await VenusJS.DomUtilsInvokeVoidAsync("SelectRangeInTextInputElement", _queryInput, null, true);
        }
    }

    private async Task LoadSearchEnginesAsync()
    {
        try
        {
            // A missing or empty setting means defaults, and JSON that deserializes to null also
            // falls back to the defaults.
            if (!string.IsNullOrEmpty(ClientInfo.UserSettings.WebSearchEngines))
            {
                _searchEngines = System.Text.Json.JsonSerializer.Deserialize<List<SearchEngineInfo>>(ClientInfo.UserSettings.WebSearchEngines)
                    ?? SearchEngineInfo.DEFAULT_ENGINES;
            }
            else
            {
                _searchEngines = SearchEngineInfo.DEFAULT_ENGINES;
            }

            _searchEngineNames = _searchEngines.Select(e => e.Name).ToList();

            // Load the selected search engine
            var savedSelection = ClientInfo.UserSettings.SelectedWebSearchEngine;
            // A saved name is used only if it still matches an engine; otherwise the first engine
            // is chosen, and with an empty list the current selection is left as it was.
            if (!string.IsNullOrEmpty(savedSelection) && _searchEngineNames.Contains(savedSelection))
            {
                _selectedSearchEngine = savedSelection;
            }
            else if (_searchEngineNames.Any())
            {
                _selectedSearchEngine = _searchEngineNames.First();
            }
        }
        catch
        {
            // Any exception while loading, such as malformed JSON, resets to the default engines
            // and their first name.
            _searchEngines = SearchEngineInfo.DEFAULT_ENGINES;
            _searchEngineNames = _searchEngines.Select(e => e.Name).ToList();
            _selectedSearchEngine = _searchEngineNames.FirstOrDefault() ?? "Google";
        }

        // Awaits a completed task only; the method does no asynchronous work.
        await Task.CompletedTask;
    }

    private async Task OnSearchEngineChanged(string engineName)
    {
        _selectedSearchEngine = engineName;
        // The choice is saved right away, not when a search runs.
        ClientInfo.SetUserSettingAndSave(UserSettingType.SelectedWebSearchEngine, engineName);
        await Task.CompletedTask;
    }


    private async Task<bool> PerformSearchAsync()
    {
        // A blank or whitespace query returns true without opening anything.
        if (string.IsNullOrWhiteSpace(QueryText))
        {
            return true;
        }

        // Engines are matched by exact name; if none matches, no search runs.
        var selectedEngine = _searchEngines.FirstOrDefault(e => e.Name == _selectedSearchEngine);
        if (selectedEngine == null)
        {
            return true;
        }

        // URL encode the query text
        var encodedText = Uri.EscapeDataString(QueryText);

        // Replace the placeholder with the encoded text
        var finalUrl = selectedEngine.Url.Replace("TARGETSTRING", encodedText);

        // Open the URL
        if(InteractionContext?.AttachmentOpener != null)
        {
            // finalUrl is the template with every TARGETSTRING replaced by the encoded query; for
            // example '...?q=TARGETSTRING' with 'a b&c' gives '...?q=a%20b%26c', and a template
            // without the placeholder opens unchanged.
            await InteractionContext.AttachmentOpener.OpenUrlAsync(finalUrl);            
        }
        // Returns false whenever a URL was built, even when there was no opener to open it.
        return false;
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            // The dialog closes only when a URL was built; a blank query or unmatched engine
            // leaves it open.
            if (!await PerformSearchAsync())
            {
                _baseDialog?.Hide();
            }
        }
        else if (args.Key == "Escape")
        {
            _baseDialog?.Hide();
        }
    }

    private void Cancel()
    {
        // The dialog will just close on cancel
    }

    // Methods for editing search engines
    private Task ShowEditSearchEnginesDialog()
    {
        _searchEngineEditDialog?.Show();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the list and names and saves them as JSON; if the selected engine was removed,
    /// switches to the first one and saves that too. An empty list keeps the old selection.
    /// </summary>
    private async Task SaveSearchEngines(List<SearchEngineInfo> engines)
    {
        _searchEngines = engines;
        _searchEngineNames = engines.Select(e => e.Name).ToList();

        // Save to user settings
        var enginesJson = System.Text.Json.JsonSerializer.Serialize(_searchEngines);
        ClientInfo.SetUserSettingAndSave(UserSettingType.WebSearchEngines, enginesJson);

        if (!_searchEngineNames.Contains(_selectedSearchEngine) && _searchEngineNames.Any())
        {
            _selectedSearchEngine = _searchEngineNames.First();
            ClientInfo.SetUserSettingAndSave(UserSettingType.SelectedWebSearchEngine, _selectedSearchEngine);
        }

        // Rerenders so the select shows the new names.
        StateHasChanged();
        await Task.CompletedTask;
    }

    // Reference to the edit dialog
    private SearchEngineEditDialog? _searchEngineEditDialog;

    private BaseDialog? _baseDialog;

    bool _shouldSelectText;
    ElementReference _queryInput;
    /// <summary>
    /// Reloads engines from settings before showing, so changes saved elsewhere appear; the flag
    /// and StateHasChanged lead to a render whose OnAfterRenderAsync focuses and selects the query
    /// text.
    /// </summary>
    public async Task Show(string initialQuery)
    {
        QueryText = initialQuery;
        await LoadSearchEnginesAsync();
        _baseDialog?.Show();
        _shouldSelectText = true;
        StateHasChanged();
    }

    public void Hide()
    {
        _baseDialog?.Hide();
    }

    #endregion
}
