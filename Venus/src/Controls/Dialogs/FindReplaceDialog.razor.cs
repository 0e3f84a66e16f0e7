/*
 * Renders a floating find-and-replace bar as a hand-built Blazor render tree and turns user input
 * into OnAction callbacks, while the searching and replacing happen in the parent, which reports
 * back through UpdateMatchInfo and ShowRegexError. Typing in the find box restarts a one-shot
 * debounce timer whose callback sends a FindNext action, and flipping case, whole-word or regex
 * sends FindNext at once. The totals held here decide whether the navigation and replace buttons
 * take clicks and what the counter shows, so Enter and the arrow buttons do nothing until the
 * parent reports at least one match. The first render enables setIgnoreGlobalKeyboardShortcuts for
 * the root element and focuses the find input, and disposal turns that flag off and stops the
 * timer.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;

namespace Venus.Controls.Dialogs;

/// <summary>
/// Find and replace dialog supporting case-sensitive, whole word, and regex search
/// </summary>
public class FindReplaceDialog : VenusComponentBase, IAsyncDisposable
{
  /// <summary>
  /// Passed as the last argument of OnAction; FindNext also serves as the "search again" request
  /// after the text or an option changes.
  /// </summary>
  public enum FindReplaceAction
  {
    FindNext,
    FindPrevious,
    Replace,
    ReplaceAll
  }


  // Dialog root element ID
  private const string DialogRootId = "find-replace-dialog-root";

  // Element IDs for focus management
  private const string FindInputId = "find-replace-find-input";
  private const string ReplaceInputId = "find-replace-replace-input";

  // Search debounce timer
  private System.Threading.Timer? _searchDebounceTimer;

  [Inject]
  private VenusJS VenusJS { get; set; } = null!;

  [Inject]
  private ILocalizer Localizer { get; set; } = null!;

  /// <summary>
  /// Arguments in order: find text, replace text, case-sensitive, whole-word, use-regex, action;
  /// every call site passes the current values of all five settings.
  /// </summary>
  [Parameter]
  public Action<string, string, bool, bool, bool, FindReplaceAction>? OnAction { get; set; }

  [Parameter]
  public Action? OnClose { get; set; }

  [Parameter]
  public Action<int, int>? OnMatchInfoUpdated { get; set; }

  [Parameter]
  public Action<string>? OnRegexError { get; set; }

  /// <summary>
  /// Drives only the status line: the default -1 hides it, and any value of 0 or more shows the
  /// localized matches-found text unless the empty-text error is showing.
  /// </summary>
  [Parameter]
  public int MatchCount { get; set; } = -1;

  /// <summary>
  /// Read only on the first render, so changing it later has no effect.
  /// </summary>
  [Parameter]
  public string InitialFindText { get; set; } = "";

  private string FindText { get; set; } = "";
  private string ReplaceText { get; set; } = "";
  private bool CaseSensitive { get; set; }
  private bool WholeWord { get; set; }
  private bool UseRegex { get; set; }
  private bool ShowReplace { get; set; }
  private bool ShowEmptyError { get; set; }
  private ElementReference FindInputRef { get; set; }
  private ElementReference ReplaceInputRef { get; set; }
  private string RegexErrorMessage { get; set; } = "";

  // Local match info (updated via UpdateMatchInfo)
  private int CurrentMatchIndex { get; set; }
  /// <summary>
  /// Set only through UpdateMatchInfo and reset by CloseBar; a value of 0 or less makes the
  /// navigation and replace buttons inert and makes Enter in the find box do nothing.
  /// </summary>
  private int TotalMatches { get; set; }

  // ========== Button Disabled State ==========

  private string NavButtonDisabledClasses =>
    string.IsNullOrEmpty(FindText) || TotalMatches <= 0
      ? "opacity-40 pointer-events-none"
      : "";

  /// <summary>
  /// Uses the same test as the navigation classes: with empty text or no matches the buttons fade
  /// and pointer-events-none blocks clicks, so the click handlers never run then, though Enter in
  /// the replace box still calls Replace.
  /// </summary>
  private string ReplaceButtonDisabledClasses =>
    string.IsNullOrEmpty(FindText) || TotalMatches <= 0
      ? "opacity-40 pointer-events-none"
      : "";

  // ========== Rendering ==========

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // toggleButtonClass and actionButtonClass end in a space and buttonTransitionClass starts with
    // one, so the conditional classes appended to them stay separate tokens.
    const string toggleButtonClass = "w-5 h-5 flex items-center justify-center rounded text-xs hover:bg-vapp-btn-hover text-vapp-text-primary transition-colors ease-out duration-150 ";
    const string actionButtonClass = "w-6 h-6 flex items-center justify-center rounded hover:bg-vapp-btn-hover text-vapp-text-primary ";
    const string buttonTransitionClass = " transition-colors ease-out duration-150";

    // The root id is passed to setIgnoreGlobalKeyboardShortcuts on first render.
    builder.OpenElement(0, "div");
    builder.AddAttribute(1, "id", DialogRootId);
    builder.AddAttribute(2, "class", "absolute top-full right-6 mt-1 w-[425px] z-20 flex flex-col py-1 gap-1 bg-vapp-elevated-1/50 backdrop-blur-md border border-vapp-border rounded-lg shadow-sm");

    // Find row
    builder.OpenElement(3, "div");
    builder.AddAttribute(4, "class", "flex items-center justify-between px-1");

    builder.OpenElement(5, "div");
    builder.AddAttribute(6, "class", "flex items-center gap-1");

    // Replace section toggle
    builder.OpenComponent<HintDecorator>(7);
    builder.AddComponentParameter(8, "Text", Localizer["FindReplaceDialog.ToggleReplaceSectionHint", 0]);
    // The chevron points down while the replace row is shown and right while it is hidden.
    builder.AddAttribute(9, "ChildContent", (RenderFragment)(toggle =>
    {
      toggle.OpenElement(10, "button");
      toggle.AddAttribute(11, "type", "button");
      toggle.AddAttribute(12, "class", "flex items-center justify-center w-6 h-6 hover:bg-vapp-btn-hover rounded transition-colors ease-out duration-150");
      toggle.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleReplace));
      // All buttons use tabindex -1 so Tab moves only between the two inputs, whose keydown
      // handlers route it.
      toggle.AddAttribute(14, "tabindex", "-1");
      toggle.OpenElement(15, "i");
      toggle.AddAttribute(16, "class", $"fa-solid {(ShowReplace ? "fa-chevron-down" : "fa-chevron-right")} text-xs text-vapp-text-primary");
      toggle.CloseElement();
      toggle.CloseElement();
    }));
    builder.CloseComponent();
    builder.AddMarkupContent(17, "\n\t\t\n\t\t\t\n\t\t\t");

    // Find input with option toggles
    builder.OpenElement(18, "div");
    builder.AddAttribute(19, "class", "relative flex items-center");

    // A regex error squares off the bottom corners of the find input and turns its border red so
    // the overlay below reads as attached to it.
    var hasRegexError = !string.IsNullOrEmpty(RegexErrorMessage);
    builder.OpenElement(20, "input");
    builder.AddAttribute(21, "type", "text");
    builder.AddAttribute(22, "id", FindInputId);
    builder.AddAttribute(23, "class", "h-6 w-[200px] px-2 pr-[4.25rem] text-xs bg-vapp-elevated-3 text-vapp-text-primary placeholder:text-vapp-text-dim border "
      + (hasRegexError ? "border-[#ff0000] focus:border-[#ff0000] rounded-t" : "border-vapp-border-subtle focus:border-vapp-border-focus rounded")
      + " transition ease-out duration-150");
    builder.AddAttribute(24, "style", "box-shadow: none; outline: none;");
    builder.AddAttribute(25, "placeholder", Localizer["FindReplaceDialog.FindPlaceholder", 0]);
    builder.AddAttribute(26, "spellcheck", "false");
    builder.AddAttribute(27, "value", FindText);
    // The find input uses its own oninput handler instead of a binder because each change must
    // also clear the regex error and restart the debounce timer.
    builder.AddAttribute(28, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFindTextChanged));
    builder.AddAttribute(29, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnFindInputKeydown));
    builder.AddAttribute(30, "tabindex", "0");
    builder.AddElementReferenceCapture(31, reference => FindInputRef = reference);
    builder.CloseElement();

    // pointer-events-none lets clicks pass through the error overlay to whatever lies under it.
    if (hasRegexError)
    {
      builder.OpenElement(32, "div");
      builder.AddAttribute(33, "class", "absolute left-0 top-full px-2 w-full min-h-full text-vapp-text-on-accent flex items-center justify-center gap-2 bg-[#ff0000c7] z-10 rounded-b pointer-events-none");
      builder.AddMarkupContent(34, "<i class=\"fa-solid fa-exclamation-triangle mb-0.5\"></i>\n\t\t\t\t\t\t");
      builder.OpenElement(35, "div");
      builder.AddAttribute(36, "class", "text-xs");
      builder.AddContent(37, RegexErrorMessage);
      builder.CloseElement();
      builder.CloseElement();
    }

    builder.OpenElement(38, "div");
    builder.AddAttribute(39, "class", "absolute right-1 top-0 h-6 flex items-center gap-0.5");
    // Each AddHintButton call takes nine sequence numbers, so the case, whole-word and regex
    // buttons use 40-48, 50-58 and 60-68, leaving 49, 59 and 69 for the markup between them; new
    // items must keep clear of these ranges.
    AddHintButton(builder, 40, "FindReplaceDialog.CaseSensitive",
      toggleButtonClass + (CaseSensitive ? "bg-vapp-btn-active" : ""),
      ToggleCaseSensitive, "<i class=\"fa-solid fa-font\"></i>");
    builder.AddMarkupContent(49, "\n\t\t\t\t\n\t\t\t\t\t\n\t\t\t\t\t");
    AddHintButton(builder, 50, "FindReplaceDialog.WholeWord",
      toggleButtonClass + (WholeWord ? "bg-vapp-btn-active" : ""),
      ToggleWholeWord, "<span class=\"text-[10px] font-bold\">Ab</span>");
    builder.AddMarkupContent(59, "\n\t\t\t\t\t\n\t\t\t\t\t\n\t\t\t\t\t");
    AddHintButton(builder, 60, "FindReplaceDialog.UseRegex",
      toggleButtonClass + (UseRegex ? "bg-vapp-btn-active" : ""),
      ToggleRegex, "<span class=\"text-[9px] font-bold\">.*</span>");
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(69, "\n\t\t\n\t\t\t\n\t\t\t");

    // Match counter
    builder.OpenElement(70, "div");
    builder.AddAttribute(71, "class", "text-xs text-vapp-text-primary px-2 min-w-[80px]");
    // Blank text and zero matches show the same text; otherwise it reads as the parent's current
    // index, the localized "of", then the total, for example 3 of 12.
    if (string.IsNullOrWhiteSpace(FindText))
    {
      builder.OpenElement(72, "span");
      builder.AddAttribute(73, "class", "text-vapp-text-muted");
      builder.AddContent(74, Localizer["FindReplaceDialog.NoMatches", 0]);
      builder.CloseElement();
    }
    else if (TotalMatches == 0)
    {
      builder.OpenElement(75, "span");
      builder.AddAttribute(76, "class", "text-vapp-text-muted");
      builder.AddContent(77, Localizer["FindReplaceDialog.NoMatches", 0]);
      builder.CloseElement();
    }
    else
    {
      builder.OpenElement(78, "span");
      builder.AddContent(79, CurrentMatchIndex);
      builder.AddContent(80, " ");
      builder.AddContent(81, Localizer["FindReplaceDialog.Of", 0]);
      builder.AddContent(82, " ");
      builder.AddContent(83, TotalMatches);
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(84, "\n\t\t\n\t\t");

    // Navigation and close buttons
    builder.OpenElement(85, "div");
    builder.AddAttribute(86, "class", "flex items-center gap-1");
    // These call FindNext and FindPrevious, which show the empty-text error for whitespace-only
    // text, while Enter in the find box goes straight to the navigation methods and fails
    // silently.
    AddHintButton(builder, 87, "FindReplaceDialog.PreviousMatch",
      actionButtonClass + NavButtonDisabledClasses + buttonTransitionClass,
      FindPrevious, "<i class=\"fa-solid fa-chevron-up text-xs\"></i>");
    builder.AddMarkupContent(96, "\n\t\t\n\t\t\t");
    AddHintButton(builder, 97, "FindReplaceDialog.NextMatch",
      actionButtonClass + NavButtonDisabledClasses + buttonTransitionClass,
      FindNext, "<i class=\"fa-solid fa-chevron-down text-xs\"></i>");
    builder.AddMarkupContent(106, " \n\t\t\t\n\t\t\t\n\t\t\t\t");
    AddHintButton(builder, 107, "FindReplaceDialog.Close",
      "w-6 h-6 flex items-center justify-center rounded hover:bg-vapp-btn-hover text-vapp-text-primary transition-colors ease-out duration-150",
      CloseBar, "<i class=\"fa-solid fa-xmark text-xs\"></i>");
    builder.CloseElement();
    builder.CloseElement();

    // Replace row
    if (ShowReplace)
    {
      // Rendered only while ShowReplace is true, so the replace input does not exist in the DOM
      // until ToggleReplace has re-rendered.
      builder.OpenElement(116, "div");
      builder.AddAttribute(117, "class", "flex items-center px-1 gap-1");
      builder.AddMarkupContent(118, "<div class=\"w-6\"></div>\n\t\t\t\n\t\t\t\n\t\t\t");
      builder.OpenElement(119, "div");
      builder.AddAttribute(120, "class", "relative");
      builder.OpenElement(121, "input");
      builder.AddAttribute(122, "type", "text");
      builder.AddAttribute(123, "id", ReplaceInputId);
      builder.AddAttribute(124, "class", "h-6 w-[200px] px-2 text-xs bg-vapp-elevated-3 text-vapp-text-primary placeholder:text-vapp-text-dim border border-vapp-border-subtle focus:border-vapp-border-focus rounded transition ease-out duration-150");
      builder.AddAttribute(125, "style", "box-shadow: none; outline: none;");
      builder.AddAttribute(126, "placeholder", Localizer["FindReplaceDialog.ReplacePlaceholder", 0]);
      builder.AddAttribute(127, "spellcheck", "false");
      builder.AddAttribute(128, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnReplaceInputKeydown));
      builder.AddAttribute(129, "tabindex", "0");
      // Standard two-way binding: ReplaceText is updated on every input event and read only when
      // an action is sent, so replace text alone never triggers a search.
      builder.AddAttribute(130, "value", BindConverter.FormatValue(ReplaceText));
      builder.AddAttribute(131, "oninput", EventCallback.Factory.CreateBinder(this, value => ReplaceText = value, ReplaceText));
      builder.SetUpdatesAttributeName("value");
      builder.AddElementReferenceCapture(132, reference => ReplaceInputRef = reference);
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(133, "\n\t\t\t\n\t\t\t\n\t\t\t");
      // Sequence ranges here are 134-142 and 144-152, with 143 between them and the status line
      // starting at 153.
      AddHintButton(builder, 134, "FindReplaceDialog.Replace",
        actionButtonClass + ReplaceButtonDisabledClasses + buttonTransitionClass,
        Replace, "<i class=\"fa-solid fa-arrow-right text-xs\"></i>");
      builder.AddMarkupContent(143, "\n\t\t\t\n\t\t\t");
      AddHintButton(builder, 144, "FindReplaceDialog.ReplaceAll",
        actionButtonClass + ReplaceButtonDisabledClasses + buttonTransitionClass,
        ReplaceAll, "<i class=\"fa-solid fa-arrow-right-arrow-left text-xs\"></i>");
      builder.CloseElement();
    }

    // Status line
    if (ShowEmptyError || MatchCount >= 0)
    {
      // The empty-text error wins over the match count when both would apply.
      builder.OpenElement(153, "div");
      builder.AddAttribute(154, "class", "px-6 pb-1");
      if (ShowEmptyError)
      {
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "text-xs text-vapp-accent-danger");
        builder.AddContent(157, Localizer["FindReplaceDialog.EmptyError", 0]);
        builder.CloseElement();
      }
      else if (MatchCount >= 0)
      {
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "text-xs text-vapp-text-muted");
        // MatchCount is inserted into the localized template with string.Format.
        builder.AddContent(160, string.Format(Localizer["FindReplaceDialog.MatchesFound", 0], MatchCount));
        builder.CloseElement();
      }
      builder.CloseElement();
    }

    builder.CloseElement();
  }

  /// <summary>
  /// Render a button wrapped in a hint decorator; uses nine sequence numbers starting at <paramref name="sequence"/>.
  /// </summary>
  private void AddHintButton(RenderTreeBuilder builder, int sequence, string hintKey, string buttonClass, Action onClick, string contentMarkup)
  {
    // The child fragment captures sequence, buttonClass and onClick, so each call renders its own
    // button with its own handler.
    builder.OpenComponent<HintDecorator>(sequence);
    builder.AddComponentParameter(sequence + 1, "Text", Localizer[hintKey, 0]);
    builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(button =>
    {
      button.OpenElement(sequence + 3, "button");
      button.AddAttribute(sequence + 4, "type", "button");
      button.AddAttribute(sequence + 5, "class", buttonClass);
      button.AddAttribute(sequence + 6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
      button.AddAttribute(sequence + 7, "tabindex", "-1");
      button.AddMarkupContent(sequence + 8, contentMarkup);
      button.CloseElement();
    }));
    builder.CloseComponent();
  }

  // ========== Lifecycle ==========

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    // The first render runs before InitialFindText is copied into FindText, so StateHasChanged is
    // needed to show it in the input.
    if (firstRender)
    {
      await this.VenusJS.KeyboardJSInvokeVoidAsync("setIgnoreGlobalKeyboardShortcuts", [true, DialogRootId]);

      // If initial text provided, set it and trigger search
      if (!string.IsNullOrWhiteSpace(InitialFindText))
      {
        // OnAction is called directly rather than through NavigateToNextMatch because TotalMatches
        // is still 0 here and that method would skip the call.
        FindText = InitialFindText;
        StateHasChanged();

        // Trigger initial highlight and find first match
        OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.FindNext);
      }

      // Focus the find input
      await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementById", [FindInputId]);
    }
  }

  // ========== Input Event Handlers ==========

  private async Task OnFindInputKeydown(KeyboardEventArgs e)
  {
    // Shift+Enter goes to the previous match; Escape closes; Ctrl+H toggles the replace row; Tab
    // in either direction jumps to the replace input only while it is shown, otherwise the browser
    // handles Tab.
    if (e.Code == "Enter" || e.Code == "NumpadEnter")
    {
      if (e.ShiftKey)
        NavigateToPreviousMatch();
      else
        NavigateToNextMatch();
    }
    else if (e.Code == "Escape")
      CloseBar();
    else if (e.Code == "KeyH" && e.CtrlKey)
      await ToggleReplace();
    else if (e.Code == "Tab" && ShowReplace && !e.ShiftKey)
      await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementById", [ReplaceInputId]);
    else if (e.Code == "Tab" && e.ShiftKey && ShowReplace)
      await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementById", [ReplaceInputId]);
  }

  private async Task OnReplaceInputKeydown(KeyboardEventArgs e)
  {
    // Enter calls Replace, which checks only for blank text, not the match count; Tab in either
    // direction returns to the find input.
    if (e.Code == "Enter" || e.Code == "NumpadEnter")
      Replace();
    else if (e.Code == "Escape")
      CloseBar();
    else if (e.Code == "KeyH" && e.CtrlKey)
      await ToggleReplace();
    else if (e.Code == "Tab" && !e.ShiftKey)
      await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementById", [FindInputId]);
    else if (e.Code == "Tab" && e.ShiftKey)
      await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementById", [FindInputId]);
  }

  private void OnFindTextChanged(ChangeEventArgs e)
  {
    // A null event value becomes an empty string, so FindText is never null.
    FindText = e.Value?.ToString() ?? "";

    // Clear previous regex error
    ClearRegexError();

    // Cancel previous debounce timer
    _searchDebounceTimer?.Dispose();

    // Create new timer: regex mode 300ms, plain text 50ms
    var delay = UseRegex ? 300 : 50;
    // The period of Infinite makes the timer fire once; each keystroke disposes the previous timer
    // first, so only the last change within the delay sends a search. For example, typing "abc" in
    // plain mode with under 50 ms between keys sends one FindNext with "abc". The callback runs
    // off the render thread, so InvokeAsync moves it back, and it reads FindText when it fires,
    // not when it was scheduled.
    _searchDebounceTimer = new System.Threading.Timer(_ =>
    {
      InvokeAsync(() =>
      {
        OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.FindNext);
      });
    }, null, delay, System.Threading.Timeout.Infinite);
  }

  // ========== Navigation ==========

  private void NavigateToNextMatch()
  {
    // Needs both non-blank text and a known match, so it does nothing until UpdateMatchInfo has
    // reported a total above 0.
    if (!string.IsNullOrWhiteSpace(FindText) && TotalMatches > 0)
      OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.FindNext);
  }

  private void NavigateToPreviousMatch()
  {
    if (!string.IsNullOrWhiteSpace(FindText) && TotalMatches > 0)
      OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.FindPrevious);
  }

  private void FindNext()
  {
    // Whitespace-only text counts as empty here, so the button shows the empty-text error even
    // though the button classes test only for an empty string.
    if (string.IsNullOrWhiteSpace(FindText))
    {
      ShowEmptyError = true;
      return;
    }
    ShowEmptyError = false;
    NavigateToNextMatch();
  }

  private void FindPrevious()
  {
    if (string.IsNullOrWhiteSpace(FindText))
    {
      ShowEmptyError = true;
      return;
    }
    ShowEmptyError = false;
    NavigateToPreviousMatch();
  }

  // ========== Replace ==========

  private void Replace()
  {
    // Sends a single Replace request; which match is replaced is up to the parent.
    if (string.IsNullOrWhiteSpace(FindText))
    {
      ShowEmptyError = true;
      return;
    }
    ShowEmptyError = false;
    OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.Replace);
  }

  private void ReplaceAll()
  {
    // Like Replace, this is sent whatever TotalMatches holds; the button's disabled classes are
    // what stop clicks when nothing matched.
    if (string.IsNullOrWhiteSpace(FindText))
    {
      ShowEmptyError = true;
      return;
    }
    ShowEmptyError = false;
    OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.ReplaceAll);
  }

  // ========== UI State ==========

  private async Task ToggleReplace()
  {
    // The render is awaited before focusing so the replace input exists; the retrying focus call
    // covers the case where it is still not in the DOM.
    ShowReplace = !ShowReplace;
    await InvokeAsync(StateHasChanged);

    if (ShowReplace)
      await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementByIdWithRetry", [ReplaceInputId]);
    else
      await this.VenusJS.DomUtilsInvokeVoidAsync("focusElementById", [FindInputId]);
  }

  private void ToggleCaseSensitive()
  {
    // Re-rendering first shows the button's active state before the parent runs the new search
    // with the flipped option.
    CaseSensitive = !CaseSensitive;
    StateHasChanged();

    // Re-run search if there's active text
    if (!string.IsNullOrWhiteSpace(FindText))
      OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.FindNext);
  }

  private void ToggleWholeWord()
  {
    WholeWord = !WholeWord;
    StateHasChanged();

    if (!string.IsNullOrWhiteSpace(FindText))
      OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.FindNext);
  }

  private void ToggleRegex()
  {
    UseRegex = !UseRegex;
    StateHasChanged();

    if (!string.IsNullOrWhiteSpace(FindText))
      OnAction?.Invoke(FindText, ReplaceText, CaseSensitive, WholeWord, UseRegex, FindReplaceAction.FindNext);
  }

  /// <summary>
  /// Resets the text, match info and empty-text error, while the option toggles, replace-row
  /// visibility and any regex message keep their values. The timer is disposed before OnClose so a
  /// pending debounced search cannot fire after the bar closes.
  /// </summary>
  private void CloseBar()
  {
    // Reset internal state
    FindText = "";
    ReplaceText = "";
    CurrentMatchIndex = 0;
    TotalMatches = 0;
    ShowEmptyError = false;

    // Cleanup timer
    _searchDebounceTimer?.Dispose();
    _searchDebounceTimer = null;

    OnClose?.Invoke();
  }


  /// <summary>
  /// Update match count display (called by parent after search completes).
  /// </summary>
  public void UpdateMatchInfo(int currentIndex, int totalMatches)
  {
    // The parent calls this after each search; for example (0, 0) shows the no-matches text and
    // disables the navigation and replace buttons, while (2, 7) shows 2 of 7.
    CurrentMatchIndex = currentIndex;
    TotalMatches = totalMatches;
    StateHasChanged();
  }

  /// <summary>
  /// Show regex error message below the input box.
  /// </summary>
  public void ShowRegexError(string errorMessage)
  {
    // Any non-empty message switches the find input to its error style and shows the overlay; the
    // next keystroke in the find box clears it.
    RegexErrorMessage = errorMessage;
    StateHasChanged();
  }

  /// <summary>
  /// Clear regex error.
  /// </summary>
  private void ClearRegexError()
  {
    // Skips the re-render when there was no error, since this runs on every keystroke.
    if (!string.IsNullOrEmpty(RegexErrorMessage))
    {
      RegexErrorMessage = "";
      StateHasChanged();
    }
  }

  public async ValueTask DisposeAsync()
  {
    // Only false is passed here, without the root id used when the flag was set.
    await this.VenusJS.KeyboardJSInvokeVoidAsync("setIgnoreGlobalKeyboardShortcuts", [false]);
    _searchDebounceTimer?.Dispose();
  }
}
