
using System.ComponentModel;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;

using Venus;
using Venus.Controls;

using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// A smart button control that allows selection of a Thought via a popup menu.
/// Builds upon the generic MenuControl with ThoughtSelector content and integrates
/// with BrainContext for Thought retrieval and linking operations.
/// </summary>
public class ThoughtButton : VenusComponentBase
{
    #region Dependency Injection
    /// <summary>
    /// Cascaded interaction context providing access to BrainContext and other services.
    /// </summary>
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }
    #endregion

    #region Component References
    /// <summary>
    /// Reference to the underlying MenuControl component.
    /// Used to access popup lifecycle methods like Hide().
    /// </summary>
    private MenuControl _menuControl;

    /// <summary>
    /// Reference to the ThoughtSelector component.
    /// Used to clear the text box when a thought is selected.
    /// </summary>
    private ThoughtSelector _thoughtSelector;
    #endregion

    #region Parameters
    /// <summary>
    /// Optional initial Thought to display in the button.
    /// </summary>
    [Parameter]
    public Thought InitialThought { get; set; }

    /// <summary>
    /// Whether to allow selection from multiple brains (local + cloud).
    /// </summary>
    [Parameter]
    public bool AllowMultipleBrains { get; set; } = false;

    /// <summary>
    /// Whether to show recent Thoughts in the selector.
    /// </summary>
    [Parameter]
    public bool ShowRecentThoughts { get; set; } = false;

    /// <summary>
    /// Whether only Thoughts the user can write to are shown.
    /// </summary>
    [Parameter]
    public bool OnlyShowWritableThoughts { get; set; }

    /// <summary>
    /// Whether new Thoughts can be created from the selector.
    /// </summary>
    [Parameter]
    public bool AllowCreation { get; set; } = true;

    /// <summary>
    /// Button label for when no Thought is selected.
    /// </summary>
    [Parameter]
    public string ButtonLabel { get; set; } = "";

    /// <summary>
    /// Icon class for the button.
    /// </summary>
    [Parameter]
    public string ButtonIcon { get; set; } = "brain";

    /// <summary>
    /// Text color classes for the button.
    /// </summary>
    [Parameter]
    public string ButtonTextColorClasses { get; set; }

    /// <summary>
    /// Whether to show Thought type and tags in the selector.
    /// </summary>
    [Parameter]
    public bool ShowTypeAndTags { get; set; } = true;

    /// <summary>
    /// Placeholder text for the selector.
    /// </summary>
    [Parameter]
    public string PlaceholderText { get; set; } = "";

    /// <summary>
    /// Thought ID to use as source for recently used suggestions.
    /// </summary>
    [Parameter]
    public Guid SourceThoughtId { get; set; } = Guid.Empty;

    /// <summary>
    /// CSS class for proper width, but overridable
    /// </summary>
    [Parameter]
    public string Class { get; set; } = "";

    [Parameter]
    public LinkRelation LinkRelation { get; set; } = LinkRelation.Child;

    [Parameter]
    public EventCallback<ThoughtSelectorResult> OnThoughtSelected { get; set; }

    [Parameter]
    public EventCallback<ThoughtSelectorResult> OnThoughtChanged { get; set; }

    [Parameter]
    public EventCallback OnCleared { get; set; }

    #endregion

    #region Private Properties
    /// <summary>
    /// Gets the BrainContext from the interaction context.
    /// </summary>
    private BrainContext BrainContext => InteractionContext?.BrainContext;
    #endregion

    #region Private Fields
    /// <summary>
    /// Currently selected Thought.
    /// </summary>
    private Thought SelectedThought { get; set; }
    #endregion

    #region Rendering
    /// <summary>
    /// The whole control is a MenuControl whose button and popup bodies are supplied as render
    /// fragments. The captured reference lets a selection close the popup from code.
    /// </summary>
    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        builder.OpenComponent<MenuControl>( 0 );
        builder.AddComponentParameter( 1, "Class", Class );
        builder.AddComponentParameter( 2, "ButtonFragment", new RenderFragment( RenderButton ) );
        builder.AddComponentParameter( 3, "MenuFragment", new RenderFragment( RenderMenu ) );
        builder.AddComponentReferenceCapture( 4, value => _menuControl = (MenuControl)value );
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the selected Thought with a clear overlay, or the selection button when nothing is selected.
    /// </summary>
    private void RenderButton( RenderTreeBuilder builder )
    {
        // With a selection, the button area shows the chosen Thought inside a hover overlay whose
        // icon clears the selection. The popup trigger button is rendered only when nothing is
        // selected.
        if ( SelectedThought != null )
        {
            builder.OpenComponent<HoverIconOverlay>( 0 );
            builder.AddComponentParameter( 1, "FAIcon", "xmark" );
            builder.AddComponentParameter( 2, "OnClick", EventCallback.Factory.Create( this, ClearAsync ) );
            builder.AddComponentParameter( 3, "BackgroundColorClass", "bg-[#ff0000]" );
            builder.AddComponentParameter( 4, "IconColorClass", "text-[#ffffff]" );
            builder.AddComponentParameter( 5, "ChildContent", new RenderFragment( RenderSelectedThought ) );
            builder.CloseComponent();
            return;
        }

        // Sequence numbers continue from the selected branch so each branch keeps its own fixed
        // numbers, which Blazor's diffing relies on.
        builder.OpenComponent<CompactButton>( 6 );
        builder.AddComponentParameter( 7, "TextColorClasses", ButtonTextColorClasses );
        builder.AddComponentParameter( 8, "FAIcon", "chevron-circle-down" );
        builder.AddComponentParameter( 9, "Label", ButtonLabel );
        builder.AddComponentParameter( 10, "HideLabelAtSize", "" );
        builder.AddComponentParameter( 11, "ShowLabel", true );
        builder.AddComponentParameter( 12, "IsMenuButton", true );
        builder.AddComponentParameter( 13, "ShowDropdownIndicator", false );
        builder.AddComponentParameter( 14, "ShowOutline", true );
        builder.AddComponentParameter( 15, "TextSize", "sm" );
        builder.CloseComponent();
    }

    private void RenderSelectedThought( RenderTreeBuilder builder )
    {
        builder.OpenComponent<ContentAreaThoughtControl>( 0 );
        builder.AddComponentParameter( 1, "Thought", SelectedThought );
        // This dereferences InteractionContext and ClientInfo directly, so a selected Thought can
        // only be rendered when the cascaded context is present.
        builder.AddComponentParameter( 2, "BrainSettings", InteractionContext.BrainSettings );
        builder.AddComponentParameter( 3, "ClientId", InteractionContext.ClientInfo.ClientId );
        builder.AddComponentParameter( 4, "CanWrite", false );
        builder.AddComponentParameter( 5, "ShowIconPlaceholder", false );
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the popup content holding the ThoughtSelector.
    /// </summary>
    private void RenderMenu( RenderTreeBuilder builder )
    {
        builder.OpenElement( 0, "div" );
        builder.AddAttribute( 1, "class", "popup-window p-1 w-[400px]" );

        // The ThoughtSelector is rebuilt from the current parameters each time the popup renders.
        // Its reference is kept so ClearAsync can reset its text box.
        builder.OpenComponent<ThoughtSelector>( 2 );
        builder.AddComponentParameter( 3, "AllowCreation", AllowCreation );
        builder.AddComponentParameter( 4, "AllowMultipleBrains", AllowMultipleBrains );
        builder.AddComponentParameter( 5, "ShowRecentsAndPins", ShowRecentThoughts );
        builder.AddComponentParameter( 6, "OnlyShowWritableThoughts", OnlyShowWritableThoughts );
        builder.AddComponentParameter( 7, "ShowTypeAndTags", ShowTypeAndTags );
        builder.AddComponentParameter( 8, "PlaceholderText", PlaceholderText );
        builder.AddComponentParameter( 9, "SourceThoughtId", SourceThoughtId );
        builder.AddComponentParameter( 10, "LinkRelation", LinkRelation );
        builder.AddComponentParameter( 11, "OnThoughtSelected", EventCallback.Factory.Create<ThoughtSelectorResult>( this, HandleThoughtSelected ) );
        builder.AddComponentReferenceCapture( 12, value => _thoughtSelector = (ThoughtSelector)value );
        builder.CloseComponent();

        builder.CloseElement();
    }
    #endregion

    #region Lifecycle Methods
    /// <summary>
    /// Runs once at setup. Later changes to InitialThought are not copied into SelectedThought, so
    /// callers must use SetThought to replace the selection afterwards.
    /// </summary>
    protected override void Initialize()
    {
        SelectedThought = InitialThought;

        // An empty or null label falls back to the localized default. The parameter itself is
        // overwritten, so the default sticks for this instance.
        if (string.IsNullOrEmpty(ButtonLabel))
            ButtonLabel = Localizer[ "ThoughtButton.SelectThought" ];
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles Thought selection from the ThoughtSelector component.
    /// Updates both the selected Thought and button display state.
    /// </summary>
    /// <param name="result">Selection result containing selected Thoughts.</param>
    private async Task HandleThoughtSelected(ThoughtSelectorResult result)
    {
        // Only the first Thought of the result is kept, even if the selector returned several.
        SelectedThought = result.FirstThought;

        // Hide the popup after selection
        _menuControl?.HideMenu();

        // Force UI update
        StateHasChanged();

        // Listeners are notified only after the local state and popup have been updated, so they
        // observe the new selection.
        await OnThoughtSelected.InvokeAsync(result);
        await OnThoughtChanged.InvokeAsync(result);
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// Gets the currently selected Thought.
    /// </summary>
    /// <returns>Selected Thought, or null if none selected.</returns>
    public Thought GetSelectedThought()
    {
        return SelectedThought;
    }

    /// <summary>
    /// Manually sets the selected Thought.
    /// </summary>
    /// <param name="thought">Thought to set as selected.</param>
    public void SetThought(Thought thought)
    {
        // This does not raise OnThoughtChanged. Programmatic changes are silent to listeners.
        SelectedThought = thought;
        StateHasChanged();
    }

    /// <summary>
    /// Clears the current Thought selection and resets the button to its default state.
    /// </summary>
    public async Task ClearAsync()
    {
        // The field is reset before the awaits so a render during them already shows the
        // unselected button.
        SelectedThought = null;
        if (_thoughtSelector != null)
            await _thoughtSelector.ClearAsync();
        StateHasChanged();
        // OnCleared fires first, then OnThoughtChanged with a null result. Handlers of
        // OnThoughtChanged must accept null.
        await OnCleared.InvokeAsync();
        await OnThoughtChanged.InvokeAsync(null);
    }
    #endregion
}
