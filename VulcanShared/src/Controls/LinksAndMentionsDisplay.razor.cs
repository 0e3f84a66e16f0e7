/*
 * Shows the area under a thought's note that holds mapped links, backlinks and unlinked mentions,
 * each part switched on by brain settings, inside a popover that offers a context menu. Rendering
 * is gated by ShouldRender, which compares the current parameters and settings against a snapshot
 * taken at the last render. As a result, cascading state changes and parent re-renders only redraw
 * when something tracked differs. After each render, script helpers mark the section's links as
 * keyboard selectable and attach a keyboard handler that is given a DotNetObjectReference to this
 * component. That reference lets script call OnNavigateUpFromMentions to hand control back to the
 * editor. DisposeAsync removes the event subscription and the script handler, then releases the
 * reference.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Model;
using Venus;
using Venus.Controls;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using Microsoft.JSInterop;
using VulcanShared.Controls.Menus;
using Ixlerio.View;

namespace VulcanShared.Controls;

public class LinksAndMentionsDisplay : VenusComponentBase, IAsyncDisposable
{
	[Inject] private VulcanJS VulcanJS { get; set; }
	[Inject] private VenusJS VenusJS { get; set; }
	[Inject] private VulcanInteractionManager InteractionManager { get; set; }
	[Inject] private VenusSession VenusSession { get; set; }
	[Inject] private VulcanClientInfo ClientInfo {  get; set; }

	[Parameter] public Guid BrainId { get; set; }
	[Parameter] public Guid ThoughtId { get; set; }
	[Parameter] public ThoughtGraph ThoughtGraph { get; set; }
	[Parameter] public NoteType NoteType { get; set; }
	[Parameter] public Func<Task>? OnNavigateUpToEditor { get; set; }

	/// <summary>
	/// The default of 100 leaves text at normal size; it differs from the initial
	/// _previousTextScalePercent of -1, so the first ShouldRender check always sees a change.
	/// </summary>
	[Parameter] public int TextScalePercent { get; set; } = 100;

	[CascadingParameter] public IInteractionContext InteractionContext { get; set; }
	[CascadingParameter(Name = "IsInContentArea")] public bool IsInContentArea { get; set; }

	private BrainContext BrainContext => InteractionContext.BrainContext;

	/// <summary>
	/// True when the user setting asks for it, on phones, or outside the content area; ShouldRender
	/// re-renders whenever this result flips.
	/// </summary>
	private bool AlwaysShowEditControls =>
		ClientInfo.UserSettings.AlwaysShowEditControls ||
		VenusSession.IsPhoneUser ||
		!IsInContentArea;

	/// <summary>
	/// On phones with collapse buttons set to Never, the section uses the smaller pl-2 left padding
	/// instead of pl-7.
	/// </summary>
	private bool _collapseButtonsHiddenOnPhone =>
		this.VenusSession.IsPhoneUser &&
		this.ClientInfo.UserSettings.TouchCollapseButtonVisibility == OutlineCollapseButtonVisibility.Never;

	/// <summary>
	/// Plex navigation shows mapped links even when the brain setting is off.
	/// </summary>
	private bool ShouldShowMappedLinks =>
		InteractionContext.BrainSettings.ShowMappedLinks ||
		(InteractionContext.NavigationType == NavigationType.Plex);

	private Theme ContentAreaTheme => InteractionContext.ContentAreaTheme;

	private ContextPopover _contextPopover;

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// The keyboard-selected rules draw an accent outline or ring in place of a background for
		// links, divs and buttons inside the section.
		__builder.AddMarkupContent(0, "<style>\n\t.mentions-section hr {\n\t\tborder-color: var(--vusr-border-default);\n\t}\n\t.mentions-section:focus {\n\t\toutline: none;\n\t}\n\t.mentions-section a[keyboard-selectable] {\n\t\tdisplay: inline !important;\n\t}\n\t.mentions-section a[keyboard-selectable].keyboard-selected {\n\t\tdisplay: inline !important;\n\t\tbackground-color: transparent !important;\n\t\toutline: 2px solid rgb(var(--vusr-accent-primary));\n\t\toutline-offset: 2px;\n\t\tborder-radius: 2px;\n\t\tbox-shadow: none !important;\n\t}\n\t.mentions-section div[keyboard-selectable] {\n\t\twidth: fit-content;\n\t}\n\t.mentions-section div[keyboard-selectable].keyboard-selected {\n\t\tbox-shadow: 0 0 0 2px rgb(var(--vusr-accent-primary)) !important;\n\t\tborder-radius: 2px;\n\t\tbackground-color: transparent !important;\n\t}\n\t.mentions-section button[keyboard-selectable].keyboard-selected {\n\t\tbox-shadow: 0 0 0 2px rgb(var(--vusr-accent-primary)) !important;\n\t\tborder-radius: 2px;\n\t\tbackground-color: transparent !important;\n\t}\n\t.mentions-section .tree-node .ring-1 {\n\t\t--tw-ring-shadow: none !important;\n\t}\n\t.mentions-section .tree-list-children {\n\t\tpadding-top: 1px;\n\t}\n</style>");
		// When none of the three parts is enabled, only the style block is output: no popover is
		// built and no element with the mentions-section class exists for the script helpers.
		if (ShouldShowMappedLinks || InteractionContext.BrainSettings.ShowBacklinks || InteractionContext.BrainSettings.ShowUnlinkedMentions)
		{
			__builder.OpenComponent<ContextPopover>(1);
			__builder.AddComponentParameter(2, "PlaceOverlayUnderContentRoot", (object)RuntimeHelpers.TypeCheck<bool>(true));
			__builder.AddAttribute(3, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
			{
				__builder2.OpenElement(4, "div");
				__builder2.AddAttribute(5, "class", "mentions-section flex flex-col gap-2 border-t py-4 " + (_collapseButtonsHiddenOnPhone ? "pl-2" : "pl-7") + " border-vusr-border-subtle transition ease-out duration-300");
				__builder2.AddAttribute(6, "style", MentionsTextScaleStyle);
				// tabindex 0 lets the section take focus; the mentions-section class is the
				// selector handed to the script helpers in OnAfterRenderAsync and DisposeAsync.
				__builder2.AddAttribute(7, "keyboard-selectable-group");
				__builder2.AddAttribute(8, "tabindex", "0");
				if (ShouldShowMappedLinks)
				{
					__builder2.OpenComponent<MappedLinksTree>(9);
					__builder2.AddComponentParameter(10, "ThoughtId", (object)RuntimeHelpers.TypeCheck<Guid>(ThoughtId));
					__builder2.AddComponentParameter(11, "IsOnContentBackground", (object)RuntimeHelpers.TypeCheck<bool>(true));
					__builder2.CloseComponent();
				}
				if (InteractionContext.BrainSettings.ShowBacklinks)
				{
					__builder2.OpenComponent<BacklinksControl>(12);
					__builder2.AddComponentParameter(13, "BrainId", (object)RuntimeHelpers.TypeCheck<Guid>(BrainId));
					__builder2.AddComponentParameter(14, "ThoughtId", (object)RuntimeHelpers.TypeCheck<Guid>(ThoughtId));
					__builder2.AddComponentParameter(15, "ThoughtGraph", (object)RuntimeHelpers.TypeCheck<ThoughtGraph>(ThoughtGraph));
					__builder2.AddComponentParameter(16, "NoteType", (object)RuntimeHelpers.TypeCheck<NoteType>(NoteType));
					__builder2.AddComponentParameter(17, "NoteTheme", (object)RuntimeHelpers.TypeCheck<Theme>(ContentAreaTheme));
					__builder2.CloseComponent();
				}
				if (InteractionContext.BrainSettings.ShowUnlinkedMentions)
				{
					__builder2.OpenComponent<UnlinkedMentionsControl>(18);
					__builder2.AddComponentParameter(19, "BrainId", (object)RuntimeHelpers.TypeCheck<Guid>(BrainId));
					__builder2.AddComponentParameter(20, "ThoughtId", (object)RuntimeHelpers.TypeCheck<Guid>(ThoughtId));
					__builder2.AddComponentParameter(21, "ThoughtGraph", (object)RuntimeHelpers.TypeCheck<ThoughtGraph>(ThoughtGraph));
					__builder2.AddComponentParameter(22, "NoteType", (object)RuntimeHelpers.TypeCheck<NoteType>(NoteType));
					__builder2.AddComponentParameter(23, "NoteTheme", (object)RuntimeHelpers.TypeCheck<Theme>(ContentAreaTheme));
					__builder2.CloseComponent();
				}
				__builder2.CloseElement();
			}));
            __builder.AddAttribute(24, "PopoverContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
			{
				__builder2.OpenComponent<LinksAndMentionsContextMenuControl>(25);
				__builder2.AddComponentParameter(26, "OnCommandClickedAsync", (object)new Func<string, Task>(HandleContextMenuCommandClickedAsync));
				__builder2.CloseComponent();
			}));
			// The captured reference lets HandleContextMenuCommandClickedAsync hide the popover.
			__builder.AddComponentReferenceCapture(27, (Action<object>)((object r) => _contextPopover = (ContextPopover)r));
			__builder.CloseComponent();
		}
	}

	/// <summary>
	/// These fields are a snapshot of what the last render was based on, and they are filled only
	/// when ShouldRender returns true.
	/// </summary>
	private bool _previousAlwaysShowEditControls = false;
	private NavigationType _previousNavigationType;
	private Guid _previousBrainId;
	private Guid _previousThoughtId;
	private ThoughtGraph _previousThoughtGraph = null;
	private NoteType _previousNoteType;
	private Theme _previousNoteTheme;
	private BrainSettings _previousBrainSettings = null;
	private int _previousTextScalePercent = -1;

	protected override void Initialize()
	{
		InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
	}

	protected override bool ShouldRender()
	{
		// Without a BrainContext nothing renders and the snapshot is left untouched, so the first
		// check once it exists still sees every change.
		if (BrainContext == null) return false;

		bool shouldRender = false;
		bool thoughtIdChanged = _previousThoughtId != ThoughtId;

		if (_previousBrainId != BrainId ||
			thoughtIdChanged ||
			!IsSameThoughtGraph(_previousThoughtGraph, ThoughtGraph) ||
			_previousNoteType != NoteType ||
			_previousNoteTheme != ContentAreaTheme ||
			_previousAlwaysShowEditControls != AlwaysShowEditControls ||
			_previousNavigationType != InteractionContext.NavigationType)
		{
			shouldRender = true;
		}

		// Moving from one thought to another clears the keyboard selection; the first set from
		// Guid.Empty does not. The call is started without awaiting because ShouldRender is
		// synchronous.
		if (thoughtIdChanged && _previousThoughtId != Guid.Empty)
		{
			VulcanJS.VulcanUtilsInvokeVoidAsync("clearMentionsKeyboardSelection");
		}

		// Only the three visibility switches are compared; a null snapshot means no render has
		// happened yet.
		if (_previousBrainSettings == null ||
			_previousBrainSettings.ShowMappedLinks != InteractionContext.BrainSettings.ShowMappedLinks ||
			_previousBrainSettings.ShowBacklinks != InteractionContext.BrainSettings.ShowBacklinks ||
			_previousBrainSettings.ShowUnlinkedMentions != InteractionContext.BrainSettings.ShowUnlinkedMentions)
		{
			shouldRender = true;
		}

		if (_previousTextScalePercent != TextScalePercent)
		{
			shouldRender = true;
		}

		// Updating the snapshot only here means every comparison above is against the last
		// rendered state, not against the last check.
		if (shouldRender)
		{
			_previousBrainId = BrainId;
			_previousThoughtId = ThoughtId;
			_previousThoughtGraph = ThoughtGraph;
			_previousNoteType = NoteType;
			_previousNoteTheme = ContentAreaTheme;
			_previousAlwaysShowEditControls = AlwaysShowEditControls;
			_previousNavigationType = InteractionContext.NavigationType;
			// If this held the same instance as InteractionContext.BrainSettings, in-place setting
			// changes would never show up as differences above.
			_previousBrainSettings = InteractionContext.BrainSettings.Clone();
			_previousTextScalePercent = TextScalePercent;
		}

		return shouldRender;
	}

	/// <summary>
	/// Two nulls count as the same graph, one null never matches a graph, and otherwise
	/// ThoughtGraph.Equals decides.
	/// </summary>
	private static bool IsSameThoughtGraph(ThoughtGraph a, ThoughtGraph b)
	{
		if (a == null && b == null) return true;
		return a != null && b != null && a.Equals(b);
	}

	private void CascadingStateChangeHandler(object sender, EventArgs e)
	{
		// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whatever thread raised
		// the event; ShouldRender still decides whether anything redraws.
		InvokeAsync(StateHasChanged);
	}

	private Task HandleContextMenuCommandClickedAsync(string command)
	{
		// Close the popover after a command is clicked
		_contextPopover?.HidePopover();
		// Whatever command is clicked, this only closes the popover.
		return Task.CompletedTask;
	}

	public async ValueTask DisposeAsync()
	{
		// Unsubscribing stops the shared interaction context from calling into this component
		// after disposal.
		InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
		await VulcanJS.VulcanUtilsInvokeVoidAsync("removeMentionsSectionKeyboardHandler",
			".mentions-section");
		// The script handler was given _objRef, so it is removed first and the reference is
		// disposed after; _objRef is null if no render ever completed.
		_objRef?.Dispose();
	}

	private string MentionsTextScaleStyle => $"font-size: {TextScalePercent}%;";

	private DotNetObjectReference<LinksAndMentionsDisplay> _objRef;

	/// <summary>
	/// Runs after every render, not only the first, so links added by a re-render get marked and
	/// the handler is set up again with the same reference.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// Created once and reused for every later setup call, and for disposal.
			_objRef = DotNetObjectReference.Create(this);
		}
		await VulcanJS.VulcanUtilsInvokeVoidAsync("addKeyboardSelectableToMentionLinks",
			".mentions-section", ThoughtId.ToString());

		// Connect this mentions section to the keyboard navigation
		await VulcanJS.VulcanUtilsInvokeVoidAsync("setupMentionsSectionKeyboardHandler",
			".mentions-section", _objRef);

        await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
	}

	/// <summary>
	/// Invoked from script through _objRef, which setupMentionsSectionKeyboardHandler receives.
	/// </summary>
	[JSInvokable]
	public async Task OnNavigateUpFromMentions()
	{
		// Keyboard selection is reset first, even when no OnNavigateUpToEditor callback is set.
		await VenusJS.VenusUtilsInvokeVoidAsync("resetKeyboardSelectableElements");
		// Navigate back to the editor
		if (OnNavigateUpToEditor != null)
		{
			await OnNavigateUpToEditor();
		}
	}
}
