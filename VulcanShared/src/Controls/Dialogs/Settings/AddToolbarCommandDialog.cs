/*
 * A Blazor dialog lets the user pick one command or AI script to add to a toolbar, reports the
 * chosen id through OnCommandSelected, and then closes. Show must be called before the dialog is
 * useful: it stores the ids already on the toolbar and the target toolbar id, clears the list's
 * search, reloads the scripts, and opens the base dialog. The dialog body holds a filtered
 * CommandCategoryList, a collapsible AI scripts section after its categories, and a Cancel button.
 * Both click paths ignore ids that are already present.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

public class AddToolbarCommandDialog : VenusComponentBase
{
    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so Show only works after the first render;
    /// Show calls it without a null check.
    /// </summary>
    private BaseDialog _baseDialog = null!;
    private CommandCategoryList _commandList = null!;
    /// <summary>
    /// Replaced on every Show and read by the row template, the clickability check, the scripts
    /// section and both click handlers.
    /// </summary>
    private HashSet<string> _existingCommandIds = new();
    /// <summary>
    /// An empty value matches neither toolbar id in IsCommandAllowedForToolbar, so no extra
    /// exclusions apply.
    /// </summary>
    private string _targetToolbarId = "";

    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    [Parameter] public EventCallback<string> OnCommandSelected { get; set; }

    private List<VulcanShared.Model.AiScript> _availableScripts = new();
    /// <summary>
    /// Show does not reset this, so the section stays expanded or collapsed across openings.
    /// </summary>
    private bool _isAiScriptsCategoryExpanded = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", Localizer["AddToolbarCommandDialog.Title", 0]);
        builder.AddComponentParameter(2, "BackgroundColorClasses", "bg-vapp-surface-3");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderDialogContent);
        // Sequence numbers are unique across this method and the fragments it renders, 0 to 63, so
        // diffing stays stable; any new node needs an unused number.
        builder.AddComponentReferenceCapture(63, value => _baseDialog = (BaseDialog)value);
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex flex-col gap-4 w-[400px] max-w-full h-[500px] max-h-[70vh]");

        builder.OpenComponent<CommandCategoryList>(6);
        // A command must allow toolbars, sit outside the Notes. prefix, and pass the per-toolbar
        // rule; for example, View.ShowSearch is hidden when the target is DekuMainToolbar.
        builder.AddComponentParameter(7, "CommandFilter",
            new Func<CommandBase, bool>(cmd => cmd.IsAllowedOnToolbar && !cmd.Id.StartsWith("Notes.") && IsCommandAllowedForToolbar(cmd)));
        // Commands already on the toolbar still appear, since the filter passes them, but they
        // cannot be clicked.
        builder.AddComponentParameter(8, "IsCommandClickable",
            new Func<CommandBase, bool>(cmd => !_existingCommandIds.Contains(cmd.Id)));
        builder.AddComponentParameter(9, "OnCommandClicked",
            EventCallback.Factory.Create<CommandBase>(this, OnCommandClickedHandler));
        builder.AddComponentParameter(10, "SearchPlaceholder", Localizer["AddToolbarCommandDialog.SearchPlaceholder", 0]);
        builder.AddComponentParameter(11, "NoResultsMessage", Localizer["AddToolbarCommandDialog.NoMatchingCommands", 0]);
        builder.AddComponentParameter(12, "NoCommandsMessage", Localizer["AddToolbarCommandDialog.NoCommands", 0]);
        builder.AddAttribute(13, "CommandRowTemplate",
            (RenderFragment<CommandBase>)(command => rowBuilder => RenderCommandRow(rowBuilder, command)));
        // The list renders this after its categories, and the fragment produces nothing when there
        // are no scripts.
        builder.AddAttribute(25, "AfterCategoriesContent", (RenderFragment)RenderAiScriptsCategory);
        builder.AddComponentReferenceCapture(56, value => _commandList = (CommandCategoryList)value);
        builder.CloseComponent();

        builder.AddMarkupContent(57, "\n\n            ");

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "flex justify-end gap-2");
        builder.OpenComponent<CompactButton>(60);
        builder.AddComponentParameter(61, "Label", Localizer["Button.Cancel", 0]);
        builder.AddComponentParameter(62, "OnClickCallback", EventCallback.Factory.Create(this, Hide));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCommandRow(RenderTreeBuilder builder, CommandBase command)
    {
        // The same set decides clickability, so a greyed row and a non-clickable row always
        // coincide.
        var alreadyAdded = _existingCommandIds.Contains(command.Id);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex items-center gap-3 " + (alreadyAdded ? "opacity-50" : ""));

        builder.OpenElement(16, "i");
        // Falls back to the question icon when the command has none.
        builder.AddAttribute(17, "class", FontAwesomeHelper.GetFAIconClasses(command.FAIcon() ?? "question") + " w-4 text-center");
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n                        ");

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "flex-1");
        builder.AddContent(21, CommandCategoryList.GetCommandDisplayName(command));
        builder.CloseElement();

        if (alreadyAdded)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "text-xs text-vapp-text-muted italic");
            builder.AddContent(24, Localizer["AddToolbarCommandDialog.AlreadyInToolbar", 0]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderAiScriptsCategory(RenderTreeBuilder builder)
    {
        // Returning before opening any element means no header, count or border is rendered.
        if (_availableScripts == null || !_availableScripts.Any())
        {
            return;
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "border-b border-vapp-border last:border-b-0");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "flex items-center gap-2 px-3 py-2 font-semibold bg-vapp-surface-3 cursor-pointer hover:bg-vapp-btn-hover");
        // Toggling state in an EventCallback makes the component re-render, which flips the
        // chevron and shows or hides the rows.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAiScriptsCategory));

        builder.OpenElement(31, "i");
        builder.AddAttribute(32, "class", "fas " + (_isAiScriptsCategoryExpanded ? "fa-chevron-down" : "fa-chevron-right") + " text-xs");
        builder.CloseElement();

        builder.AddMarkupContent(33, "\n                                ");

        builder.OpenElement(34, "span");
        builder.AddContent(35, Localizer["AddToolbarCommandDialog.AiScripts", 0]);
        builder.CloseElement();

        builder.AddMarkupContent(36, "\n                                ");

        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "text-vapp-text-muted text-sm");
        builder.AddContent(39, "(");
        // Counts every loaded script, including those already on the toolbar.
        builder.AddContent(40, _availableScripts.Count);
        builder.AddContent(41, ")");
        builder.CloseElement();

        builder.CloseElement();

        if (_isAiScriptsCategoryExpanded)
        {
            foreach (var script in _availableScripts)
            {
                // Computed at render time and captured by the click closure, so the handler sees
                // the state of the last render.
                var isDisabled = _existingCommandIds.Contains(script.CommandId);

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "px-3 py-2 pl-8 " + (isDisabled ? "cursor-not-allowed opacity-60" : "cursor-pointer hover:bg-vapp-surface-3") + " transition ease-out duration-150");
                // Each row gets its own closure over its script and disabled flag.
                builder.AddAttribute(44, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnScriptClicked(script, isDisabled))));

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "flex items-center gap-3 " + (isDisabled ? "opacity-50" : ""));

                builder.OpenElement(47, "i");
                builder.AddAttribute(48, "class", FontAwesomeHelper.GetFAIconClasses(script.Icon) + " w-4 text-center");
                builder.CloseElement();

                builder.AddMarkupContent(49, "\n                                            ");

                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "flex-1");
                builder.AddContent(52, script.Name);
                builder.CloseElement();

                if (isDisabled)
                {
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "text-xs text-vapp-text-muted italic");
                    builder.AddContent(55, Localizer["AddToolbarCommandDialog.AlreadyInToolbar", 0]);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    public void Show(HashSet<string> existingCommandIds, string targetToolbarId = "")
    {
        // A null set becomes empty so Contains never throws. Otherwise the caller's set is kept by
        // reference, not copied, so later changes to it show on the next render.
        _existingCommandIds = existingCommandIds ?? new HashSet<string>();
        _targetToolbarId = targetToolbarId ?? "";
        // Clears any earlier search text so a reopened dialog starts unfiltered. The
        // null-conditional covers a list that has not been captured yet.
        _commandList?.ClearSearch();
        LoadScripts();
        // Opened last, so the first visible render already uses the new ids, toolbar and scripts.
        _baseDialog.Show();
    }

    private void LoadScripts()
    {
        var scriptsConfig = ClientInfo.GetLoadedAiScriptsConfig();
        // Copies the configured scripts into a new list each time the dialog opens.
        _availableScripts = scriptsConfig.Scripts.ToList();
    }

    private void ToggleAiScriptsCategory()
    {
        _isAiScriptsCategoryExpanded = !_isAiScriptsCategoryExpanded;
    }

    /// <summary>
    /// Compares ids exactly. Any toolbar id other than the two named ones, including empty, allows
    /// every command.
    /// </summary>
    private bool IsCommandAllowedForToolbar(CommandBase cmd)
    {
        // DekuMainToolbar doesn't support ShowSearch
        if (_targetToolbarId == "DekuMainToolbar" && (cmd.Id == "View.ShowSearch"))
        {
            return false;
        }
        // ToolsPanelToolbar doesn't support Navigation mode or ShowSearch
        if (_targetToolbarId == "ToolsPanelToolbar" && (cmd.Id == "View.ShowSearch" || cmd.Id == "View.SetNavigationMode"))
        {
            return false;
        }
        return true;
    }

    public void Hide()
    {
        // The null-conditional makes Hide a no-op before the first render.
        _baseDialog?.Hide();
    }

    private async Task OnCommandClickedHandler(CommandBase command)
    {
        // Don't add if already exists (clicking disabled items shouldn't happen, but safety check)
        if (_existingCommandIds.Contains(command.Id))
        {
            return;
        }

        // The parent's handler is awaited before Hide, so it runs while the dialog is still open.
        await OnCommandSelected.InvokeAsync(command.Id);
        Hide();
    }

    private async Task OnScriptClicked(VulcanShared.Model.AiScript script, bool isDisabled)
    {
        // Don't add if already exists (clicking disabled items shouldn't happen, but safety check)
        if (isDisabled)
        {
            return;
        }

        // Scripts are added by their CommandId, the same id space the existing-ids set is checked
        // against.
        await OnCommandSelected.InvokeAsync(script.CommandId);
        Hide();
    }
}
