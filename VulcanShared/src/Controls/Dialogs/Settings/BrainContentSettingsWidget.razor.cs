/*
 * Renders a brain's content settings as a hand-built Blazor render tree, grouped under
 * attachments, notes and other headers, and writes each change back as a string value stored under
 * a BrainSettingKey. The BrainContext is resolved once in InitializeAsync, either taken from the
 * cascaded interaction context or fetched through BrainProvider using the cascaded brain info, and
 * until it exists only a spinner renders. Current values are read on each render through the
 * BrainSettings property for this tab. Each toggle handler derives the new value from the current
 * setting and persists it through SetBrainSettingAsync, then calls the optional OnRefreshPage
 * callback; the notes-related handlers also ask the current brain page to reload its editor
 * settings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using WelreLio.Client;
using WelreLio.Client.ToDoList;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

public class BrainContentSettingsWidget : VenusComponentBase
{
  [CascadingParameter]
  public IInteractionContext? InteractionContext { get; set; }

  [CascadingParameter]
  public ExtendedBrainInfo? EffectiveBrainInfo { get; set; }

  [Parameter]
  public Func<Task>? OnRefreshPage { get; set; }

  [Inject]
  private VenusSession VenusSession { get; set; }
  [Inject]
  private TabState TabState { get; set; }
  [Inject]
  private VulcanClientInfo ClientInfo { get; set; }
  [Inject]
  private BrainProvider BrainProvider { get; set; }
  [Inject]
  private BrainPageLocator BrainPageLocator { get; set; }
  [Inject]
  private ToDoListStateManager ToDoListStateManager { get; set; }
  [Inject]
  private ILocalizer Localizer { get; set; }

  /// <summary>
  /// Assigned only in InitializeAsync; while it is null, BuildRenderTree shows the spinner and
  /// nothing else.
  /// </summary>
  private BrainContext? _brainContext;
  /// <summary>
  /// Stays empty until InitializeAsync fills it with three localized labels in the order None,
  /// FullMatches, All, which is the order the select shows.
  /// </summary>
  private List<string> _unlinkedMentionsOptions = new();
  /// <summary>
  /// These strings must match what GetNotesLineHeightDisplayText produces so the select can show
  /// the stored value; a stored 1.6 formats as "1.6" and matches, while a stored 1.5 would give
  /// "1.5", which is not an option.
  /// </summary>
  private readonly List<string> _notesLineHeightOptions = new()
  {
    "1.2",
    "1.4",
    "1.6",
    "1.8",
    "2.0"
  };
  private BrainContext? BrainContext => _brainContext;
  /// <summary>
  /// Evaluated again on every access rather than cached, and scoped to the current tab through
  /// TabState.TabId, so each render and handler sees what GetCurrentBrainSettings returns at that
  /// moment.
  /// </summary>
  private BrainSettings? BrainSettings => BrainContext?.GetCurrentBrainSettings(TabState.TabId);

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    if (BrainContext == null)
    {
      builder.OpenComponent<Spinner>(0);
      builder.CloseComponent();
      return;
    }

    // Sequence numbers are fixed literals for each call site so the diff stays stable when
    // conditional blocks appear or vanish; the helpers wrap their output in regions, so their own
    // numbering restarting at 0 does not clash with these.
    builder.OpenElement(1, "div");
    builder.AddAttribute(2, "class", "flex flex-col gap-4");

    AddSectionHeader(builder, 3, Localizer["BrainContentSettingsWidget.Attachments"]);

    // The click handler persists the flipped value, while the setter lambda is used by the
    // onchange binder to update the in-memory BrainSettings object.
    AddCheckbox(builder, 4, "radio-check-label", ToggleHeroImagesAsync,
      BrainSettings.HeroImages, value => BrainSettings.HeroImages = value,
      Localizer["BrainContentSettingsWidget.HeroImages"]);

    // The hero image description appears only while the option is on, so turning it off removes
    // this block on the next render.
    if (BrainSettings.HeroImages)
    {
      builder.OpenElement(5, "div");
      builder.AddAttribute(6, "class", "text-xs text-vapp-text-muted ml-8 -mt-2");
      builder.AddContent(7, Localizer["BrainContentSettingsWidget.HeroImagesDescription"]);
      builder.CloseElement();
    }

    // Mobile users never see this option, and its handler cannot be reached from this panel.
    if (!VenusSession.IsMobileUser)
    {
      AddCheckbox(builder, 8, "radio-check-label", ToggleOpenUrlsInSameTargetAsync,
        BrainSettings.OpenUrlsInSameTarget, value => BrainSettings.OpenUrlsInSameTarget = value,
        Localizer["BrainContentSettingsWidget.OpenUrlsInSameTarget"]);
    }

    // Built inline rather than with AddCheckbox because the setting is an enum, not a bool: the
    // box is checked for List, and a click flips the mode with no onchange binder attached.
    builder.OpenElement(9, "label");
    builder.AddAttribute(10, "class", "radio-check-label");
    builder.OpenElement(11, "input");
    builder.AddAttribute(12, "type", "checkbox");
    builder.AddAttribute(13, "class", "checkbox");
    builder.AddAttribute(14, "checked", BrainSettings.AttachmentsViewMode == AttachmentsViewMode.List);
    builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAttachmentsViewModeAsync));
    builder.CloseElement();
    builder.AddContent(16, " ");
    builder.AddContent(17, Localizer["BrainContentSettingsWidget.ViewAttachmentsAsList"]);
    builder.CloseElement();

    AddCheckbox(builder, 18, "radio-check-label", ToggleCompactAttachmentsAsync,
      BrainSettings.CompactAttachments, value => BrainSettings.CompactAttachments = value,
      Localizer["BrainContentSettingsWidget.CompactAttachmentsDisplay"]);

    AddSectionHeader(builder, 19, Localizer["BrainContentSettingsWidget.Notes"]);

    AddSelect(builder, 20, Localizer["BrainContentSettingsWidget.MentionedThoughtNames"],
      _unlinkedMentionsOptions, GetUnlinkedMentionsDisplayText(), OnUnlinkedMentionsChangeAsync);

    // The common-words option only matters while mentions are shown, so it is hidden when the
    // preference is None and indented beneath the select.
    if (BrainSettings.ShowUnlinkedMentionsInNote != NotesMentionedThoughtNamesPreferences.None)
    {
      AddCheckbox(builder, 21, "radio-check-label ml-4", ToggleIgnoreCommonWordsAsync,
        BrainSettings.IgnoreCommonWordsInMentions, value => BrainSettings.IgnoreCommonWordsInMentions = value,
        Localizer["BrainContentSettingsWidget.IgnoreCommonWords"]);
    }

    AddSelect(builder, 22, Localizer["BrainContentSettingsWidget.LineHeight"],
      _notesLineHeightOptions, GetNotesLineHeightDisplayText(), OnNotesLineHeightChangeAsync);

    AddCheckbox(builder, 23, "radio-check-label", ToggleShowMappedLinksAsync,
      BrainSettings.ShowMappedLinks, value => BrainSettings.ShowMappedLinks = value,
      Localizer["BrainContentSettingsWidget.ShowMappedLinks"]);

    AddCheckbox(builder, 24, "radio-check-label", ToggleShowBacklinksAsync,
      BrainSettings.ShowBacklinks, value => BrainSettings.ShowBacklinks = value,
      Localizer["BrainContentSettingsWidget.ShowBacklinks"]);

    AddCheckbox(builder, 25, "radio-check-label", ToggleShowUnlinkedMentionsAsync,
      BrainSettings.ShowUnlinkedMentions, value => BrainSettings.ShowUnlinkedMentions = value,
      Localizer["BrainContentSettingsWidget.ShowUnlinkedMentions"]);

    AddSectionHeader(builder, 26, Localizer["BrainContentSettingsWidget.Other"]);

    AddCheckbox(builder, 27, "radio-check-label", ToggleDisableToDoList,
      BrainSettings.DisableToDoList, value => BrainSettings.DisableToDoList = value,
      Localizer["BrainContentSettingsWidget.DisableToDoList"]);

    builder.CloseElement();
  }

  /// <summary>
  /// Wrapped in a region so callers pass a single sequence number and the inner numbering can start
  /// at 0.
  /// </summary>
  private static void AddSectionHeader(RenderTreeBuilder builder, int sequence, string text)
  {
    builder.OpenRegion(sequence);
    builder.OpenElement(0, "div");
    builder.AddAttribute(1, "class", "text-base font-bold");
    builder.AddContent(2, text);
    builder.CloseElement();
    builder.CloseRegion();
  }

  /// <summary>
  /// Registers both a click handler that persists the change and an onchange binder that writes the
  /// new checked state through setValue; SetUpdatesAttributeName tells the renderer that this
  /// binder updates the checked attribute, so the render tree and the DOM agree.
  /// </summary>
  private void AddCheckbox(RenderTreeBuilder builder, int sequence, string labelClass, Func<Task> onClick, bool isChecked, Action<bool> setValue, string text)
  {
    builder.OpenRegion(sequence);
    builder.OpenElement(0, "label");
    builder.AddAttribute(1, "class", labelClass);
    builder.OpenElement(2, "input");
    builder.AddAttribute(3, "type", "checkbox");
    builder.AddAttribute(4, "class", "checkbox");
    builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
    builder.AddAttribute(6, "checked", BindConverter.FormatValue(isChecked));
    builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setValue, isChecked));
    builder.SetUpdatesAttributeName("checked");
    builder.CloseElement();
    builder.AddContent(8, text);
    builder.CloseElement();
    builder.CloseRegion();
  }

  /// <summary>
  /// The select is given a display string rather than an enum, so initialValue must equal one of
  /// the option strings to appear selected.
  /// </summary>
  private void AddSelect(RenderTreeBuilder builder, int sequence, string labelText, List<string> options, string initialValue, Func<string, Task> onChange)
  {
    builder.OpenRegion(sequence);
    builder.OpenElement(0, "div");
    builder.AddAttribute(1, "class", "flex flex-row items-center gap-2");
    builder.OpenElement(2, "label");
    builder.AddAttribute(3, "class", "text-sm");
    builder.AddContent(4, labelText);
    builder.AddContent(5, ":");
    builder.CloseElement();
    builder.OpenComponent<BasicSelectControl>(6);
    builder.AddComponentParameter(7, "Options", options);
    builder.AddComponentParameter(8, "InitialValue", initialValue);
    builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<string>(this, onChange));
    builder.CloseComponent();
    builder.CloseElement();
    builder.CloseRegion();
  }

  /// <summary>
  /// Throws when neither an interaction context nor brain info is available, or when the lookup
  /// returns nothing, so a bad setup does not leave the spinner showing for good.
  /// </summary>
  protected override async Task InitializeAsync()
  {
    if (InteractionContext != null)
    {
      _brainContext = InteractionContext.BrainContext;
    }
    else
    {
      // Without an interaction context, welrelio must come from EffectiveBrainInfo. Missing it
      // fails initialization instead of leaving the spinner up.
      if (EffectiveBrainInfo == null)
        throw new ArgumentNullException(nameof(EffectiveBrainInfo), "EffectiveBrainInfo must be provided when InteractionContext is not set.");

      // The context is looked up by client id, user id and the brain id from the cascaded info.
      _brainContext = await BrainProvider.TryGetBrainContextAsync(ClientInfo.ClientId, ClientInfo.UserId, EffectiveBrainInfo.Id);

      if (_brainContext == null)
        throw new InvalidOperationException("BrainContext could not be retrieved.");
    }

    // Built after the context is resolved; GetUnlinkedMentionsDisplayText and
    // OnUnlinkedMentionsChangeAsync compare against these same localized strings.
    _unlinkedMentionsOptions = new List<string>
    {
      Localizer["BrainContentSettingsWidget.UnlinkedMentionsNever"],
      Localizer["BrainContentSettingsWidget.UnlinkedMentionsFullMatches"],
      Localizer["BrainContentSettingsWidget.UnlinkedMentionsAll"]
    };
  }

  private async Task ToggleHeroImagesAsync()
  {
    // bool.ToString yields "True" or "False", so it is lowercased to store "true" or "false"; the
    // same pattern is used by every boolean toggle below.
    await SetBrainSettingAsync(BrainSettingKey.Hero_Images, (!BrainSettings.HeroImages).ToString().ToLower());
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  private async Task ToggleOpenUrlsInSameTargetAsync()
  {
    await SetBrainSettingAsync(BrainSettingKey.Web_OpenUrlsInSameTarget, (!BrainSettings.OpenUrlsInSameTarget).ToString().ToLower());
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  private async Task ToggleAttachmentsViewModeAsync()
  {
    // Any mode other than Grid, List included, switches to Grid, so the two values alternate.
    var newMode = BrainSettings.AttachmentsViewMode == AttachmentsViewMode.Grid
      ? AttachmentsViewMode.List
      : AttachmentsViewMode.Grid;

    // Stored as the enum member name, for example "List".
    await SetBrainSettingAsync(BrainSettingKey.AttachmentsViewMode, newMode.ToString());

    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  private async Task ToggleCompactAttachmentsAsync()
  {
    await SetBrainSettingAsync(BrainSettingKey.Compact_Attachments, (!BrainSettings.CompactAttachments).ToString().ToLower());
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  private string GetUnlinkedMentionsDisplayText()
  {
    // Falls back to the first option, or to an empty string if the options have not been built
    // yet.
    if (BrainSettings == null)
      return _unlinkedMentionsOptions.FirstOrDefault() ?? "";

    // Unrecognised preference values show the All label, the same fallback
    // OnUnlinkedMentionsChangeAsync uses in reverse.
    return BrainSettings.ShowUnlinkedMentionsInNote switch
    {
      NotesMentionedThoughtNamesPreferences.None => Localizer["BrainContentSettingsWidget.UnlinkedMentionsNever"],
      NotesMentionedThoughtNamesPreferences.FullMatches => Localizer["BrainContentSettingsWidget.UnlinkedMentionsFullMatches"],
      NotesMentionedThoughtNamesPreferences.All => Localizer["BrainContentSettingsWidget.UnlinkedMentionsAll"],
      _ => Localizer["BrainContentSettingsWidget.UnlinkedMentionsAll"]
    };
  }

  private string GetNotesLineHeightDisplayText()
  {
    if (BrainSettings == null)
      return _notesLineHeightOptions.First();

    // The "0.0" format with invariant culture keeps one decimal and a dot separator: 2 becomes
    // "2.0", matching the option list in any locale.
    return BrainSettings.NotesLineHeight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
  }

  private async Task OnUnlinkedMentionsChangeAsync(string selectedValue)
  {
    // Maps the chosen label back to the enum by comparing it with the localized strings; any text
    // that matches none of them is treated as All.
    var preference = selectedValue == Localizer["BrainContentSettingsWidget.UnlinkedMentionsNever"]
      ? NotesMentionedThoughtNamesPreferences.None
      : selectedValue == Localizer["BrainContentSettingsWidget.UnlinkedMentionsFullMatches"]
        ? NotesMentionedThoughtNamesPreferences.FullMatches
        : selectedValue == Localizer["BrainContentSettingsWidget.UnlinkedMentionsAll"]
          ? NotesMentionedThoughtNamesPreferences.All
          : NotesMentionedThoughtNamesPreferences.All;

    // Persisted as the enum member name, for example "FullMatches".
    await SetBrainSettingAsync(BrainSettingKey.Show_Unlinked_Mentions_In_Note, preference.ToString());

    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();

    // Update editor settings
    if (BrainPageLocator.Current != null)
      await BrainPageLocator.Current.UpdateEditorSettingsAsync();
  }

  private async Task ToggleIgnoreCommonWordsAsync()
  {
    await SetBrainSettingAsync(BrainSettingKey.Ignore_Common_Words_In_Mentions, (!BrainSettings.IgnoreCommonWordsInMentions).ToString().ToLower());
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();

    // Update editor settings
    if (BrainPageLocator.Current != null)
      await BrainPageLocator.Current.UpdateEditorSettingsAsync();
  }

  private async Task OnNotesLineHeightChangeAsync(string selectedValue)
  {
    // An unparsable selection returns early without saving, refreshing or touching the editor.
    if (!double.TryParse(selectedValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lineHeight))
      return;

    // Stored in invariant culture without forced decimals, so selecting "2.0" saves "2" and "1.4"
    // saves "1.4".
    await SetBrainSettingAsync(BrainSettingKey.Notes_Line_Height, lineHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));

    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();

    // Update editor settings
    if (BrainPageLocator.Current != null)
      await BrainPageLocator.Current.UpdateEditorSettingsAsync();
  }

  private async Task ToggleShowMappedLinksAsync()
  {
    await SetBrainSettingAsync(BrainSettingKey.Show_Mapped_Links, (!BrainSettings.ShowMappedLinks).ToString().ToLower());
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  private async Task ToggleShowBacklinksAsync()
  {
    await SetBrainSettingAsync(BrainSettingKey.Show_Backlinks, (!BrainSettings.ShowBacklinks).ToString().ToLower());
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  private async Task ToggleShowUnlinkedMentionsAsync()
  {
    await SetBrainSettingAsync(BrainSettingKey.Show_Unlinked_Mentions, (!BrainSettings.ShowUnlinkedMentions).ToString().ToLower());
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  private async Task ToggleDisableToDoList()
  {
    await SetBrainSettingAsync(BrainSettingKey.Disable_To_Do_List, (!BrainSettings.DisableToDoList).ToString().ToLower());
    // Reads the setting after the save; if it now reports the to-do list as disabled, all tracked
    // to-do list state is cancelled before the page refresh.
    if (BrainSettings.DisableToDoList)
      ToDoListStateManager.CancelAll();
    if (OnRefreshPage != null)
      await OnRefreshPage.Invoke();
  }

  /// <summary>
  /// Routes the write through the interaction context when one exists, otherwise through ClientInfo
  /// with the resolved context and tab state; both paths receive false as their last argument.
  /// </summary>
  private async Task SetBrainSettingAsync(BrainSettingKey key, string value)
  {
    if (InteractionContext != null)
      await InteractionContext.SetBrainSettingAsync(key, value, false);
    else
      await ClientInfo.SetBrainSettingAsync(BrainContext, key, value, TabState, false);
  }
}
