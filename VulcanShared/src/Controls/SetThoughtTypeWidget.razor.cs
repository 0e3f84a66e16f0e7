/*
 * Shows the thought type of the current thought as a removable chip and, for writable thoughts
 * that are not tags, a menu to pick or create a type. UpdateAsync runs from InitializeAsync and
 * OnParametersSetAsync. It reads the thought from EntityContext, fetches the brain's type tree,
 * and copies and prunes that tree so a thought cannot be offered as its own type. Menu picks go
 * through SetThoughtTypeAsync and new names through CreateNewTypeAndAssignToActiveThoughtAsync,
 * and both require Pro. Focus and cascading-state events only trigger a re-render; the handlers
 * are attached in InitializeAsync and detached in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Controls;

public class SetThoughtTypeWidget : VenusComponentBase, IDisposable
{
    [Inject]
    private VenusSession VenusSession { get; set; }
    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }
    [Inject]
    private Venus.Services.FocusManager FocusManager { get; set; }
    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; }
    [Inject]
    private ILocalizer Localizer { get; set; }
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }
    [CascadingParameter(Name = "IsInContentArea")]
    public bool IsInContentArea { get; set; }
    [CascadingParameter(Name = "IsAnyMenuOpen")]
    public bool IsAnyMenuOpen { get; set; }
    [CascadingParameter(Name = "IsNameOrLabelFocused")]
    public bool IsNameOrLabelFocused { get; set; }
    [Parameter]
    public ContentEntityContext EntityContext { get; set; }
    [Parameter]
    public EventCallback<bool> OnMenuToggledCallback { get; set; }

    private ThoughtListMenuControl _typesMenu;
    private ItemTree<Thought> _types;
    private bool ShowEditControlsWhenContentAreaFocused;
    private BrainContext BrainContext => InteractionContext?.BrainContext;
    private bool CanWrite => InteractionContext.CanWrite;
    private BrainSettings BrainSettings => InteractionContext.BrainSettings;
    Thought CurrentThought { get; set; }
    /// <summary>
    /// Edit controls stay visible when the user setting asks for it, for phone users, or whenever
    /// the widget is outside the content area.
    /// </summary>
    bool AlwaysShowEditControls => ClientInfo.UserSettings.AlwaysShowEditControls || VenusSession.IsPhoneUser || !IsInContentArea;
    bool IsContentAreaFocused => FocusManager.FocusedArea is FocusedArea.ContentAreaNotes or FocusedArea.ContentAreaProperties;
    /// <summary>
    /// An empty string leaves the menu fully visible. The other two results fade it in while the
    /// content area is focused, or keep it hidden and unclickable until the pointer hovers the
    /// ancestor group named tpd.
    /// </summary>
    string EditControlVisibilityClasses
    {
        get
        {
            if (AlwaysShowEditControls || IsAnyMenuOpen || IsNameOrLabelFocused)
                return "";

            if (IsContentAreaFocused && ShowEditControlsWhenContentAreaFocused)
                return "transition-opacity duration-150 ease-out opacity-100";

            return "transition-opacity duration-150 ease-out opacity-0 pointer-events-none group-hover/tpd:opacity-100 group-hover/tpd:pointer-events-auto";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // CurrentThought is null until UpdateAsync succeeds, and again whenever BrainContext is
        // missing, so nothing renders in those states.
        if (CurrentThought == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-row relative");

        // the current type, clicking the overlay removes it
        if (EntityContext.TypeThought != null)
        {
            // The red xmark overlay over the current type removes the type when clicked and is
            // disabled without write access.
            builder.OpenComponent<HoverIconOverlay>(2);
            builder.AddComponentParameter(3, "FAIcon", "xmark");
            builder.AddComponentParameter(4, "IsDisabled", !CanWrite);
            builder.AddComponentParameter(5, "BackgroundColorClass", "bg-[#ff0000]");
            builder.AddComponentParameter(6, "IconColorClass", "text-[#ffffff]");
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, RemoveThoughtTypeAsync));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenComponent<ContentAreaThoughtControl>(9);
                childBuilder.AddComponentParameter(10, "Thought", EntityContext.TypeThought);
                childBuilder.AddComponentParameter(11, "BrainSettings", BrainSettings);
                childBuilder.AddComponentParameter(12, "ClientId", InteractionContext.ClientInfo.ClientId);
                childBuilder.AddComponentParameter(13, "CanWrite", CanWrite);
                // Clicking the type thought itself activates it in the brain rather than removing
                // it.
                childBuilder.AddComponentParameter(14, "OnClickCallback", EventCallback.Factory.Create<Thought>(this, OnTypeActivated));
                childBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // the menu to pick or create a type
        if (CurrentThought.Kind != ThoughtKind.Tag && CanWrite)
        {
            builder.OpenElement(15, "div");
            // With a type already set, the menu stays mounted but is invisible and unclickable.
            // _typesMenu therefore remains captured, so OpenTypeMenu can still open it.
            builder.AddAttribute(16, "class", EntityContext.TypeThought != null ? "absolute left-0 top-0 opacity-0 pointer-events-none" : EditControlVisibilityClasses);
            builder.OpenComponent<ThoughtListMenuControl>(17);
            builder.AddComponentParameter(18, "ThoughtTree", _types);
            builder.AddComponentParameter(19, "FAIcon", "shapes");
            builder.AddComponentParameter(20, "Class", "text-xs px-1.5 py-0.5");
            builder.AddComponentParameter(21, "Label", Localizer["PropertiesDisplay.Type"]);
            builder.AddComponentParameter(22, "OnThoughtClickedAsync", (Func<Guid, Task>)SetThoughtTypeAsync);
            builder.AddComponentParameter(23, "CreateNewLocalizationString", "ThoughtContextMenu.NewType");
            builder.AddComponentParameter(24, "OnCreateNewClickedCallbackAsync", (Func<string, Task>)CreateNewTypeAndAssignToActiveThoughtAsync);
            // Dynamic sizing is tied to the contentAreaInner div only when rendered in the content
            // area.
            builder.AddComponentParameter(25, "DynamicSizingDivId", IsInContentArea ? "contentAreaInner" : "");
            builder.AddComponentParameter(26, "DynamicCollapseButtonAt", "lg");
            builder.AddComponentParameter(27, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, OnMenuToggledCallback));
            // This reference is null before the first render and whenever the menu branch is
            // skipped, which is why the callers use null-conditional calls.
            builder.AddComponentReferenceCapture(28, value => _typesMenu = (ThoughtListMenuControl)value);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task InitializeAsync()
    {
        // Each subscription here has a matching unsubscription in Dispose.
        FocusManager.OnFocusChanged += FocusManagerOnFocusChanged;
        InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
        await UpdateAsync();
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnParametersSetAsync()
    {
        await UpdateAsync();
    }

    private async Task UpdateAsync()
    {
        // quit and clean up if we are not properly initialized
        if (BrainContext is null)
        {
            CurrentThought = null;
            _types = null;
            return;
        }

        // Only thought-based entity contexts are accepted, and a missing Thought instance throws
        // as well.
        if (EntityContext == null || !EntityContext.IsThought)
            throw new InvalidOperationException("SetThoughtTypeWidget requires a thought-based ContentEntityContext.");

        CurrentThought = EntityContext.Thought ?? throw new InvalidOperationException("ContentEntityContext must contain the thought instance.");

        // start out with the root direct for the node (copy from that one)

        var hierarchies = await BrainContext.GetThoughtTypeTreeAsync();

        // create a copy of the node for editing
        if (hierarchies is not null && hierarchies.RootNode is not null)
        {
            // A fresh tree is built on every update, so the pruning below never accumulates across
            // updates.
            _types = new ThoughtTypeTree(BrainContext.BrainGraph.ResolveThoughtIconImageRequest);
            // Pruning works on a copy so that the tree returned by GetThoughtTypeTreeAsync is left
            // unchanged. Removing the current thought also drops its subtypes, so none of them can
            // be chosen as its type.
            var editableRootNode = CopyTreeNode(hierarchies.RootNode);

            // remove the current thought. We do not want to set the type to
            // itself after all

            if (CurrentThought != null)
                RemoveThoughtAndSubtypesFromNode(editableRootNode, CurrentThought.Id);
            _types.SetRootNode(editableRootNode);
        }
        else
        {
            // Without a root node the fetched value, possibly null, is handed to the menu
            // unchanged.
            _types = hierarchies;
        }
        await InvokeAsync(StateHasChanged);
    }

    // we need a copy function on the tree elements until that is implemented in the server model

    private KeyedTreeNode<Thought, Guid> CopyTreeNode(KeyedTreeNode<Thought, Guid> originalNode)
    {
        if (originalNode == null)
            return null;

        // The copy shares the same Thought items; only the node structure is new.
        var newNode = new KeyedTreeNode<Thought, Guid>(originalNode.Item);

        // Recursively copy the children of the node
        if (originalNode.Children != null)
        {
            foreach (var child in originalNode.Children)
            {
                // Children that are not KeyedTreeNode<Thought, Guid> become null through the cast
                // and are skipped.
                var copiedChild = CopyTreeNode(child as KeyedTreeNode<Thought, Guid>);
                if (copiedChild != null)
                {
                    // Re-parenting keeps the copy's parent links inside the copy.
                    copiedChild.Parent = newNode;
                    newNode.Children.Add(copiedChild);
                }
            }
        }

        return newNode;
    }

    /// <summary>
    /// The root's own item is never tested; every matching descendant at any depth is removed
    /// together with its subtree. Example: for root→A→B with A's id, A and B both disappear.
    /// </summary>
    private void RemoveThoughtAndSubtypesFromNode(KeyedTreeNode<Thought, Guid> node, Guid thoughtIdToRemove)
    {
        if (node == null || node.Children == null)
            return;

        // Removing before recursing means the removed subtrees are never visited.
        node.Children.RemoveAll(child => child.Item?.Id == thoughtIdToRemove);

        foreach (var child in node.Children.OfType<KeyedTreeNode<Thought, Guid>>())
        {
            RemoveThoughtAndSubtypesFromNode(child, thoughtIdToRemove);
        }
    }

    private async Task RemoveThoughtTypeAsync()
    {
        // Removal does nothing unless the interaction context is in editing mode.
        if (!InteractionContext.IsEditing)
            return;
        if (CurrentThought == null)
            return;
        await BrainContext.ClearThoughtTypeAsync(CurrentThought.Id);
    }

    // must be public because we have a custom action attached to its binding
    public async Task SetThoughtTypeAsync(Guid typeId)
    {
        // The menu closes before the Pro check, so it is closed in both outcomes.
        _typesMenu?.Close();

        if (!InteractionContext.AllowPro)
        {
            // Without Pro the upgrade message is shown and the type stays unchanged.
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        if (CurrentThought == null)
            return;
        await BrainContext.SetTypeAsync(CurrentThought.Id, typeId);
    }

    private Task FocusManagerOnFocusChanged(FocusedArea focusedArea, bool autoFocusEditor, bool scrollIntoView)
    {
        // Re-rendering refreshes EditControlVisibilityClasses, which reads
        // FocusManager.FocusedArea.
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }

    private async Task CreateNewTypeAndAssignToActiveThoughtAsync(string thoughtName)
    {
        if (!InteractionContext.AllowPro)
        {
            _typesMenu.Close();
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        // must have a host first
        if (CurrentThought == null)
            return;

        // Input is split on semicolons, trimmed, and stripped of empty entries. For example,
        // "Person; Place;;" gives ["Person","Place"]. The first name is created with the current
        // thought's id and LinkRelation.Parent, then assigned as the type. The rest are created
        // without a link and are not assigned.
        string[] names = thoughtName.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (names.Length == 0)
            return;

        var response = await BrainContext.CreateThoughtAsync(CurrentThought.Id, LinkRelation.Parent, names[0], ThoughtKind.Type, null, InteractionContext.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, false, false);

        // If creating the first type fails, no type is set, but the remaining names are still
        // created.
        if (response.IsSuccess())
        {
            // SetThoughtTypeAsync closes the menu and repeats the Pro check before assigning.
            await SetThoughtTypeAsync(response.Thoughts[0].Id);
        }

        // create any remaining visible types
        for (int i = 1; i < names.Length; i++)
            await BrainContext.CreateThoughtAsync(Guid.Empty, LinkRelation.NoValue, names[i], ThoughtKind.Type, null, InteractionContext.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, false, false);
    }

    private async Task OnTypeActivated(Thought tag)
    {
        // The parameter is the type thought shown in the chip, not a tag.
        await BrainContext.ActivateThoughtAsync(tag.Id, true);
    }

    private void CascadingStateChangeHandler(object source, EventArgs args)
    {
        // Cascading state changes only need a re-render; nothing is recomputed here.
        InvokeAsync(StateHasChanged);
    }

    // public API

    public void OpenTypeMenu()
    {
        // Does nothing until the menu has been rendered and captured.
        _typesMenu?.Open();
    }

    public void CloseTypeMenu()
    {
        _typesMenu?.Close();
    }


    // IDispose

    public void Dispose()
    {
        // The handlers are detached from the same InteractionContext instance they were attached
        // to during initialization.
        FocusManager.OnFocusChanged -= FocusManagerOnFocusChanged;
        InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
    }
}
