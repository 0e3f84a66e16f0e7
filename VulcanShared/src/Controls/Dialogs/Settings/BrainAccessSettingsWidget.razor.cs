/*
 * Blazor settings panel for viewing and editing who can reach a brain and how visible it is, with
 * the edits saved in the background. SetupAsync loads the web link, embed code, visibility and
 * accessor list. It splits the accessors into users with access and organization users without it,
 * then snapshots that starting state. Checkbox, menu and invite handlers change only the in-memory
 * lists, and HasUnsavedChanges compares them with the snapshot to enable Save and Discard. Save
 * goes through HandleSaveButtonPressedAsync, which may open a guard dialog before SaveChangesAsync
 * sends everything; Discard reruns SetupAsync. A brain that exists only locally gets an upload
 * message and sync button instead of the editor.
 */
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using Plugin.StoreReview;
using Venus.Controls;
using Venus.Controls.Dialogs;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using VulcanShared.Model;
using VulcanShared.Services;
using WelreLio.Sys;
using Venus.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The ISettingsWidget members HasUnsavedChanges, HandleSaveChangesAsync and
/// HandleDiscardChangesAsync run the same paths as the panel's own Save and Discard buttons. All
/// markup is emitted by the hand-written BuildRenderTree below rather than by a template.
/// </summary>
public class BrainAccessSettingsWidget : ComponentBase, ISettingsWidget
{
    /// <summary>
    /// The logger name is the dotted namespace path plus the class name, built from nameof parts so
    /// each segment follows a rename of the matching identifier.
    /// </summary>
    private static readonly ILogger logger =
        LogManager.GetLogger(nameof(VulcanShared) + "." + nameof(Controls) + "." + nameof(Dialogs) + "." + nameof(Settings) + "." + nameof(BrainAccessSettingsWidget));
    
    /// <summary>
    /// Filled by reference capture in BuildRenderTree, so it is null until the first render. Its
    /// submit runs SaveChangesAsync.
    /// </summary>
    private BaseDialog                       _confirmSelfRemovalDialog;
    /// <summary>
    /// Also captured during render. This dialog only informs; it has a cancel button and no submit.
    /// </summary>
    private BaseDialog                       _allAdminsRemovedDialog;
    private MenuControl                      _addUserFromOrganizationMenuControl;
    /// <summary>
    /// Every per-user access MenuControl captured through MenuControlRefs. Entries are only
    /// appended in this class, so ChangeUserAccess hides each menu captured so far.
    /// </summary>
    private List<MenuControl>                _userAccessDropdowns = new();
    /// <summary>
    /// Full accessor list from the backend, including organization users whose AccessType is
    /// NoValue. This list, with its in-place AccessType edits and any invited entries, is what
    /// SaveChangesAsync sends.
    /// </summary>
    private List<BrainAccessor>              _brainAccessors;
    /// <summary>
    /// Users shown in the access list. It holds the same object references as _brainAccessors, so
    /// an edit made through either list changes the same accessor.
    /// </summary>
    private List<BrainAccessor>              _usersWithAccess;
    /// <summary>
    /// Organization users that are not groups and have NoValue access, offered by the add-user
    /// menu. The list is sorted by name at setup only.
    /// </summary>
    private List<BrainAccessor>              _otherUsers;
    /// <summary>
    /// Entry whose AccessorId equals ActionBrain.UserId. HandleSaveButtonPressedAsync inspects it
    /// before saving; it is null when no entry matches.
    /// </summary>
    private BrainAccessor                    _currentBrainAccessor;
    /// <summary>
    /// Shows the Copy text, or Copied for two seconds after a click.
    /// </summary>
    private string                           _copyWebLinkButtonLabel;
    private string                           _copyEmbedCodeButtonLabel;
    private string                           _brainWebLink;
    private string                           _embedCode;
    private string                           _inviteUserViaEmailText;
    /// <summary>
    /// Drives only the Invite button's disabled styling. It starts false, and InviteUserViaEmail
    /// re-validates the address whatever its value.
    /// </summary>
    private bool                             _disableInviteButton;
    /// <summary>
    /// True only on the Deku backend for a brain whose status is Local; it switches the body to the
    /// upload message.
    /// </summary>
    private bool                             _isLocalOnlyBrain;
    /// <summary>
    /// Visibility as loaded, or as last saved. SaveChangesAsync reindexes only when the new
    /// visibility differs from it.
    /// </summary>
    private BrainVisibility                  _initialBrainVisibility;
    /// <summary>
    /// Independent copies of the accessors, taken at setup and after each save; HasUnsavedChanges
    /// compares them with _brainAccessors.
    /// </summary>
    private List<BrainAccessor>?             _initialBrainAccessors;
    /// <summary>
    /// Checkbox states at load or last save, compared with the live flags by HasUnsavedChanges.
    /// </summary>
    private bool                             _initialIsBrainDiscoverable;
    private bool                             _initialIsBrainUnlisted;
    private bool                             _isBrainDiscoverable;
    private bool                             _isBrainUnlisted;

    [Inject]
    protected IDekuWidgetProvider DekuWidgetProvider { get; set; }
    [Inject]
    protected BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject]
    protected CloudConfiguration CloudConfiguration { get; set; }
    [Inject]
    protected ShortUseBrainContextCache ShortUseBrainContextCache { get; set; }
    [Inject]
    protected NavigationManager NavigationManager { get; set; }
    [Inject]
    protected IJSRuntime JS { get; set; }
    [Inject]
    protected IDependencyResolver DependencyResolver { get; set; }
    [Inject] 
    protected ILocalizer Localizer { get; set; }
    [Inject] 
    protected BrainProvider BrainProvider { get; set; }
    [Inject] 
    protected VulcanClientInfo ClientInfo { get; set; }
    /// <summary>
    /// Awaited after every save when set, letting the parent reload its view.
    /// </summary>
    [Parameter] 
    public Func<Task>? OnRefreshPage { get; set; }
    /// <summary>
    /// The brain being edited. Its AccessContext decides admin rights, and its Id, UserId, status
    /// and visibility feed setup and saving.
    /// </summary>
    [CascadingParameter]
    public ExtendedBrainInfo? ActionBrain { get; set; }
    
    /// <summary>
    /// Setter-only target for reference captures: assigning a captured menu appends it to
    /// _userAccessDropdowns instead of replacing a single field.
    /// </summary>
    private MenuControl MenuControlRefs
    {
        set => _userAccessDropdowns.Add(value);
    }

    /// <summary>
    /// Any access level at or above Admin in AccessType's ordering counts. With no brain it returns
    /// false, which dims or disables every editing control.
    /// </summary>
    private bool IsCurrentUserAdmin
    {
        get
        {
            if (ActionBrain == null)
                return false;
            return ActionBrain.AccessContext.AccessType >= AccessType.Admin;
        }
    }

    /// <summary>
    /// Discoverable and unlisted exclude each other. Setting one true clears the other, while
    /// setting either false leaves the other as it was, so both false means private. Example: with
    /// unlisted on, checking public gives discoverable true and unlisted false.
    /// </summary>
    private bool IsBrainDiscoverable
    {
        get => _isBrainDiscoverable;
        set
        {
            _isBrainDiscoverable = value;
            if (value)
                _isBrainUnlisted = false;
        }
    }

    /// <summary>
    /// Mirror of IsBrainDiscoverable: turning unlisted on forces discoverable off, and turning it
    /// off changes nothing else.
    /// </summary>
    private bool IsBrainUnlisted
    {
        get => _isBrainUnlisted;
        set
        {
            _isBrainUnlisted = value;
            if (value)
                _isBrainDiscoverable = false;
        }
    }

    /// <summary>
    /// Unlisted is tested before discoverable. Because the setters never leave both flags true, the
    /// three texts cover unlisted, private (both false) and public.
    /// </summary>
    private string BrainAccessDescription =>
        IsBrainUnlisted
            ? Localizer["BrainAccessSettingsWidget.UnlistedAccessDescription"]
            : !IsBrainDiscoverable
                ? Localizer["BrainAccessSettingsWidget.NoPublicAccessDescription"]
                : Localizer["BrainAccessSettingsWidget.PublicAccessDescription"];
    
    /// <summary>
    /// Reports true as soon as one difference is found, checking flags, then list size, then each
    /// entry by AccessorId in both directions. Example: snapshot [A:Reader, B:Writer] against
    /// current [A:Reader, C:Reader] has equal counts, but C is absent from the snapshot, so the
    /// result is true.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get
        {
            // The visibility flags are compared first because they need neither list.
            if (_initialIsBrainDiscoverable != _isBrainDiscoverable || _initialIsBrainUnlisted != _isBrainUnlisted)
                return true;

            // Without a list on one side, only the flags can signal a change.
            if (_initialBrainAccessors == null || _brainAccessors == null)
                return false;

            // A size difference is enough; an email invite for an unknown address appends an entry
            // and lands here.
            if (_initialBrainAccessors.Count != _brainAccessors.Count)
                return true;

            // Matching is by AccessorId rather than by reference because the snapshot holds
            // separate copies. Example: snapshot A:Reader against current A:Writer returns true at
            // the type check.
            foreach (BrainAccessor accessor in _brainAccessors)
            {
                var initialAccessor = _initialBrainAccessors.FirstOrDefault(a => a.AccessorId == accessor.AccessorId);
                if (initialAccessor == null)
                    return true;

                if (initialAccessor.AccessType != accessor.AccessType)
                    return true;
            }
            
            // Reverse pass that finds snapshot entries whose AccessorId no longer appears in the
            // current list.
            foreach (BrainAccessor initialAccessor in _initialBrainAccessors)
            {
                var accessor = _brainAccessors.FirstOrDefault(a => a.AccessorId == initialAccessor.AccessorId);
                if (accessor == null)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Empty string when no brain is set.
    /// </summary>
    public string ActionBrainName => ActionBrain != null ? ActionBrain.Name : "";

    /// <summary>
    /// Sequence numbers are fixed per source position and reused on each loop pass; Blazor's diff
    /// matches frames between renders by them, so every site keeps its own constant. Both dialogs
    /// are always emitted. The body then shows either the local-only message or the full access
    /// editor.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The confirmation's submit calls SaveChangesAsync directly, so confirming skips the
        // guards in HandleSaveButtonPressedAsync.
        builder.OpenComponent<BaseDialog>(0);
        builder.AddAttribute(1, "Title", Localizer["ConfirmRemoveSelfDialog.Title"]);
        builder.AddAttribute(2, "ShowSubmitButton", true);
        builder.AddAttribute(3, "ShowCancelButton", true);
        builder.AddAttribute(4, "OnSubmitAsync", new Func<Task<bool>>(SaveChangesAsync));
        builder.AddAttribute(5, "OnCancel", new Action(OnCancelSelfRemoval));
        builder.AddAttribute(6, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true });
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenElement(8, "div");
            childBuilder.AddAttribute(9, "class", "w-96");
            childBuilder.AddContent(10, Localizer["ConfirmRemoveSelfDialog.Description"]);
            childBuilder.CloseElement();
        }));
        // The captured reference lets HandleSaveButtonPressedAsync show this dialog and
        // SaveChangesAsync hide it.
        builder.AddComponentReferenceCapture(11, value => _confirmSelfRemovalDialog = (BaseDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n\n");

        // This notice has no submit button, so the user can only cancel and restore an admin
        // before saving again.
        builder.OpenComponent<BaseDialog>(13);
        builder.AddAttribute(14, "Title", Localizer["AllAdminsRemovedDialog.Title"]);
        builder.AddAttribute(15, "ShowCancelButton", true);
        builder.AddAttribute(16, "OnCancel", new Action(OnCancelRemoveAllAdmins));
        builder.AddAttribute(17, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true });
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenElement(19, "div");
            childBuilder.AddAttribute(20, "class", "w-96");
            childBuilder.AddContent(21, Localizer["AllAdminsRemovedDialog.Description"]);
            childBuilder.CloseElement();
        }));
        builder.AddComponentReferenceCapture(22, value => _allAdminsRemovedDialog = (BaseDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\n\n");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "dialog-contents mb-4");
        // For a local-only brain, the body is just the upload text and the sync button from
        // DekuWidgetProvider.
        if (_isLocalOnlyBrain)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "flex flex-col gap-4 py-8 max-w-[30rem] mx-auto");
            builder.OpenElement(28, "div");
            builder.AddContent(29, Localizer["SharedPage.LocalBrainUploadMessage"]);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");
            builder.AddContent(31, DekuWidgetProvider.GetSyncButton(ActionBrain, true));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "flex flex-col gap-x-4 gap-y-2");

            // Web link
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "inline-flex flex-row py-1 gap-4");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "flex whitespace-nowrap items-center");
            builder.AddContent(38, Localizer["BrainAccessSettingsWidget.WebLink"]);
            builder.AddContent(39, ":");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n            ");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "spellcheck", "false");
            builder.AddAttribute(43, "class", "text-input grow h-8 rounded-md text-sm");
            builder.AddAttribute(44, "type", "text");
            // The field is readonly, so users can select and copy the link but not edit it; the
            // binder only keeps the value attribute bound to _brainWebLink.
            builder.AddAttribute(45, "readonly");
            builder.AddAttribute(46, "value", BindConverter.FormatValue(_brainWebLink));
            builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _brainWebLink = value, _brainWebLink));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n            ");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "flex items-center justify-center btn-quiet text-sm w-24");
            // Copies whatever the link field currently holds. The label change it triggers is per
            // item, so the embed button keeps its own label.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyTextItem(_brainWebLink, CopiedItemType.BrainWebLink)));
            builder.AddContent(52, _copyWebLinkButtonLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n\n        ");

            // Embed code
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "inline-flex flex-row py-1 gap-4");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "flex whitespace-nowrap items-center");
            builder.AddContent(58, Localizer["BrainAccessSettingsWidget.EmbedCode"]);
            builder.AddContent(59, ":");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n            ");
            builder.OpenElement(61, "input");
            builder.AddAttribute(62, "spellcheck", "false");
            builder.AddAttribute(63, "class", "text-input grow h-8 rounded-md text-sm");
            builder.AddAttribute(64, "type", "text");
            builder.AddAttribute(65, "readonly");
            builder.AddAttribute(66, "value", BindConverter.FormatValue(_embedCode));
            builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _embedCode = value, _embedCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n            ");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "flex items-center justify-center btn-quiet text-sm w-24");
            // Copies the iframe snippet built in SetupAsync.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyTextItem(_embedCode, CopiedItemType.EmbedCode)));
            builder.AddContent(72, _copyEmbedCodeButtonLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n        \n        ");

            // Visibility checkboxes
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "inline-flex flex-row py-1 gap-8");
            builder.OpenElement(76, "label");
            builder.AddAttribute(77, "class", "radio-check-label");
            builder.OpenElement(78, "input");
            builder.AddAttribute(79, "type", "checkbox");
            // Non-admins get dimmed, disabled checkboxes, so only admins can reach the visibility
            // setters.
            builder.AddAttribute(80, "class", "checkbox " + (!IsCurrentUserAdmin ? "brightness-50" : ""));
            builder.AddAttribute(81, "disabled", !IsCurrentUserAdmin);
            builder.AddAttribute(82, "checked", BindConverter.FormatValue(IsBrainUnlisted));
            // Binding goes through the IsBrainUnlisted setter, not the field, so checking this box
            // unchecks public access on the next render.
            builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => IsBrainUnlisted = value, IsBrainUnlisted));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(84, Localizer["BrainAccessSettingsWidget.AllowUnlistedAccess"]);
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n            ");
            builder.OpenElement(86, "label");
            builder.AddAttribute(87, "class", "radio-check-label");
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "type", "checkbox");
            builder.AddAttribute(90, "class", "checkbox " + (!IsCurrentUserAdmin ? "brightness-50" : ""));
            builder.AddAttribute(91, "disabled", !IsCurrentUserAdmin);
            builder.AddAttribute(92, "checked", BindConverter.FormatValue(IsBrainDiscoverable));
            // Same binding through the IsBrainDiscoverable setter, which clears unlisted when
            // checked.
            builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => IsBrainDiscoverable = value, IsBrainDiscoverable));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(94, Localizer["BrainAccessSettingsWidget.AllowPublicAccess"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n        \n        ");

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "inline-flex flex-row py-1 gap-8");
            builder.OpenElement(98, "label");
            builder.AddAttribute(99, "class", "max-w-[30rem] mx-auto");
            // Re-evaluated on every render, so the text follows the checkboxes immediately.
            builder.AddContent(100, BrainAccessDescription);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n        \n        ");

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "inline-flex flex-row py-1 gap-8");
            builder.OpenElement(104, "label");
            builder.AddAttribute(105, "class", "text-base font-bold mx-auto");
            builder.AddContent(106, Localizer["BrainAccessSettingsWidget.UserAccess"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(107, "\n        \n        ");

            // Users with access
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "inline-flex flex-row py-1 gap-8");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "bg-vapp-surface-2 border rounded-md border-vapp-border w-full h-48 overflow-auto");
            // The guard tests _brainAccessors while the loop walks _usersWithAccess, which setup
            // derives from that same list.
            if (_brainAccessors != null && _brainAccessors.Any())
            {
                foreach (var accessor in _usersWithAccess)
                {
                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", "flex flex-row max-w-[30rem] py-1");
                    builder.OpenElement(114, "div");
                    builder.AddAttribute(115, "class", "flex-none");
                    // Three cases per row: an admin gets the full level menu, the signed-in user
                    // without admin rights gets a Remove-only menu for their own row, and every
                    // other row shows a fixed label.
                    if (IsCurrentUserAdmin)
                    {
                        builder.OpenComponent<MenuControl>(116);
                        builder.AddAttribute(117, "ButtonFragment", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.OpenElement(118, "div");
                            buttonBuilder.AddAttribute(119, "class", "ml-1");
                            buttonBuilder.OpenComponent<SelectDropDownButton>(120);
                            buttonBuilder.AddAttribute(121, "Class", "py-0.5");
                            // The cast converts AccessType to the dropdown enum by underlying
                            // number, so the label shown depends on both enums sharing numbering.
                            buttonBuilder.AddAttribute(122, "ButtonText", GetUserAccessButtonText((UserAccessDropdownOptions)accessor.AccessType));
                            buttonBuilder.CloseComponent();
                            buttonBuilder.CloseElement();
                        }));
                        builder.AddAttribute(123, "MenuFragment", (RenderFragment)(menuBuilder =>
                        {
                            menuBuilder.OpenElement(124, "div");
                            menuBuilder.AddAttribute(125, "class", "w-[100px] ml-1 popup-window divide-y divide-vapp-border focus:outline-none overflow-y-auto max-h-[14rem]");
                            menuBuilder.OpenElement(126, "div");
                            menuBuilder.AddAttribute(127, "class");
                            menuBuilder.AddAttribute(128, "role", "none");
                            // Enum.GetValues returns the options in numeric order, giving Remove,
                            // Reader, Writer, Admin. Each iteration's lambda captures its own
                            // userAccessType and accessor.
                            foreach (var userAccessType in Enum.GetValues<UserAccessDropdownOptions>())
                            {
                                menuBuilder.OpenElement(129, "div");
                                menuBuilder.AddAttribute(130, "class", "cursor-pointer block text-center text-sm py-1 hover:bg-vapp-btn-hover");
                                menuBuilder.AddAttribute(131, "role", "menuitem");
                                menuBuilder.AddAttribute(132, "tabindex", "-1");
                                menuBuilder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeUserAccess(userAccessType, accessor)));
                                menuBuilder.AddContent(134, GetUserAccessButtonText(userAccessType));
                                menuBuilder.CloseElement();
                            }
                            menuBuilder.CloseElement();
                            menuBuilder.CloseElement();
                        }));
                        // Every render appends this menu to _userAccessDropdowns through the
                        // setter-only property.
                        builder.AddComponentReferenceCapture(135, value => MenuControlRefs = (MenuControl)value);
                        builder.CloseComponent();
                    }
                    else if (accessor.AccessorId == ClientInfo.UserId)
                    {
                        builder.OpenComponent<MenuControl>(136);
                        builder.AddAttribute(137, "ButtonFragment", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.OpenElement(138, "div");
                            buttonBuilder.AddAttribute(139, "class", "ml-1");
                            buttonBuilder.OpenComponent<SelectDropDownButton>(140);
                            buttonBuilder.AddAttribute(141, "Class", "py-0.5");
                            buttonBuilder.AddAttribute(142, "ButtonText", GetUserAccessButtonText((UserAccessDropdownOptions)accessor.AccessType));
                            buttonBuilder.CloseComponent();
                            buttonBuilder.CloseElement();
                        }));
                        builder.AddAttribute(143, "MenuFragment", (RenderFragment)(menuBuilder =>
                        {
                            menuBuilder.OpenElement(144, "div");
                            menuBuilder.AddAttribute(145, "class", "w-[100px] ml-1 popup-window divide-y divide-vapp-border focus:outline-none overflow-y-auto max-h-[14rem]");
                            menuBuilder.OpenElement(146, "div");
                            menuBuilder.AddAttribute(147, "class");
                            menuBuilder.AddAttribute(148, "role", "none");
                            menuBuilder.OpenElement(149, "div");
                            menuBuilder.AddAttribute(150, "class", "cursor-pointer block text-center text-sm py-1 hover:bg-vapp-btn-hover");
                            menuBuilder.AddAttribute(151, "role", "menuitem");
                            menuBuilder.AddAttribute(152, "tabindex", "-1");
                            // Only Remove is offered here, so a non-admin cannot raise their own
                            // level.
                            menuBuilder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeUserAccess(UserAccessDropdownOptions.Remove, accessor)));
                            menuBuilder.AddContent(154, GetUserAccessButtonText(UserAccessDropdownOptions.Remove));
                            menuBuilder.CloseElement();
                            menuBuilder.CloseElement();
                            menuBuilder.CloseElement();
                        }));
                        builder.AddComponentReferenceCapture(155, value => MenuControlRefs = (MenuControl)value);
                        builder.CloseComponent();
                    }
                    else
                    {
                        builder.OpenElement(156, "div");
                        builder.AddAttribute(157, "class", "w-[100px] ml-1 px-2 border rounded-md border-vapp-border text-vapp-text-muted text-center select-none cursor-not-allowed");
                        builder.AddContent(158, GetUserAccessButtonText((UserAccessDropdownOptions)accessor.AccessType));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(159, "\n                            ");
                    builder.OpenElement(160, "div");
                    builder.AddAttribute(161, "class", "flex-grow ml-2 overflow-hidden text-ellipsis");
                    // The hover title shows the name while the row text shows the email, followed
                    // by a localized pending marker for invited users.
                    builder.AddAttribute(162, "title", accessor.Name);
                    builder.AddContent(163, accessor.EmailAddress);
                    builder.AddContent(164, " ");
                    builder.AddContent(165, accessor.IsPending ? $"({Localizer["BrainAccessSettingsWidget.Pending"]})" : "");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(166, "\n        \n        ");

            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "inline-flex flex-row py-1 gap-8");
            builder.OpenElement(169, "label");
            builder.AddAttribute(170, "class", "max-w-[30rem] mx-auto");
            builder.AddContent(171, Localizer["BrainAccessSettingsWidget.UserListDescription"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(172, "\n        \n        ");

            // Add user from organization
            builder.OpenElement(173, "div");
            // Non-admins are blocked twice: pointer events are off and the menu is disabled. The
            // menu is also disabled when no organization users remain to add.
            builder.AddAttribute(174, "class", "inline-flex flex-row py-1 gap-8 " + (!IsCurrentUserAdmin ? "pointer-events-none" : ""));
            builder.OpenComponent<MenuControl>(175);
            builder.AddAttribute(176, "DisableMenu", _otherUsers == null || !_otherUsers.Any() || !IsCurrentUserAdmin);
            builder.AddAttribute(177, "ButtonFragment", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.OpenElement(178, "div");
                buttonBuilder.AddAttribute(179, "class");
                buttonBuilder.OpenComponent<SelectDropDownButton>(180);
                buttonBuilder.AddAttribute(181, "Class", "py-1");
                buttonBuilder.AddAttribute(182, "ButtonText", Localizer["BrainAccessSettingsWidget.AddUserFromOrganization"]);
                buttonBuilder.CloseComponent();
                buttonBuilder.CloseElement();
            }));
            builder.AddAttribute(183, "MenuFragment", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenElement(184, "div");
                menuBuilder.AddAttribute(185, "class", "w-max sm:max-w-sm md:max-w-md lg:max-w-lg ml-[1px] py-1 popup-window divide-y divide-vapp-border focus:outline-none overflow-y-auto max-h-[12rem]");
                menuBuilder.OpenElement(186, "div");
                menuBuilder.AddAttribute(187, "class", "py-1");
                menuBuilder.AddAttribute(188, "role", "none");
                // Built from the current _otherUsers each time the menu renders, so users already
                // added drop out. Each choice grants Reader.
                foreach (var accessor in _otherUsers)
                {
                    menuBuilder.OpenElement(189, "div");
                    menuBuilder.AddAttribute(190, "class", "cursor-pointer block px-4 py-2 text-sm hover:bg-vapp-btn-hover transition ease-out");
                    menuBuilder.AddAttribute(191, "role", "menuitem");
                    menuBuilder.AddAttribute(192, "tabindex", "-1");
                    menuBuilder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddUserFromOrganization(accessor, AccessType.Reader)));
                    menuBuilder.AddContent(194, $"{accessor.Name} ({accessor.EmailAddress})");
                    menuBuilder.CloseElement();
                }
                menuBuilder.CloseElement();
                menuBuilder.CloseElement();
            }));
            builder.AddComponentReferenceCapture(195, value => _addUserFromOrganizationMenuControl = (MenuControl)value);
            builder.CloseComponent();
            builder.CloseElement();

            // Invite user via email
            if (CloudConfiguration.EnableCreateAccountOnLoginPage)
            {
                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "class", "inline-flex flex-row py-1 gap-8 gap-x-2");
                builder.OpenElement(198, "input");
                builder.AddAttribute(199, "spellcheck", "false");
                builder.AddAttribute(200, "autocapitalize", "off");
                builder.AddAttribute(201, "autocorrect", "off");
                builder.AddAttribute(202, "class", "text-input grow h-8 rounded-md text-sm " + (!IsCurrentUserAdmin ? "disabled" : ""));
                builder.AddAttribute(203, "type", "email");
                builder.AddAttribute(204, "inputmode", "email");
                builder.AddAttribute(205, "placeholder", Localizer["BrainAccessSettingsWidget.AddUserViaEmail"]);
                // oninput validates on every keystroke and updates the Invite button, while the
                // onchange binder also writes the same field when the input loses focus.
                builder.AddAttribute(206, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChangeInviteUserViaEmailText));
                // Pressing Enter invites without clicking; InviteUserViaEmail repeats the
                // validation.
                builder.AddAttribute(207, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownInviteUserViaEmailText));
                builder.AddAttribute(208, "disabled", !IsCurrentUserAdmin);
                builder.AddAttribute(209, "value", BindConverter.FormatValue(_inviteUserViaEmailText));
                builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _inviteUserViaEmailText = value, _inviteUserViaEmailText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(211, "\n                ");
                builder.OpenElement(212, "button");
                // Styling only: the click handler stays attached, and InviteUserViaEmail rejects
                // invalid addresses on its own.
                builder.AddAttribute(213, "class", "flex items-center justify-center btn-quiet text-sm w-24 " + (_disableInviteButton || !IsCurrentUserAdmin ? "disabled pointer-events-none" : ""));
                builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InviteUserViaEmail(_inviteUserViaEmailText)));
                builder.AddContent(215, Localizer["BrainAccessSettingsWidget.Invite"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Discard / save buttons
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "inline-flex flex-row py-1 gap-8 justify-end");
            builder.OpenElement(218, "button");
            // Both buttons are disabled while HasUnsavedChanges is false. That property is
            // recomputed on every render by walking both accessor lists.
            builder.AddAttribute(219, "class", "btn-quiet " + (!HasUnsavedChanges ? "disabled" : ""));
            // Discard reloads everything from the backend, dropping in-memory edits.
            builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HandleDiscardButtonPressedAsync)));
            builder.AddAttribute(221, "disabled", !HasUnsavedChanges);
            builder.AddContent(222, Localizer["Button.DiscardChanges"]);
            builder.CloseElement();
            builder.AddMarkupContent(223, "\n            ");
            builder.OpenElement(224, "button");
            builder.AddAttribute(225, "class", "btn-default " + (!HasUnsavedChanges ? "disabled" : ""));
            // Save goes through the guard checks, which may show a dialog instead of saving.
            builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HandleSaveButtonPressedAsync)));
            builder.AddAttribute(227, "disabled", !HasUnsavedChanges);
            builder.AddContent(228, Localizer["Button.Save"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Runs the same load that Discard uses.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await SetupAsync();
    }
    
    /// <summary>
    /// Resets every editable field and reloads from the backend, which is why Discard can reuse it.
    /// It ends by snapshotting the loaded state so HasUnsavedChanges starts false, then re-renders.
    /// </summary>
    private async Task SetupAsync()
    {
        _embedCode = "";
        _initialBrainVisibility = BrainVisibility.Undefined;
        _brainAccessors = new List<BrainAccessor>();
        _inviteUserViaEmailText = "";
        _copyWebLinkButtonLabel = Localizer["BrainAccessSettingsWidget.Copy"];
        _copyEmbedCodeButtonLabel = Localizer["BrainAccessSettingsWidget.Copy"];
        // Uses a pattern match, so a null brain counts as not local-only.
        _isLocalOnlyBrain = BackendPlatformInfo.IsDeku && ActionBrain is { BrainStatus: BrainStatus.Local };
        
        if (!_isLocalOnlyBrain)
        {
            // Backend calls run on the thread pool. Rendering happens afterwards through
            // InvokeAsync, so StateHasChanged runs on the renderer's context.
            await Task.Run(async () =>
            {
                _brainWebLink = "";
                // A failed short-link lookup leaves the link empty instead of failing setup.
                var webLinkResult = await BrainProvider.GetShortWebLinkAsync(ClientInfo.UserId, ActionBrain.Id, null, ShortUrlEntityType.Thought);
                if (webLinkResult.IsSuccess())
                {
                    _brainWebLink = webLinkResult.Item;
                }
                
                // NavigationManager.BaseUri ends with a slash, so embed/ and the brain id are
                // appended directly into a fixed 800 by 600 iframe.
                var embedHost = NavigationManager.BaseUri;
                _embedCode = $"<iframe width=\"800\" height=\"600\" src=\"{embedHost}embed/{ActionBrain.Id}\" frameborder=\"0\"></iframe>";
                
                _initialBrainVisibility = ActionBrain.BrainVisibility;
                // Both unlisted variants tick the unlisted box. Any other value, such as Private,
                // leaves both boxes clear.
                _isBrainDiscoverable = _initialBrainVisibility == BrainVisibility.Discoverable;
                _isBrainUnlisted = _initialBrainVisibility is BrainVisibility.Unlisted or BrainVisibility.UnlistedProtectedMetadata;
                
                _brainAccessors = await BrainProvider.GetBrainAccessorsAsync(ActionBrain.Id, ClientInfo.UserId, true);
                
                // Users with any level other than NoValue appear in the access list.
                _usersWithAccess = _brainAccessors.Where(a => a.AccessType != AccessType.NoValue).ToList();
                
                // SingleOrDefault gives null when nothing matches and throws when several entries
                // share the id. The match uses ActionBrain.UserId, not ClientInfo.UserId.
                _currentBrainAccessor = _brainAccessors.SingleOrDefault(a => a.AccessorId == ActionBrain.UserId);

                // Groups are excluded, so they can never be added from this menu.
                _otherUsers = _brainAccessors.Where(
                                              a => a.IsOrganizationUser &&
                                                   a.AccessType == AccessType.NoValue &&
                                                   !a.IsGroup).ToList();

                // string.CompareTo compares culture-sensitively, so ordering follows the current
                // culture.
                _otherUsers.Sort((u1, u2) => u1.Name.CompareTo(u2.Name));
            });
        }
        
        // Snapshot taken after the load, or straight away for a local-only brain, whose flags then
        // stay false.
        _initialIsBrainDiscoverable = _isBrainDiscoverable;
        _initialIsBrainUnlisted = _isBrainUnlisted;
        // Each accessor is copied into a new object, so later in-place AccessType edits on
        // _brainAccessors leave the snapshot unchanged. For a local-only brain the list is empty,
        // so the snapshot is too.
        _initialBrainAccessors = _brainAccessors?.Select(a => new BrainAccessor
        {
            AccessorId = a.AccessorId,
            AccessType = a.AccessType,
            EmailAddress = a.EmailAddress,
            Name = a.Name,
            IsGroup = a.IsGroup,
            IsPending = a.IsPending,
            IsOrganizationUser = a.IsOrganizationUser
        }).ToList() ?? new List<BrainAccessor>();
        
        // Needed because the load ran off the render context and the component must redraw with
        // the fetched data.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Maps each dropdown option to its localized label. Any value outside the four options gives
    /// an empty string.
    /// </summary>
    private string GetUserAccessButtonText(UserAccessDropdownOptions accessType)
    {
        switch (accessType)
        {
            case UserAccessDropdownOptions.Remove:
            {
                return Localizer["BrainAccessSettingsWidget.Remove"];
            }
            case UserAccessDropdownOptions.Reader:
            {
                return Localizer["BrainAccessSettingsWidget.Reader"];
            }
            case UserAccessDropdownOptions.Writer:
            {
                return Localizer["BrainAccessSettingsWidget.Writer"];
            }
            case UserAccessDropdownOptions.Admin:
            {
                return Localizer["BrainAccessSettingsWidget.Admin"];
            }
            default:
                return "";
        }
    }
    
    /// <summary>
    /// Keeps the typed text and disables the Invite button for empty or malformed addresses, then
    /// re-renders so the button styling follows.
    /// </summary>
    private void OnChangeInviteUserViaEmailText(ChangeEventArgs e)
    {
        _inviteUserViaEmailText = (string)e.Value;
        
        if (string.IsNullOrEmpty(_inviteUserViaEmailText) || !Utils.IsEmail(_inviteUserViaEmailText))
        {
            _disableInviteButton = true;
        }
        else
        {
            _disableInviteButton = false;
        }
        
        StateHasChanged();
    }

    /// <summary>
    /// Uses the field's current text, which the oninput handler keeps up to date.
    /// </summary>
    private void OnKeyDownInviteUserViaEmailText(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            InviteUserViaEmail(_inviteUserViaEmailText);
        }
    }

    /// <summary>
    /// Starts the clipboard write without awaiting it and switches the matching button label to
    /// Copied. Two seconds later a background task sets the label back to Copy and re-renders
    /// through InvokeAsync.
    /// </summary>
    private void CopyTextItem(string text, CopiedItemType copiedItemType)
    {
        try
        {
            JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Clipboard access denied: {ex.Message}"));
            // On the logged path the label stays Copy, and no reset task is scheduled.
            return;
        }

        if (copiedItemType == CopiedItemType.BrainWebLink)
        {
            _copyWebLinkButtonLabel = Localizer["BrainAccessSettingsWidget.Copied"];
        }
        else if (copiedItemType == CopiedItemType.EmbedCode)
        {
            _copyEmbedCodeButtonLabel = Localizer["BrainAccessSettingsWidget.Copied"];
        }

        StateHasChanged();
        
        // Each click schedules its own reset, so rapid clicks give several resets, each two
        // seconds after its click.
        Task.Run(async () =>
        {
            await Task.Delay(2000);
            if (copiedItemType == CopiedItemType.BrainWebLink)
            {
                _copyWebLinkButtonLabel = Localizer["BrainAccessSettingsWidget.Copy"];
            }
            else if (copiedItemType == CopiedItemType.EmbedCode)
            {
                _copyEmbedCodeButtonLabel = Localizer["BrainAccessSettingsWidget.Copy"];
            }
            await InvokeAsync(StateHasChanged);
        });
    }
    
    /// <summary>
    /// Finds the passed accessor in _brainAccessors using ==. When found, it sets the access type
    /// in place and moves the accessor from _otherUsers to the end of _usersWithAccess. Nothing
    /// reaches the backend here; the edit counts as unsaved because its AccessType now differs from
    /// the snapshot. The menu is hidden either way.
    /// </summary>
    public void AddUserFromOrganization(BrainAccessor accessor, AccessType accessType)
    {
        BrainAccessor? existingAccessor = _brainAccessors.Find(a => a == accessor);

        if (existingAccessor != null)
        {
            existingAccessor.AccessType = accessType;
            _usersWithAccess.Add(accessor);
            _otherUsers.Remove(accessor);
        }
        
        _addUserFromOrganizationMenuControl.HideMenu();

        StateHasChanged();
    }
    
    /// <summary>
    /// Empty or malformed addresses are ignored. A known accessor without access becomes a Reader,
    /// a known accessor with access triggers a notice, and an unknown address becomes a new
    /// invitation entry. All changes stay local until saved.
    /// </summary>
    public void InviteUserViaEmail(string emailAddress)
    {
        if (string.IsNullOrEmpty(emailAddress) || !Utils.IsEmail(emailAddress))
            return;
        
        // Clearing the field first means a second Enter press passes an empty string and returns
        // at the validation check.
        _inviteUserViaEmailText = "";
        _disableInviteButton = true;
        
        // Lowercasing both sides makes case variants match. SingleOrDefault throws if two
        // accessors share an address.
        var existingAccessor = _brainAccessors.SingleOrDefault(a => a.EmailAddress.ToLower() == emailAddress.ToLower());

        if (existingAccessor != null)
        {
            // The notice is written into the input itself and cleared three seconds later by a
            // background task.
            if (existingAccessor.AccessType != AccessType.NoValue)
            {
                _inviteUserViaEmailText = Localizer["BrainAccessSettingsWidget.UserAlreadyHasAccess"];
                
                var _ = Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    _inviteUserViaEmailText = "";
                    await InvokeAsync(StateHasChanged);
                });
            }
            else
            {
                // An accessor already in the list with NoValue, such as an organization user, is
                // granted Reader and shown in the access list.
                existingAccessor.AccessType = AccessType.Reader;
                _usersWithAccess.Add(existingAccessor);
            }
        }
        else
        {
            // If the accessor is not in the list, we're going to invite them.
            // Add them to the list of accessors to welrelio and add them to the list of accessors
            // with access.
            var missingAccessor = BrainAccessor.ForInvitation(ActionBrain.Id, emailAddress);
            // Adding to _brainAccessors changes its count, which HasUnsavedChanges reports, and
            // puts the invitation into the next save.
            _brainAccessors.Add(missingAccessor);
            _usersWithAccess.Add(missingAccessor);
        }
        
        StateHasChanged();
    }

    /// <summary>
    /// Applies the chosen level to the shared accessor object in place, then hides every captured
    /// access menu and re-renders.
    /// </summary>
    private void ChangeUserAccess(UserAccessDropdownOptions accessType, BrainAccessor accessor)
    {
        switch (accessType)
        {
            case UserAccessDropdownOptions.Remove:
            {
                // Removal keeps the entry in _brainAccessors with NoValue, so the save still sends
                // it. Organization users return to the add menu, appended without re-sorting.
                accessor.AccessType = AccessType.NoValue;
                _usersWithAccess.Remove(accessor);
                if (accessor.IsOrganizationUser)
                    _otherUsers.Add(accessor);
                break;
            }
            case UserAccessDropdownOptions.Reader:
            {
                accessor.AccessType = AccessType.Reader;
                break;
            }
            case UserAccessDropdownOptions.Writer:
            {
                accessor.AccessType = AccessType.Writer;
                break;
            }
            case UserAccessDropdownOptions.Admin:
            {
                accessor.AccessType = AccessType.Admin;
                break;
            }
        }
        
        // Hides all captured menus, since the class does not track which one opened.
        foreach (var menuControlRef in _userAccessDropdowns)
        {
            menuControlRef.HideMenu();
        }
        
        StateHasChanged();
    }
    
    /// <summary>
    /// Returns true when a guard dialog opens instead of saving, and false once SaveChangesAsync
    /// has run.
    /// </summary>
    public async Task<bool> HandleSaveButtonPressedAsync()
    {
        // Counts only exact Admin values. Example: if the only admin is changed to Writer, the
        // count is zero and the notice opens with nothing saved.
        if (_brainAccessors.Count(a => a.AccessType == AccessType.Admin) == 0)
        {
            _allAdminsRemovedDialog.Show();
            return true;
        }

        // Asks for confirmation when no entry matches ActionBrain.UserId, when an admin editor has
        // changed that entry to a level other than Admin, or when that entry was removed. Example:
        // an admin sets that entry to Reader, so the dialog opens and saving waits for its submit.
        if (_currentBrainAccessor == null ||
            (_currentBrainAccessor.AccessType != AccessType.Admin && IsCurrentUserAdmin) ||
            _currentBrainAccessor.AccessType == AccessType.NoValue)
        {
            _confirmSelfRemovalDialog.Show();
            return true;
        }
        
        await SaveChangesAsync();
        return false;
    }
    
    /// <summary>
    /// Derives the visibility and starts the backend update without waiting for it. It then hides
    /// the confirmation dialog, awaits the optional page refresh and snapshots the current state.
    /// HasUnsavedChanges turns false at once, whatever the background call later reports.
    /// </summary>
    public async Task<bool> SaveChangesAsync()
    {
        // Discoverable wins over unlisted, and neither gives Private. A brain loaded as
        // UnlistedProtectedMetadata is written back as Unlisted, which differs from
        // _initialBrainVisibility and so reindexes.
        var visibility = IsBrainDiscoverable
                             ? BrainVisibility.Discoverable
                             : IsBrainUnlisted
                                 ? BrainVisibility.Unlisted
                                 : BrainVisibility.Private;

        // In the background, save the changed settings and reindex immediately and quietly
        var _ = Task.Run(async () =>
        {
            var brainAccessResponse = await BrainProvider.UpdateBrainAccessAsync(ActionBrain.Id, ClientInfo.UserId, visibility, _brainAccessors, true);
            if (!brainAccessResponse.HasErrors())
            {
                // The comparison uses the visibility read in SetupAsync or last saved here.
                // Reindexing runs only when the saved visibility differs from that
                // value, and access-level changes alone never reindex.
                if (_initialBrainVisibility != visibility)
                {
                    // Updated before indexing starts, so a later save with the same visibility
                    // does not reindex again.
                    _initialBrainVisibility = visibility;
                    var searcher = DependencyResolver.Resolve<WelreLio.Search.ISearcher>();

                    BrainContext? brainContext = null;
                    // A brain context is fetched only when the searcher requires one. If the fetch
                    // fails, indexing is skipped after logging, although the access update has
                    // already succeeded.
                    if (searcher.RequireBrainContextWhenIndexing)
                    {
                        brainContext = await ShortUseBrainContextCache.TryGetBrainContextAsync(ActionBrain.Id, ClientInfo.UserId);
                        if (brainContext == null)
                        {
                            logger.Error(LogMessage.Create($"Failed to get brain context {ActionBrain.Id}"));
                            return;
                        }
                    }

                    var indexNotificationHandler = new Pages.BrainView.IndexNotificationHandler(Localizer, ClientInfo, ActionBrain);
                    // Indexing is not awaited. The borrowed context is released in both the
                    // completed and the incomplete callbacks, so either outcome returns it to the
                    // cache.
                    searcher.IndexBrainAsync(brainContext, ActionBrain.Id,
                                             indexNotificationHandler.OnBrainIndexStartedAsync,
                                             (notificationId, thoughtCount, linkCount, attachmentCount) =>
                                             {
                                                 if (brainContext != null)
                                                     ShortUseBrainContextCache.ReleaseBrainContextAsync(brainContext).EnableExceptionLogging();
                                                 indexNotificationHandler.OnBrainIndexCompleted(notificationId, thoughtCount, linkCount, attachmentCount);
                                             },
                                             indexNotificationHandler.OnBrainIndexProgress,
                                             (notificationId, error) =>
                                             {
                                                 if (brainContext != null)
                                                     ShortUseBrainContextCache.ReleaseBrainContextAsync(brainContext).EnableExceptionLogging();
                                                 indexNotificationHandler.OnBrainIndexIncomplete(notificationId, error);
                                             }, true).EnableExceptionLogging();
                }
            }
            else
            {
                // Failure is only logged; the panel has already snapshotted the state and shows no
                // error.
                logger.Error(LogMessage.Create($"Saving changes in Brain Access Settings widget failed: {brainAccessResponse.Errors}"));
            }
        }).EnableExceptionLogging();
        
        // Hidden here because this method is also the confirmation dialog's submit handler.
        _confirmSelfRemovalDialog.Hide();

        if (OnRefreshPage != null)
            await OnRefreshPage();

        // The snapshot matches what was just sent, so Save and Discard disable on the next render.
        _initialIsBrainDiscoverable = _isBrainDiscoverable;
        _initialIsBrainUnlisted = _isBrainUnlisted;
        _initialBrainAccessors = _brainAccessors?.Select(a => new BrainAccessor
                                                              {
                                                                  AccessorId = a.AccessorId,
                                                                  AccessType = a.AccessType,
                                                                  EmailAddress = a.EmailAddress,
                                                                  Name = a.Name,
                                                                  IsGroup = a.IsGroup,
                                                                  IsPending = a.IsPending,
                                                                  IsOrganizationUser = a.IsOrganizationUser
                                                              }).ToList() ?? new List<BrainAccessor>();

        // Returns false on every path.
        return false;
    }

    /// <summary>
    /// Closing the confirmation without saving leaves the edits in place, still marked unsaved.
    /// </summary>
    public void OnCancelSelfRemoval()
    {
        _confirmSelfRemovalDialog.Hide();
    }
    
    /// <summary>
    /// Only closes the notice; the edits remain so the user can restore an admin.
    /// </summary>
    public void OnCancelRemoveAllAdmins()
    {
        _allAdminsRemovedDialog.Hide();
    }
    
    /// <summary>
    /// Rebuilds all state from the backend, discarding every local edit, including pending
    /// invitations.
    /// </summary>
    public async Task HandleDiscardButtonPressedAsync()
    {
        await SetupAsync();
    }
    
    /// <summary>
    /// ISettingsWidget entry point that runs the same guarded save as the Save button.
    /// </summary>
    public async Task<bool> HandleSaveChangesAsync()
    {
        return await HandleSaveButtonPressedAsync();
    }
    
    /// <summary>
    /// ISettingsWidget entry point for the same reload as the Discard button.
    /// </summary>
    public async Task HandleDiscardChangesAsync()
    {
        await HandleDiscardButtonPressedAsync();
    }
    
    /// <summary>
    /// The underlying values 0 to 3 matter: labels are cast from AccessType by number, and the
    /// admin menu lists options in this order.
    /// </summary>
    private enum UserAccessDropdownOptions
    {
        Remove,
        Reader,
        Writer,
        Admin
    }
    
    /// <summary>
    /// Selects which copy button's label CopyTextItem switches and later resets.
    /// </summary>
    private enum CopiedItemType
    {
        BrainWebLink,
        EmbedCode
    }
}
