/*
 * Shows the icon area beside a thought in one of three forms. It shows nothing when the thought
 * uses a hero image and ForceShowIcon is off. When an icon image request exists, it shows that
 * image, wrapped in a menu button if the context is writable. For a writable context outside the
 * content area with no icon, it shows a dashed placeholder button. Menu data from the
 * "ThoughtIconMenu" command set is rebuilt when a different EntityContext object arrives or the
 * interaction context raises a cascading state change. Focus changes re-render the component so
 * the placeholder's visibility classes follow the focused area. Event subscriptions made in
 * Initialize are removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Services;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using static VulcanShared.Model.ImageRequestManager;

namespace VulcanShared.Controls;

public class ThoughtIconSection : VenusComponentBase, IDisposable
{
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    [CascadingParameter(Name = "IsInContentArea")] public bool IsInContentArea { get; set; }
    [CascadingParameter(Name = "IsAnyMenuOpen")] public bool IsAnyMenuOpen { get; set; }

    [Parameter] public ContentEntityContext EntityContext { get; set; }

    private bool CanWrite => InteractionContext.CanWrite;
    public Venus.Controls.MenuControl _iconMenuControl;
    private MenuData _menuData;
    private ContentEntityContext _menuEntityContext;
    private bool ShowEditControlsWhenContentAreaFocused;

    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] private VulcanInteractionManager VulcanInteractionManager { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private FocusManager FocusManager { get; set; }
    [Inject] private VulcanConfiguration VC { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A thought that displays its hero image gets no icon here unless ForceShowIcon is set.
        if ((EntityContext?.IsThought ?? false) && EntityContext.ShowHeroImage && !ForceShowIcon)
            return;

        // The image branch needs both ShowImage and a real request id; Guid.Empty means no icon
        // image was requested.
        if ((EntityContext?.ShowImage ?? false) && EntityContext.IconImageRequestId != Guid.Empty)
        {
            // For example, a ResourcePrefix of "/r" and request id g give "/r/image-request/g/"
            // followed by the SMALL_ICON_SIZE value.
            var iconSource = $"{VC.ResourcePrefix}/image-request/{EntityContext.IconImageRequestId}/{IconImageSize}";

            // Each of the three branches uses its own range of sequence numbers (0–13, 14–31,
            // 32–40), so the renderer's diffing never mistakes one layout for another.
            if (CanWrite)
            {
                builder.OpenComponent<Venus.Controls.MenuControl>(14);
                builder.AddComponentParameter(15, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, OnMenuToggledCallback));
                builder.AddAttribute(16, "ButtonFragment", (RenderFragment)(button =>
                {
                    button.OpenComponent<HintDecorator>(17);
                    button.AddComponentParameter(18, "Text", Localizer["BrainPage.IconActions"]);
                    button.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenElement(20, "div");
                        content.AddAttribute(21, "class", "flex-shrink-0 mr-2");
                        content.AddAttribute(22, "style", "width: 2.5rem;");
                        content.OpenElement(23, "img");
                        content.AddAttribute(24, "class", "cursor-pointer");
                        content.AddAttribute(25, "style", "width: 2.5rem; height: 2.5rem; object-fit: contain;");
                        content.AddAttribute(26, "src", iconSource);
                        content.CloseElement();
                        content.CloseElement();
                    }));
                    button.CloseComponent();
                }));
                builder.AddAttribute(27, "MenuFragment", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MenuListControl>(28);
                    menu.AddComponentParameter(29, "MenuData", _menuData);
                    menu.AddComponentParameter(30, "OnMenuItemClickedAsync", (Func<string, Task>)HideMenu);
                    menu.CloseComponent();
                }));
                builder.AddComponentReferenceCapture(31, value => _iconMenuControl = (Venus.Controls.MenuControl)value);
                builder.CloseComponent();
                // The early return keeps the read-only image and the placeholder branch from also
                // rendering.
                return;
            }

            // Read-only users see the same image inside a hint, without the pointer cursor and
            // without a menu.
            builder.OpenComponent<HintDecorator>(32);
            builder.AddComponentParameter(33, "Text", Localizer["BrainPage.IconActions"]);
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(35, "div");
                content.AddAttribute(36, "class", "flex-shrink-0 mr-2");
                content.AddAttribute(37, "style", "width: 2.5rem;");
                content.OpenElement(38, "img");
                content.AddAttribute(39, "style", "width: 2.5rem; height: 2.5rem; object-fit: contain;");
                content.AddAttribute(40, "src", iconSource);
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
            return;
        }

        // The placeholder is offered only to writers and only outside the content area.
        if (!CanWrite || IsInContentArea)
            return;

        builder.OpenElement(0, "div");
        // Because this branch runs only when IsInContentArea is false, AlwaysShowEditControls is
        // true here and the class string becomes just " mr-2".
        builder.AddAttribute(1, "class", EditControlVisibilityClasses + " mr-2");
        builder.OpenComponent<Venus.Controls.MenuControl>(2);
        builder.AddComponentParameter(3, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, OnMenuToggledCallback));
        builder.AddAttribute(4, "ButtonFragment", (RenderFragment)(button =>
        {
            button.OpenComponent<HintDecorator>(5);
            button.AddComponentParameter(6, "Text", Localizer["BrainPage.IconActions"]);
            button.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(8, "<div id=\"thought-icon-picker\" class=\"cursor-pointer flex-shrink-0 hover:bg-vusr-btn-hover border border-dashed border-vusr-border rounded transition ease-out duration-150\" style=\"width: 2.5rem; height: 2.5rem; display: flex; align-items: center; justify-content: center;\"><i class=\"fas fa-image text-vusr-text-primary\" style=\"font-size: 0.875rem;\"></i></div>");
            }));
            button.CloseComponent();
        }));
        builder.AddAttribute(9, "MenuFragment", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MenuListControl>(10);
            menu.AddComponentParameter(11, "MenuData", _menuData);
            menu.AddComponentParameter(12, "OnMenuItemClickedAsync", (Func<string, Task>)HideMenu);
            menu.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(13, value => _iconMenuControl = (Venus.Controls.MenuControl)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void Initialize()
    {
        // Both subscriptions are undone in Dispose; without that, the long-lived FocusManager and
        // interaction context would keep calling into a removed component.
        FocusManager.OnFocusChanged += FocusManagerOnFocusChanged;

        // Subscribe to cascading state changes to update menu when backing data changes
        InteractionContext.CascadingStateChange += CascadingStateChangeHandler;

        SetupMenu();
        // Schedules a render on the component's dispatcher after the menu data exists.
        InvokeAsync(StateHasChanged);
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Compares by reference, so a new context object triggers a rebuild while changes inside
        // the same object rely on CascadingStateChange instead.
        if (!ReferenceEquals(EntityContext, _menuEntityContext))
            SetupMenu();
    }

    private void SetupMenu()
    {
        // The context is recorded before the null check, so a context without a thought is not
        // retried on every parameter update.
        _menuEntityContext = EntityContext;
        if (EntityContext?.Thought == null)
        {
            // Without a thought there is no menu, and the menu lists receive null MenuData.
            _menuData?.Dispose();
            _menuData = null;
            return;
        }

        VulcanInteractionManager.Initialize(InteractionContext, EntityContext?.Thought);

        // Dispose current MenuData and create a new one
        _menuData?.Dispose();
        _menuData = VulcanCommandManager.GetMenuData("ThoughtIconMenu", VulcanInteractionManager);
    }

    private Task HideMenu(string commandId)
    {
        _iconMenuControl.HideMenu();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        FocusManager.OnFocusChanged -= FocusManagerOnFocusChanged;
        InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
        _menuData?.Dispose();
    }

    /// <summary>
    /// The focus details are ignored; only a re-render is needed so EditControlVisibilityClasses is
    /// recomputed.
    /// </summary>
    private Task FocusManagerOnFocusChanged(Venus.Model.FocusedArea focusedArea, bool autoFocusEditor,
        bool scrollIntoView)
    {
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }

    private void CascadingStateChangeHandler(object source, EventArgs args)
    {
        // Re-setup menu when backing data changes
        SetupMenu();
        // The menu is rebuilt before re-rendering, so the menu lists receive the new MenuData.
        StateHasChanged();
    }

    private bool IsContentAreaFocused => FocusManager.FocusedArea is Venus.Model.FocusedArea.ContentAreaNotes or Venus.Model.FocusedArea.ContentAreaProperties;
    /// <summary>
    /// True when the user setting asks for it, for phone users, or whenever the control is outside
    /// the content area.
    /// </summary>
    private bool AlwaysShowEditControls =>
        ClientInfo.UserSettings.AlwaysShowEditControls || VenusSession.IsPhoneUser || !IsInContentArea;

    /// <summary>
    /// Previews the thought's own icon attachment if it has one. Otherwise it walks up the type
    /// chain until an icon is found or a type has no TypeId. For example, if a thought of type A
    /// has no icon and A's type B has one, A is checked first, the type tree gives B, and B's icon
    /// is previewed.
    /// </summary>
    private async Task ShowIconImageAsync()
    {
        if (EntityContext?.Thought == null) return;

        if (EntityContext.IconAttachment is not null)
        {
            await InteractionContext.PreviewAttachmentInContentArea(EntityContext.IconAttachment);
            return;
        }

        // Walk up the type chain: check the thought's own TypeId, then each ancestor type's icon.
        Guid? typeId = EntityContext.Thought.TypeId;
        while (typeId.HasValue)
        {
            var iconAttachment = await InteractionContext.BrainContext.GetThoughtIconAttachmentAsync(typeId.Value);
            if (iconAttachment is not null)
            {
                await InteractionContext.PreviewAttachmentInContentArea(iconAttachment);
                break;
            }

            // The type tree is fetched again on each step of the walk.
            var typeTree = await InteractionContext.BrainContext.GetThoughtTypeTreeAsync();
            typeId = ((ItemTree<Thought>)typeTree).GetItem(typeId.Value).TypeId;
        }
    }


    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which keeps IconContainerId unique per
    /// instance.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    private string IconContainerId => $"thought-icon-container-{_instanceId}";
    /// <summary>
    /// SMALL_ICON_SIZE comes from the static import of ImageRequestManager.
    /// </summary>
    private int IconImageSize => SMALL_ICON_SIZE;

    private string EditControlVisibilityClasses
    {
        get
        {
            // An empty string leaves the controls always visible.
            if (VenusSession.IsPhoneUser || AlwaysShowEditControls || IsAnyMenuOpen)
                return "";

            if (IsContentAreaFocused && ShowEditControlsWhenContentAreaFocused)
                return "transition-opacity duration-150 ease-out opacity-100";

            // Otherwise the controls stay invisible and unclickable until the pointer hovers the
            // enclosing group named "tpd".
            return "transition-opacity duration-150 ease-out opacity-0 pointer-events-none group-hover/tpd:opacity-100 group-hover/tpd:pointer-events-auto";
        }
    }

    /// <summary>
    /// Overrides the hero-image check at the top of BuildRenderTree, so the icon is shown even when
    /// a hero image is displayed.
    /// </summary>
    [Parameter] public bool ForceShowIcon { get; set; }
    [Parameter] public bool HasIcon { get; set; }
    /// <summary>
    /// The id of the HTML element that contains the thought name. 
    /// </summary>
    [Parameter] public string NameFieldId { get; set; }
    
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }
}
