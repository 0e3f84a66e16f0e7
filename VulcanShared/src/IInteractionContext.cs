/*
 * The brain page's shared interaction surface, extending IPageContext with the brain, its
 * navigation state, the thought graph and the view controls (plex, tree, cards, note editor,
 * properties) that components reach through it. Components read display and mode state through
 * getters. They change that state through setter methods and async operations that select thoughts
 * and links, add attachments, run tours, preview content and rerender. Events tell subscribers
 * about evicted data, selection and link-selection changes, tools panel visibility, AI chat hide
 * requests and report filter requests. Settable callback properties let a host supply its own
 * file, photo and camera pickers and handle navigation to another brain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Keza.Model;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Controls.Toolbars;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

using Keza;
using static Keza.TextRecognizer;
using Theme = Ixlerio.View.Theme;

public interface IInteractionContext : IPageContext
{
    /// <summary>
    /// Handlers are Funcs that return Task rather than EventHandler delegates, so each subscriber
    /// does its work asynchronously and the code raising the event can await it.
    /// </summary>
    public event Func<object, DataChangedEventArgs, Task> DataEvicted;

    public event Func<object, EventArgs, Task> SelectionChanged;

    public event Func<object, EventArgs, Task> LinkSelectionChanged;
    public Guid InstanceId{ get; }
    public BrainContext BrainContext { get; }
    public NavState NavState { get; }
    public ThoughtGraph Graph { get; }
    public VulcanClientInfo ClientInfo { get; }
    public NoteEditControl NoteEditControl { get; }
    public PlexControl PlexControl { get; }
    public TreeView TreeView { get; }
    public CardsView CardsView { get; }
    public PropertiesDisplay PropertiesDisplay { get; }
    public BrainSettings BrainSettings { get; }
    public PlexContextMenuControl PlexContextMenuControl { get; set; }
    public PlexControlHelper PlexControlHelper { get; set; }
    public Guid BrainId { get; }
    public ThoughtGraph FocusedThoughtGraph { get; }
    public BrainToolbar BrainToolbar { get; }
    public AttachmentOpener AttachmentOpener { get; }
    public ExtendedBrainInfo Brain { get; }
    public NavLocation NavLocation { get; }
    public Theme ContentAreaTheme { get; }
    public bool HasFinishedRendering { get; }
    public string[] IconImageFileTypes { get; }
    public bool CanWrite { get; }
    public int PlexThoughtFontSize { get; }
    public bool AllowPro { get; }
    public bool ShowNav { get; }
    public ToolsPanelType ToolsPanelType { get; }
    public AiChatDisplayMode AiChatDisplayMode { get; }
    public NavigationType NavigationType { get; }
    public CardsDetailLevel CardsDetailLevel { get; }
    public CardsViewMode CardsViewMode { get; }
    public bool ToolsPanelHidden { get; }
    public bool IsEditing { get; }
    public bool IsTouring { get; }
    public bool IsTourPreviousAvailable { get; }
    public string TourPreviousName { get; }
    public string TourName { get; }
    public bool IsTourNextAvailable { get; }
    public string TourNextName { get; }
    public bool HasTourButtonBeenPressed { get; }
    /// <summary>
    /// This is a settable delegate property rather than an event, so assigning it replaces any
    /// handler already held instead of adding another.
    /// </summary>
    public EventHandler CascadingStateChange { get; set; }
    public Thought ActionThought { get; }
    public bool IsInitialized { get; set; }
    public List<Attachment> Attachments { get; }
    public bool IsPresentationMode { get; set; }
    public int TopToolbarHeight { get; set; }

    // Unlinked mentions context tracking
    public TextRange LastContextClickedUnlinkedMentionRange { get; set; }
    public List<SearchResult> CurrentSearchResults { get; set; }

    /// <summary>
    /// These three pending-mention values have separate setters, so a caller that records a pending
    /// unlinked mention has to set each of them for the three to describe the same mention.
    /// </summary>
    public Thought PendingUnlinkedMentionSourceThought { get; set; }
    public int PendingUnlinkedMentionSourceLineNum { get; set; }
    public string PendingUnlinkedMentionPhrase { get; set; }

    // Recently linked unlinked mention source thought ids
    public Dictionary<Guid, DateTime> RecentlyLinkedMentionSourceThoughtIds { get; }

    // Spell Check
    public SimpleCache<string, Tuple<PhraseStatus, object>> GetPhraseCache();

    // Event callback to navigate to an associated brain using a delta, going through the same paths as a command bar navigation link.
    // The destination brain id must be in the association matrix. Note that this event is often raised by MentionsAndAssociationsPanel,
    // but because that's outside the components tree (under div.bigpanel), we can't use normal event propagation in the Blazor model to
    // handle this event, so instead BrainView sets OnNavigateToBrain equal to a method of its own and passes that along down the tree.
    public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    // BrainView / PresenterContext
    public Func<PickOptions, bool, bool, Task<string[]>> OnFilePickerOverrideAsync { get; set; }
    /// <summary>
    /// Returns paths as a string array like the file picker override, but takes no options.
    /// </summary>
    public Func<Task<string[]>> OnPhotoPickerOverrideAsync { get; set; }
    public Func<Task<string[]>> OnTakePhotoOverrideAsync { get; set; }

    // END BrainView / PresenterContext
    EventHandler UpdateToolbars { get; set; }

    Task ShareAsync();

    #region Getters

    List<Thought> GetSelectedThoughts();

    List<Link> GetSelectedLinks();

    /// <summary>
    /// The caller chooses through updatePlex whether the plex view is updated together with the
    /// link selection.
    /// </summary>
    Task SetSelectedLinkIdsAsync(List<Guid> selectedLinkIds, bool updatePlex);

    LinkRelation GetActiveLinkRelation();

    #endregion Getters

    #region Attachments

    /// <summary>
    /// The plural form returns an int count, while the single-path form below returns a bool; both
    /// use DropOperation.None when no drop operation is passed.
    /// </summary>
    Task<int> AddInternalAttachmentsAsync(List<string> uploadPaths, bool isFolderUpload, Guid targetEntityId, EntityType targetEntityType, DropOperation dropOperation = DropOperation.None);

    Task<bool> AddInternalAttachmentAsync(string uploadPath, bool isFolderUpload, Guid targetEntityId, EntityType targetEntityType, DropOperation dropOperation = DropOperation.None);

    /// <summary>
    /// The x and y coordinates are optional and default to null, so a caller can start linking
    /// without a position.
    /// </summary>
    Task StartLinkingAsync(Guid sourceThtId, LinkRelation linkRelation, double? x = null, double? y = null);

    Task SetThoughtIconAsync(List<string> uploadPaths, bool isFolderUpload, Guid targetThoughtId);

    Task<bool> AddUrlAttachmentAsync(string address, Guid targetEntityId, EntityType targetEntityType);

    /// <summary>
    /// Stream variant: a stream carries no path, so the file name, size and UTC last write time are
    /// passed in as separate arguments.
    /// </summary>
    Task<bool> AddInternalAttachmentFromStreamAsync(Stream fileStream, string fileName, long fileSize, DateTime lastWriteTimeUtc, Guid targetEntityId, EntityType targetEntityType);

    #endregion

    SearchInputControl GetSearchInputControlReference();

    SearchOutputControl GetSearchOutputControlReference();

    DayNavigator GetDayNavigatorReference();

    Task RerenderAsync(bool queueCascadingStateChange);

    Task RefreshContentAreaDataAsync();

    /// <summary>
    /// With no arguments it refreshes and rerenders (rerender true) and does not treat the refresh
    /// as an eviction (isEviction false).
    /// </summary>
    Task RefreshDataAndRerenderAsync(bool rerender = true, bool isEviction = false);

    void MaybeAdjustPlexLayout();

    void ReinitializeBackimator();

    Task ToggleWanderAsync();

    /// <summary>
    /// clickedElementId defaults to null when no clicked element is given.
    /// </summary>
    Task RequestEditMode(string clickedElementId = null);

    void SetLatestEditMode(EditorMode mode);

    Task ToggleEditMobile();

    int GetRowHeightPixels();

    Task LoadTourAsync(Attachment attachment);

    Task ShowIconImageAsync();

    void DeleteThoughtIcon();

    Task ViewOpenOrDownloadAttachmentAsync(Attachment attachment);

    Task DoneEditingAsync();

    Task ActivateTourAsync(int delta);

    Task StopTourAsync(bool rerenderOnStop);

    /// <summary>
    /// When only the ids are passed, the plex is updated (updatePlex true) and search stays open
    /// (closeSearch false).
    /// </summary>
    Task SetSelectedThoughtIdsAsync(List<Guid> selectedThoughtIds, bool updatePlex = true, bool closeSearch = false);

    void InitPlexSplitter();

    void ShowTagsMenu();

    void ShowTypesMenu();

    void ShowPinsMenu();

    void ShowSelectionMenu();

    /// <summary>
    /// Only rerender is required. With the defaults the theme is null, CSS variables are not
    /// updated and system bars are still set.
    /// </summary>
    Task SetContentAreaTheme(bool rerender, Theme theme = null, bool updateCssVars = false, bool setSystemBars = true);

    Task UpdateContentViewModeAsync(ContentViewMode mode);

    Task PreviewAttachmentInContentArea(Attachment attachment);

    Task PreviewUrlInContentArea(string url);

    Task PreviewNoteAsTextInContentArea();

    Task CloseContentAreaAttachmentPreviewAsync();

    /// <summary>
    /// FocusedArea is written with its full Venus.Model namespace.
    /// </summary>
    Task ChangeFocusAreaAndAdjustViewModeAsync(Venus.Model.FocusedArea area);

    /// <summary>
    /// The new modifier hides the IPageContext member with the same name. A caller holding an
    /// IInteractionContext binds to this declaration, one holding an IPageContext binds to the base
    /// one, and an implementer must satisfy both.
    /// </summary>
    public new GeneralBrainDialogs GeneralBrainDialogs { get; }

    public new ActiveBrainDialogs ActiveBrainDialogs { get; }

    Task SetBrainSettingAsync(BrainSettingKey key, string val, bool alwaysOverride);

    /// <summary>
    /// alwaysOverride is given once and applies to every key in the dictionary.
    /// </summary>
    Task SetBrainSettingsAsync(Dictionary<BrainSettingKey, string> settingsToUpdate, bool alwaysOverride);

    void SetToolsPanel(ToolsPanelType panel);

    /// <summary>
    /// Nullable, so it holds null when no exclusive filter is stored.
    /// </summary>
    public SearchFilterPrefix? PendingReportExclusiveFilter { get; set; }

    /// <summary>
    /// This event uses Action, so unlike the Task-returning events above its handlers return
    /// nothing and cannot be awaited.
    /// </summary>
    public event Action<SearchFilterPrefix> ReportExclusiveFilterRequested;

    void RequestReportExclusiveFilter(SearchFilterPrefix filter);

    void SetNavigationType(NavigationType navigationType);

    void SetToolsPanelHidden(bool hidden);

    void SetAiChatDisplayMode(AiChatDisplayMode mode);

    void SetCardsDetailLevel(CardsDetailLevel level);

    void SetCardsViewMode(CardsViewMode mode);

    /// <summary>
    /// A standard synchronous EventHandler that carries a bool argument.
    /// </summary>
    public event EventHandler<bool> ToolsPanelHiddenChanged;

    public event EventHandler AiChatHideRequested;

    void RequestHideAiChat();
}
