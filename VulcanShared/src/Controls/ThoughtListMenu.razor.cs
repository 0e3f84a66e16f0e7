using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Helpers;
using VulcanShared.Model;

namespace VulcanShared.Controls;

/// <summary>
/// <para>The ThoughtListMenu allows for picking a thought from a list of thoughts.</para>
/// <para>This thought list menu supports conditional display of a create new thought item near the top of the
/// dropdown list.</para>
/// <para>Providing the parameter <c>CreateNewLocalizationString</c> with a value which is not null or empty will display a
/// create new thought item at the top of the drop down menu. When this item is clicked, the thought name typed into
/// the input box is passed to the <c>OnCreateNewClickedCallbackAsync</c> callback, if one was provided. If no thought
/// name was entered, the input box asks for a name instead.</para>
/// <para>Not providing the parameter <c>CreateNewLocalizationString</c> with a value, will hide this create new
/// thought item from the top of the dropdown list.</para>
/// <para>The <c>OnThoughtClickedAsync</c> callback can be be null if you intend to
/// deconstruct and handle the behaviors that this menu gives you, for example with general selectable behaviors.</para>
/// </summary>
public class ThoughtListMenu : ComponentBase, IAsyncDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.ThoughtListMenu");

    /// <summary>
    /// <para>The list of thoughts you want to show in the menu.</para>
    /// <para>Using ThoughtList, with an ordered list of thoughts, implies that you want a flat list of thoughts
    /// (e.g. for searching a multiple child thoughts).</para>
    /// <para>If you need a list of thoughts with tree parent-child hierarchy, set the ThoughtTree parameter
    /// instead of this ThoughtList parameter.</para>
    /// <para>Either the ThoughtList parameter or ThoughtTree parameter needs to be set, but one cannot set both.</para>
    /// </summary>
    [Parameter]
    public List<Thought> ThoughtList { get; set; }
    
    /// <summary>
    /// <para>The tree of thoughts you want to show in the menu.</para>
    /// <para>Using ThoughtTree, with a tree of thoughts, implies that you want to show a tree of thoughts
    /// (e.g. for showing thought-to-thoughts parent-child lists).</para>
    /// <para>If you need a flat list of thoughts (e.g. for searching a multiple child thoughts), set the ThoughtList
    /// parameter instead of this ThoughtTree parameter.</para>
    /// <para>Either the ThoughtList parameter or ThoughtTree parameter needs to be set, but one cannot set both.</para>
    /// </summary>
    [Parameter]
    public ItemTree<Thought> ThoughtTree { get; set; }

    /// <summary>
    /// The callback that will be fired after a thought was clicked in the menu.
    /// </summary>
    [Parameter]
    public Func<Guid, Task> OnThoughtClickedAsync { get; set; }

    /// <summary>
    /// The callback that will be fired after the user presses the Escape key.
    /// </summary>
    [Parameter]
    public Action OnEscapeKeyPressed { get; set; }

    /// <summary>
    /// The maximum number of thoughts to display.
    /// </summary>
    [Parameter]
    public int MaxDisplayCount { get; set; } = -1;

    private string _externalSearchText;
    /// <summary>
    /// A search filter that can be applied on top of the ThoughtList.
    /// </summary>
    [Parameter]
    public string ExternalSearchText
    {
        get => _externalSearchText;
        set
        {
            // Equal values return early so that re-applying the same parameter does not rebuild
            // the list or re-trigger keyboard selection.
            if (_externalSearchText == value) return;
            _externalSearchText = value;
            if (ThoughtList != null || ThoughtTree != null)
                SetupThoughts();
        }
    }

    /// <summary>
    /// Whether the control shows a check mark beside the thoughts in SelectedThoughtIds.
    /// </summary>
    [Parameter]
    public bool ShowSelected { get; set; }
    /// <summary>
    /// Whether the control shows a dash beside the thoughts in ExcludedThoughtIds.
    /// </summary>
    [Parameter]
    public bool ShowExcluded { get; set; }
    /// <summary>
    /// <para>A HashSet on thought IDs which specifies which thoughts should show a check mark.</para>
    /// <para>The check marks will only be shown, if the ShowSelected parameter was set to true.</para>
    /// </summary>
    [Parameter]
    public HashSet<Guid> SelectedThoughtIds { get; set; }
    /// <summary>
    /// A HashSet on thought IDs which specifies which thoughts should show a dash.
    /// The dashes will only be shown, if the ShowExcluded parameter was set to true.
    /// </summary>
    [Parameter]
    public HashSet<Guid> ExcludedThoughtIds { get; set; }
    
    /// <summary>
    /// The localization string which will be used to conditionally enable the Create New button, or disable it.
    /// </summary>
    [Parameter]
    public string CreateNewLocalizationString { get; set; }
    /// <summary>
    /// <para>The callback that will be fired when the Create New button is clicked with a thought name entered.</para>
    /// <para>It receives the thought name that was entered in the input box.</para>
    /// </summary>
    [Parameter]
    public Func<string, Task> OnCreateNewClickedCallbackAsync { get; set; }
    
    [Parameter]
    public RenderFragment CustomMenuItemFragment { get; set; }

    /// <summary>
    /// A value to indicate if thoughts with links going to them should have the standard right-click behaviors.
    /// E.g. commands and jump-to
    /// </summary>
    [Parameter] public bool AllowRightClick { get; set; } = true;

    /// <summary>
    /// Set label: “There are no thoughts to display.” if no thoughts exist. Hide label if thoughts do exist. 
    /// </summary>
    [Parameter] public bool ShowNoThoughtsToDisplayMessage { get; set; } = true;

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }
    private BrainContext BrainContext => InteractionContext.BrainContext;
    
    [Inject]
    private VenusJS VenusJS { get; set; }
    [Inject]
    private VenusSession VenusSession { get; set; }
    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }

    private DotNetObjectReference<ThoughtListMenu> _objRef;
    private ElementReference _inputBox;
    /// <summary>
    /// The ids are unique per instance so that the JS listeners and focus calls reach this menu
    /// even when several are open.
    /// </summary>
    private string _inputId = $"thoughtListMenuInput_{Guid.NewGuid():N}";
    private string _containerId = $"thoughtListMenu_{Guid.NewGuid():N}";
    private string _searchOrCreateText;
    private List<Tuple<Thought, int>> _indentedThoughts;
    private int _notShownCount;
    private string _createNewPlaceholderTextOverride;
    private List<Guid> _lastRenderedThoughtIds = new List<Guid>();

    /// <summary>
    /// Phone users are not auto-focused, so no on-screen keyboard pops up when the menu opens.
    /// </summary>
    private bool FocusOnInputBox => !VenusSession.IsPhoneUser;

    private string SearchOrCreateText
    {
        get => _searchOrCreateText;
        set
        {
            if (_searchOrCreateText == value) return;
            _searchOrCreateText = value;
            SetupThoughts();
        }
    }

    private IReadOnlyDictionary<string, object> KeyboardSelectableGroupAttributes =>
        new Dictionary<string, object> { { "keyboard-selectable-group", string.Empty } };

    private string InputBoxPlaceholderText
    {
        get
        {
            if (_createNewPlaceholderTextOverride != null)
                return _createNewPlaceholderTextOverride;
            return Localizer["SearchInput.SearchOrCreate"];
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The empty message replaces the whole menu, but only when there is no custom item, no
        // Create New row and no thought left after filtering.
        if (ShowNoThoughtsToDisplayMessage  &&  CustomMenuItemFragment is null  &&  string.IsNullOrEmpty(CreateNewLocalizationString)  &&  _indentedThoughts.Count == 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "role", "none");
            __builder.AddAttribute(2, "class", "flex flex-wrap place-items-start py-1 ml-6 text-sm");
            __builder.AddContent(3, Localizer["ThoughtListMenu.NoThoughtsToDisplay"]);
            __builder.CloseElement(); // div
            return;
        }

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "id", _containerId);
        __builder.AddAttribute(6, "class", "divide-y divide-vapp-border");
        // The Create New row appears only for writers. A custom fragment is shown regardless of
        // write access.
        if (CustomMenuItemFragment is not null  ||  (!string.IsNullOrEmpty(CreateNewLocalizationString)  &&  BrainContext.Brain.AccessContext.CanWrite))
        {
            /* Add Thoughts div at top of menu */
            if (!string.IsNullOrEmpty(CreateNewLocalizationString)  &&  BrainContext.Brain.AccessContext.CanWrite)
            {
                __builder.OpenElement(7, "div");
                __builder.AddAttribute(8, "role", "none");
                /* Input box */
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "cursor-pointer flex place-items-start py-[3px] px-1 text-sm transition ease-out");
                __builder.AddAttribute(11, "role", "menuitem");
                __builder.AddAttribute(12, "tabindex", "-1");
                __builder.AddMarkupContent(13, "<div class=\"w-[10px] mr-1 text-center\"></div>\n                    ");
                __builder.OpenElement(14, "input");
                __builder.AddAttribute(15, "id", _inputId);
                __builder.AddAttribute(16, "class", "text-input h-6 w-60 placeholder:text-vapp-text-dim focus:ring-0 text-sm");
                __builder.AddAttribute(17, "type", "text");
                __builder.AddAttribute(18, "placeholder", InputBoxPlaceholderText);
                __builder.AddAttribute(19, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck
                                          ? "true"
                                          : "false");
                __builder.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDownAsync));
                __builder.AddAttribute(21, "value", BindConverter.FormatValue(SearchOrCreateText));
                __builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, __value => SearchOrCreateText = __value, SearchOrCreateText));
                // This marks "value" as updated by the input binding, so the renderer does not
                // overwrite what the user is typing.
                __builder.SetUpdatesAttributeName("value");
                __builder.AddElementReferenceCapture(23, __value => _inputBox = __value);
                __builder.CloseElement(); // input
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
                __builder.AddMarkupContent(24, "\n            ");
                /* Create New button */
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "role", "none");
                __builder.AddMultipleAttributes(27, KeyboardSelectableGroupAttributes);
                __builder.OpenElement(28, "div");
                __builder.AddAttribute(29, "keyboard-selectable");
                // When text has been typed and nothing matches, the Create New row is highlighted
                // as the obvious action.
                __builder.AddAttribute(30, "class", "cursor-pointer flex place-items-start py-1 px-1 text-sm hover:bg-vapp-btn-hover " + (!string.IsNullOrWhiteSpace(SearchOrCreateText)  &&  _indentedThoughts.Count == 0
                                                        ? "bg-vapp-btn-hover"
                                                        : "") + " transition ease-out");
                __builder.AddAttribute(31, "role", "menuitem");
                __builder.AddAttribute(32, "tabindex", "-1");
                __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewAsync));
                __builder.AddMarkupContent(34, "<div class=\"w-6 mr-1 text-center\"></div>\n                    ");
                __builder.OpenElement(35, "div");
                __builder.AddContent(36, Localizer[CreateNewLocalizationString]);
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
                if (CustomMenuItemFragment is not null)
                {
                    __builder.AddContent(37, CustomMenuItemFragment);
                }
                __builder.CloseElement(); // div
            }
            else if (CustomMenuItemFragment is not null)
            {
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "role", "none");
                __builder.AddContent(40, CustomMenuItemFragment);
                __builder.CloseElement(); // div
            }
        }
        if (_indentedThoughts.Count > 0)
        {
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "role", "none");
            __builder.AddMultipleAttributes(43, KeyboardSelectableGroupAttributes);
            foreach (var indentThoughtTuple in _indentedThoughts)
            {
                __builder.OpenElement(44, "div");
                __builder.AddAttribute(45, "keyboard-selectable");
                __builder.AddAttribute(46, "class", "cursor-pointer px-1 py-1 text-sm hover:bg-vapp-btn-hover transition ease-out");
                __builder.AddAttribute(47, "role", "menuitem");
                __builder.AddAttribute(48, "tabindex", "-1");
                // Stopping the mousedown default keeps the browser from moving focus off the input
                // box when a row is pressed.
                __builder.AddEventPreventDefaultAttribute(49, "onmousedown", true);
                __builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await HandleThoughtClicked(indentThoughtTuple.Item1.Id)));
                // Each tree level indents by 1.25rem on top of a 1.75rem marker column. For
                // example, level 2 gives calc(1.75rem + 2.5rem).
                __builder.AddAttribute(51, "style", "padding-left: calc(1.75rem + " + (indentThoughtTuple.Item2 * 1.25).ToCss() + "rem)");
                __builder.OpenElement(52, "div");
                __builder.AddAttribute(53, "class", "flex place-items-start");
                // The negative margin pulls the marker column back into the left padding, so the
                // check or dash sits left of the indented name.
                __builder.AddAttribute(54, "style", "margin-left: -1.75rem");
                __builder.OpenElement(55, "div");
                __builder.AddAttribute(56, "class", "w-6 mr-1 text-center h-4 flex-shrink-0");
                // SelectedThoughtIds must be non-null whenever ShowSelected is true. The same
                // holds for ExcludedThoughtIds with ShowExcluded. A selected thought shows only
                // the check, never the dash.
                if (ShowSelected  &&  SelectedThoughtIds.Contains(indentThoughtTuple.Item1.Id))
                {
                    __builder.AddMarkupContent(57, "<i class=\"fas fa-fw fa-check\"></i>");
                }
                else if (ShowExcluded  &&  ExcludedThoughtIds.Contains(indentThoughtTuple.Item1.Id))
                {
                    __builder.AddMarkupContent(58, "<i class=\"fas fa-minus\"></i>");
                }
                __builder.CloseElement(); // div
                __builder.AddMarkupContent(59, "\n                        ");
                __builder.OpenElement(60, "div");
                __builder.OpenComponent<ThoughtControl>(61);
                __builder.AddComponentParameter(62, "Thought", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Thought>(indentThoughtTuple.Item1));
                __builder.AddComponentParameter(63, "IsClickable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                __builder.AddComponentParameter(64, "AllowRightClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(AllowRightClick));
                __builder.CloseComponent();
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
            }
            __builder.CloseElement(); // div
            if (_notShownCount > 0)
            {
                __builder.OpenElement(65, "div");
                __builder.AddAttribute(66, "role", "none");
                __builder.OpenElement(67, "div");
                __builder.AddAttribute(68, "class", "ml-8 py-1 text-sm text-vapp-text-primary");
                __builder.AddContent(69, "(");
                // The total is cap plus hidden count. For example, "50 of 73".
                __builder.AddContent(70, Localizer.Format("ThoughtContextMenu.ShowingXofY", MaxDisplayCount, MaxDisplayCount + _notShownCount));
                __builder.AddContent(71, ")");
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
            }
        }
        __builder.CloseElement(); // div
    }

    protected override void OnParametersSet()
    {
        SetupThoughts();
    }

    /// <summary>
    /// This runs on every parameter set and on every change of search text. Both sources are
    /// rebuilt from scratch each time.
    /// </summary>
    private void SetupThoughts()
    {
        _indentedThoughts = new List<Tuple<Thought, int>>();
        _notShownCount = 0;
        if (ThoughtList != null)
        {
            foreach (var thought in ThoughtList)
                AddToList(_indentedThoughts, new Tuple<Thought, int>(thought, 0), false);
        }
        else if (ThoughtTree != null)
        {
            var rootNode = ThoughtTree.RootNode;
            var level = 0;
            foreach (TreeNode<Thought> child in rootNode.Children)
                AddToList(_indentedThoughts, level, child);
        }
        else
        {
            // This throws when neither ThoughtList nor ThoughtTree is set. If both are set,
            // ThoughtList wins.
            throw new Exception("Either ThoughtList or ThoughtTree must be set");
        }

        // Keyboard selection is refreshed only when the ordered list of shown ids changes. This
        // way, re-rendering with the same result keeps the user's current highlight.
        var thoughtIds = _indentedThoughts.Select(t => t.Item1.Id).ToList();
        if (!thoughtIds.SequenceEqual(_lastRenderedThoughtIds))
        {
            _lastRenderedThoughtIds = thoughtIds;
            // This is started without being awaited, because SetupThoughts runs from property
            // setters and OnParametersSet, which cannot await.
            _ = UpdateKeyboardSelectionAsync();
        }
    }

    /// <summary>
    /// Once a node passes the filter it is added without checking its name again. Each child is
    /// then filtered on its own, one indent level deeper.
    /// </summary>
    private bool AddToList(List<Tuple<Thought, int>> list, int level, TreeNode<Thought> node)
    {
        if (IsFiltered(node))
            return false;
        AddToList(list, new Tuple<Thought, int>(node.Item, level), true);
        foreach (var child in node.Children)
            AddToList(list, level + 1, child);
        return true;
    }

    /// <summary>
    /// A negative MaxDisplayCount means no cap. Past the cap, thoughts are only counted, so
    /// _notShownCount holds how many matches were left out. For example, with a cap of 50 and 73
    /// matches, 50 rows are shown and 23 are counted. A cap of zero shows nothing and counts every
    /// match.
    /// </summary>
    private bool AddToList(List<Tuple<Thought, int>> list, Tuple<Thought, int> tuple, bool ignoreFilter)
    {
        if (!ignoreFilter && IsFiltered(tuple.Item1))
            return false;
        // The tree overload reaches this check too, so the cap applies to the total number of rows
        // in tree order, not per level.
        if (MaxDisplayCount < 0 || list.Count < MaxDisplayCount)
        {
            list.Add(tuple);
            return true;
        }
        _notShownCount++;
        return false;
    }

    private bool IsFiltered(Thought thought)
    {
        // Text typed in the input box takes precedence. ExternalSearchText filters only while the
        // input box is empty.
        var searchText = string.IsNullOrEmpty(SearchOrCreateText) ? ExternalSearchText : SearchOrCreateText;
        if (string.IsNullOrEmpty(searchText))
            return false;
        // The match is a case-insensitive substring match, so "ide" matches "Ideas".
        return !thought.Name.Contains(searchText, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// A tree node is kept when its own name matches, when it is a leaf under a matching ancestor,
    /// or when any descendant is kept. This keeps the path down to each match and the whole subtree
    /// under a matching thought visible.
    /// </summary>
    private bool IsFiltered(TreeNode<Thought> node)
    {
        var searchText = string.IsNullOrEmpty(SearchOrCreateText) ? ExternalSearchText : SearchOrCreateText;
        if (string.IsNullOrEmpty(searchText))
            return false;
        if (!IsFiltered(node.Item))
            return false;
        if (node.Children.Count == 0)
        {
            // The walk stops at a parent with no Item, which is taken to be the tree's root above
            // the top-level thoughts.
            for (var parent = node.Parent; parent != null && parent.Item != null; parent = parent.Parent)
            {
                if (!IsFiltered(parent.Item))
                    return false;
            }
            return true;
        }
        foreach (var child in node.Children)
        {
            if (!IsFiltered(child))
                return false;
        }
        return true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            _objRef = DotNetObjectReference.Create(this);

        // The listener is attached after every render, not only the first, with the reference
        // created on first render.
        await VenusJS.VenusUtilsInvokeVoidAsync("addKeyboardNavEventListener", _inputId, _objRef);
        if (!string.IsNullOrEmpty(CreateNewLocalizationString) && FocusOnInputBox)
        {
            if (BrainContext.Brain.AccessContext.CanWrite)
                await VenusJS.DomUtilsInvokeVoidAsync("focusElementById", _inputId, !firstRender);
        }
    }

    private async Task CreateNewAsync()
    {
        // With no name typed, the callback is not fired. The placeholder is changed to prompt for
        // a name instead.
        if (string.IsNullOrEmpty(_searchOrCreateText))
        {
            _createNewPlaceholderTextOverride = Localizer["ThoughtContextMenu.EnterNameHere"];
            return;
        }
        if (OnCreateNewClickedCallbackAsync != null)
            await OnCreateNewClickedCallbackAsync.Invoke(_searchOrCreateText);
        // The backing field is cleared directly, so the setter's list rebuild is not triggered
        // here.
        _searchOrCreateText = null;
    }

    private async Task HandleThoughtClicked(Guid thoughtId)
    {
        if (OnThoughtClickedAsync != null)
            await OnThoughtClickedAsync.Invoke(thoughtId);
    }

    private async Task UpdateKeyboardSelectionAsync()
    {
        // Yielding first lets SetupThoughts return before any JS call is made, so the caller's
        // rendering is not held up by interop.
        await Task.Yield();
        await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
        if (_indentedThoughts.Count == 0)
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("selectFirstElementInGroup", 0, _containerId);
            return;
        }

        var firstVisibleIndex = -1;
        for (var i = 0; i < _indentedThoughts.Count; i++)
        {
            if (!IsFiltered(_indentedThoughts[i].Item1))
            {
                firstVisibleIndex = i;
                break;
            }
        }

        if (firstVisibleIndex >= 0)
        {
            // When the Create New row is rendered, it is the first keyboard-selectable element, so
            // the thought indexes shift by one. For example, the first thought at index 0 becomes
            // element 1. The CanWrite test must stay in step with the render condition.
            var createNewOffset = string.IsNullOrEmpty(CreateNewLocalizationString) || !BrainContext.Brain.AccessContext.CanWrite ? 0 : 1;
            var elementIndex = createNewOffset + firstVisibleIndex;
            await VenusJS.VenusUtilsInvokeVoidAsync("focusKeyboardSelectableElementByIndex", elementIndex, _containerId);
        }
        else
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("selectFirstElementInGroup", 1, _containerId);
        }
    }

    private async Task KeyDownAsync(KeyboardEventArgs args)
    {
        await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
        if (args.Key == "Escape")
        {
            // Escape clears the typed text through the field, not the property, before notifying
            // the owner.
            _searchOrCreateText = "";
            OnEscapeKeyPressed?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await VenusJS.VenusUtilsInvokeVoidAsync("detachKeyboardNavEventListener", _inputId);
        _objRef?.Dispose();
    }
}
