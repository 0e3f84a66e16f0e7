/*
 * A partial Blazor page component that takes route and cascading parameters for a brain view and
 * derives page state from them. Layout properties combine ViewMode, NavLocation, PlexSize and
 * IsEditing into CSS classes and flags. SetContentAreaTheme resolves a theme, then applies CSS
 * variables, system bars and a rerender, each only on request and in that order. The BrainSettings
 * getter also calls SyncBrainSettingsWithUiState whenever the settings instance it returns
 * changes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Search;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Controls.Toolbars;
using VulcanShared.Dialogs;
using VulcanShared.Model;
using VulcanShared.Services;
using Thought = WelreLio.Core.Model.Thought;
using Venus;
using Microsoft.Maui.Storage;

namespace VulcanShared.Pages.BrainView
{
    public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
    {
        [CascadingParameter]
        public MainLayout MainLayout { get; set; }

        [CascadingParameter]
        public RenderFragment DekuMainToolbar { get; set; }

        [Parameter]
        public string FocusedIdString { get; set; }

        [Parameter]
        public string EventIdString { get; set; }

        [Parameter]
        public string UserIdString { get; set; }

        [Parameter]
        public string? BrainIdString { get; set; }

        [Parameter]
        public string ThoughtIdString { get; set; }

        [Parameter]
        public string LinkIdString { get; set; }

        [Parameter]
        public bool EnterEditMode { get; set; }

        [Parameter]
        public bool RestoreContentView { get; set; }

        [Parameter]
        public Action<bool> OnPhoneContentViewChanged { get; set; }

        [Parameter]
        public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

        [Parameter]
        public Func<PickOptions, bool, bool, Task<string[]?>> OnFilePickerOverrideAsync { get; set; }

        [Parameter]
        public Func<Task<string[]?>> OnPhotoPickerOverrideAsync { get; set; }

        [Parameter]
        public Func<Task<string[]?>> OnTakePhotoOverrideAsync { get; set; }

        [Parameter]
        public Action<IInteractionContext> OnBrainPageSetupComplete { get; set; }

        [Parameter]
        public Action<IInteractionContext> OnPlexRenderComplete { get; set; }

        /// <summary>
        /// Called when user opens a brain page to read from it
        /// </summary>
        [Parameter]
        public Action<IInteractionContext> BeginMonitoringBrainDirectory { get; set; }

        /// <summary>
        /// Called when we no longer need to know if edits occur outside our app
        /// </summary>
        [Parameter]
        public Action<IInteractionContext> StopMonitoringBrainDirectory { get; set; }

        public Ixlerio.View.Theme ContentAreaTheme { get; set; }

        /// <summary>
        /// Without a brain context this returns at once, so ContentAreaTheme keeps its previous
        /// value. ContentAreaTheme is assigned before any of the optional steps, so the CSS update,
        /// the system bars and the rerender all receive the newly resolved theme.
        /// </summary>
        public async Task SetContentAreaTheme(bool rerender, Ixlerio.View.Theme theme = null, bool updateCssVars = false, bool setSystemBars = true)
        {
            if (_brainContext == null) return;

            // An explicit theme wins; otherwise it is parsed from welrelio's note style, falling
            // back to the light theme.
            ContentAreaTheme = theme ?? Ixlerio.View.Theme.FromJson(GetNoteStyleJson());

            if (updateCssVars)
            {
                await ApplyBrainThemeAsync(ContentAreaTheme);
            }

            if (setSystemBars)
            {
                // Without a circuit context the window id passed is 0.
                await DekuBridge.SetSystemBarsAsync(
                    ContentAreaTheme,
                    _circuitContext?.WindowId ?? 0);
            }

            if (rerender)
            {
                await RefreshDataAndRerenderAsync();
            }
        }

        private string GetNoteStyleJson()
        {
            // A style that is only whitespace counts as missing, so "  " resolves to the light
            // theme JSON.
            return !string.IsNullOrWhiteSpace(BrainSettings.MarkdownNotesStyle)
                ? BrainSettings.MarkdownNotesStyle
                : Ixlerio.View.Theme.LightModeThemeJson;
        }

        public Guid InstanceId { get; private set; }

        public Guid ThoughtIconImageRequestId
        {
            get
            {
                // Guid.Empty means there is no icon request while either the thought or welrelio
                // is missing.
                if (ContentThought == null || Brain == null) return Guid.Empty;

                // The id depends on the client id, the thought's icon request and the brain's
                // visibility.
                return ImageRequestManager.GetImageRequestId(
                    ClientInfo.ClientId,
                    ContentThought.IconImageRequest,
                    Brain.BrainVisibility);
            }
        }

        public Attachment ThoughtIconAttachment { get; private set; }

        public EventHandler CascadingStateChange { get; set; }

        /// <summary>
        /// Once a load error has been flagged this stays false, even when Graph and BrainContext
        /// are both set.
        /// </summary>
        private bool IsReadyToRender =>
            Graph != null &&
            BrainContext != null &&
            !_loadErrorEncountered;

        /// <summary>
        /// True exactly when no render cancellation tokens remain in the collection.
        /// </summary>
        public bool HasFinishedRendering => _renderCancellationTokens.Count == 0;

        public GeneralBrainDialogs GeneralBrainDialogs { get; private set; }
        public ActiveBrainDialogs ActiveBrainDialogs { get; private set; }

        public PageContainer PageContainer => _pageContainer;

        /* We need to match up heights with this if we ever change them! */
        private string ContentAreaInnerHeightClasses =>
            ShowNav && !IsEditing
                ? ""
                : "flex-1";

        private string ContentAreaInnerWidthAndPlacementClasses =>
            "mx-auto";

        public bool ShowNav => ViewMode is ContentViewMode.Plex or ContentViewMode.Split;

        /// <summary>
        /// With NavLocation.Left, a PlexSize of 25 counts as narrow and 26 does not; any location
        /// other than Left or Right is never narrow.
        /// </summary>
        private bool IsNarrowSideBySide =>
            ShowNav && (NavLocation is NavLocation.Left or NavLocation.Right) && PlexSize <= 25;

        /// <summary>
        /// Each class is appended with a leading space. For example, Plex mode with the nav on the
        /// left at size 20 yields " narrow-text plex-full". Split mode adds no plex class, and
        /// Content mode adds " plex-none".
        /// </summary>
        private string GetClassFromLayout()
        {
            var cssClass = "";

            if (IsNarrowSideBySide)
            {
                cssClass += " narrow-text";
            }

            if (ViewMode == ContentViewMode.Plex)
            {
                cssClass += " plex-full";
            }
            else if (ViewMode == ContentViewMode.Content)
            {
                cssClass += " plex-none";
            }

            return cssClass;
        }


        public BrainToolbar BrainToolbar => _toolbarSection?.BrainToolbar;

        /// <summary>
        /// The note editor inside the attachment preview takes precedence over the one in the
        /// attachments section. The result is null when contentArea is null.
        /// </summary>
        public NoteEditControl NoteEditControl => 
            contentArea?.ContentAreaAttachmentPreview?.PreviewNoteEditControl ??
            contentArea?.AttachmentsAndNoteSection?.NoteEditControl;

        public PropertiesDisplay PropertiesDisplay => contentArea?.PropertiesDisplay;

        public AttachmentOpener AttachmentOpener => GeneralBrainDialogs?.AttachmentOpener;

        public Guid BrainId => Brain?.Id ?? Guid.Empty;

        /// <summary>
        /// Either source can turn indexing off. The history state check is a case-insensitive
        /// substring match, so any state text that contains the marker counts.
        /// </summary>
        private bool SkipAutoIndexingOnLoad => TabState.SkipBrainAutoIndexingOnLoad ||
            ((NavigationManager.HistoryEntryState != null) && NavigationManager.HistoryEntryState.Contains(
             "skip-brain-auto-indexing", StringComparison.InvariantCultureIgnoreCase));
        /// <summary>
        /// False while no brain is loaded.
        /// </summary>
        public bool CanWrite => Brain?.AccessContext.CanWrite ?? false;
        /// <summary>The settings read while no brain context is loaded: all defaults.</summary>
        private readonly WelreLio.Core.BrainSettings _fallbackBrainSettings = WelreLio.Core.BrainSettings.Build([], Guid.Empty);

        public WelreLio.Core.BrainSettings BrainSettings
        {
            // Settings are looked up by TabState.TabId, so different tabs can see different
            // settings. The defaults are used while no brain context exists.
            get
            {
                var current = _brainContext?.GetCurrentBrainSettings(TabState.TabId)
                                ?? _fallbackBrainSettings;

                // The comparison is by reference. A new instance triggers a UI sync even when its
                // contents are equal, and repeated reads of the same instance do not trigger one.
                // Reading this property therefore has a side effect.
                if (!ReferenceEquals(_activeBrainSettings, current))
                {
                    _activeBrainSettings = current;

                    SyncBrainSettingsWithUiState(current);
                }

                return current;
            }
        }
    }
}
