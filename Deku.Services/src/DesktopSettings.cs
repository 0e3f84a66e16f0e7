/*
 * Exposes desktop application settings as typed properties over string keys kept by the
 * CoreSettings base class, reading through GetValue and writing through UpdateValue.
 * InitializeAsync runs the base initialization first, then registers the keys with their defaults
 * in one concurrent batch over a single connection. Last, it moves the older drag-and-drop
 * move-files flag into the newer disposition setting. Most properties pass values straight
 * through. A few add logic: two JSON-backed collections, a license expiry date checked through
 * LicenseUtilities and cached by date, a Windows override for embedded attachment previews, and a
 * lazily loaded list of hidden command ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace Deku.Services;

/// <summary>
/// Needs the connection manager for storage and the platform info only for its machine signature,
/// which feeds the license check in LVUntil.
/// </summary>
public class DesktopSettings : CoreSettings
{
    // we rename the key to 'deku' to avoid conflict with Vulcan
    public const string ApplicationStateKey = "application.state.deku";

    /// <summary>
    /// The strings below are the persisted keys. Renaming a field changes nothing stored, but
    /// changing a string means values saved under the old string are no longer read.
    /// </summary>
    static readonly string MainWindow_Bounds = "mainwindow.bounds";

    static readonly string Icon_Category = "icon.category";
    static readonly string Icon_FindMethod = "icon.findmethod";
    static readonly string Icon_SearchText = "icon.searchtext";
    static readonly string Icon_RecentPaths = "icon.recentpaths";

    static readonly string Update_LastCheck = "update.lastcheck";
    static readonly string Update_PendingUpdateVersion = "update.pendingupdateversion";
    static readonly string Update_IgnoreVersion = "update.ignoreversion";
    static readonly string Update_IgnorePaidVersion = "update.ignorepaidversion";
    static readonly string Update_LastVersionUpdatedTo = "update.lastversionupdatedto";
    static readonly string Update_Channel = "update.channel";
    static readonly string Update_IgnoreRecommendedVersionForBrains = "update.ignorerecommendedversionforbrains";

    /// <summary>
    /// Same string as the public ApplicationStateKey, so both refer to one stored entry.
    /// </summary>
    static readonly string Application_State = "application.state.deku";
    static readonly string Application_ExportPath = "application.exportpath";
    static readonly string Application_ThemeExportPath = "application.themeexportpath";
    static readonly string Application_LastExportFolderPath = "application.lastexportfolderpath";
    static readonly string Application_LastBackupFolderPath = "application.lastbackupfolderpath";
    static readonly string Application_Skin = "application.skin";
    static readonly string Application_CompactWindowTitle = "application.compactwindowtitle";

    static readonly string Wallpaper_LastSelectedFolder = "wallpaper.lastselectedfolder";

    static readonly string Layout_ContentSplitter = "layout.contentsplitter";

    static readonly string Application_LastUserId = "application.lastuserid";

    static readonly string PdfViewer_PdfViewerScaleMode = "pdfviewer.scalemode";
    static readonly string PdfViewer_PdfViewerZoom = "pdfviewer.zoom";

    static readonly string Preferences_UpdateContentOnHover = "preferences.updatecontentonhover";
    static readonly string Preferences_ContentPreviewsForSearch = "preferences.contentpreviewsforsearch";
    static readonly string Preferences_PdfPreviewsForSearch = "preferences.pdfpreviewsforsearch";
    static readonly string Preferences_SkipAuthenticationScreen = "preferences.skipauthenticationscreen";
    static readonly string Preferences_AllowOfflineAccess = "preferences.allowofflineaccess";
    static readonly string Preferences_IsCreateThoughtDialogExpanded = "preferences.iscreatethoughtdialogexpanded";
    static readonly string Preferences_IsThoughtPropertiesDialogExpanded = "preferences.isthoughtpropertiesdialogexpanded";
    static readonly string Preferences_AttachentDetailsWhenOpening = "preferences.attachmentdetailswhenopening";
    static readonly string Preferences_AttachmentInfoExpanded = "preferences.attachmentinfoexpanded";
    static readonly string Preferences_EmbeddedBrowser = "preferences.embeddedbrowser";
    static readonly string Preferences_ShowAccountsOnBrainsList = "preferences.showaccountsonbrainslist";
    static readonly string Preferences_HideBrainNameInTab = "preferences.hideBrainNameInTab";
    static readonly string Preferences_EmbeddedAttachmentPreview = "preferences.embeddedattachmentpreview";
    static readonly string Preferences_DragAndDropAttachmentDisposition = "preferences.draganddropattachmentdisposition";
    static readonly string Preferences_ShowTipAtStartup = "preferences.showtipatstartup";
    static readonly string Preferences_TurnOffWDSWarning = "preferences.turnoffwdswarning";
    static readonly string Preferences_TipNumber = "preferences.tipnumber";
    static readonly string Preferences_ShowAttachmentWhenNotesIsEmpty = "preferences.showattachmentwhennotesisempty";
    static readonly string Preferences_BrainsSortCriteria = "preferences.brainssortcriteria";
    static readonly string Preferences_UseCustomMenus = "preferences.usecustommenus";
    static readonly string Preferences_HiddenCommands = "preferences.hiddencommands";
    /// <summary>
    /// Uses the same '.deku' suffix as the application-state key, so it is a separate entry from a
    /// plain 'preferences.autoupdatecheck' key.
    /// </summary>
    static readonly string Preferences_AutoUpdateCheck = "preferences.autoupdatecheck.deku";
    static readonly string Preferences_ShouldTreatWindowsTouchesAsMouseEvents = "preferences.touchesasmouseevents";
    static readonly string Preferences_ConserveEnergy = "preferences.conserveenergy";
    static readonly string Preferences_ReportSortOrder = "preferences.reportsortorder";
    static readonly string Preferences_DisableHardwareRendering = "preferences.disablehardwarerendering";
    static readonly string Preferences_DisableToDoList = "preferences.disabletodolist";
    static readonly string Preferences_SyncOnApplicationExit = "preferences.synconapplicationexit";
    static readonly string Preferences_IgnoreGraphicsTest = "preferences.ignoregraphicstest";
    static readonly string Preferences_LastEarlyReleaseWarningDate = "preferences.lastearlyreleasewarningdate";
    static readonly string Preferences_DisableBackgroundTasks = "preferences.disablebackgroundtasks";

    static readonly string ExpandedThoughts_SlotsByBrain = "expandedthoughts.slotsbybrain";

    /// <summary>
    /// Older boolean key that no property exposes. It is read only by the migration at the end of
    /// InitializeAsync and then deleted.
    /// </summary>
    static readonly string Preferences_DnDMoveFiles = "preferences.movefilesondnd";

    /// <summary>
    /// The license entries are stored under preferences.* strings that do not match their field
    /// names. Anything reading the store directly must use these strings.
    /// </summary>
    static readonly string License_Version = "preferences.alt";
    static readonly string License_ValidUntil = "preferences.extras";
    static readonly string License_HashCheck = "preferences.update";
    static readonly string License_AccountType = "preferences.type";
    static readonly string License_Message = "preferences.message";
    static readonly string License_ServicesUntil = "preferences.inst";

    /// <summary>
    /// Null until IsCommandHiddenFromCustomThoughtContextMenu first loads it from
    /// Preferences_HiddenCommands. After that it is the in-memory copy, written back whole on each
    /// change.
    /// </summary>
    List<string> hiddenCommands;
    /// <summary>
    /// Built in the constructor from the machine signature and used only by the LVUntil getter.
    /// </summary>
    LicenseUtilities _licenseUtilities;
    /// <summary>
    /// Last stored expiry date that passed IsValid. It starts at MinValue, so a stored MinValue
    /// matches it without a check.
    /// </summary>
    DateTime lastValidatedTime = DateTime.MinValue;

    public string LastIconCategory
    {
        get => GetValue<string>(Icon_Category);
        set => UpdateValue(Icon_Category, value);
    }

    public string LastIconFindMethod
    {
        get => GetValue<string>(Icon_FindMethod);
        set => UpdateValue(Icon_FindMethod, value);
    }

    public string LastIconSearchText
    {
        get => GetValue<string>(Icon_SearchText);
        set => UpdateValue(Icon_SearchText, value);
    }

    public string RecentIconPaths
    {
        get => GetValue<string>(Icon_RecentPaths);
        set => UpdateValue(Icon_RecentPaths, value);
    }

    /// <summary>
    /// Registered with RectangleF.Empty as its default, so an empty rectangle means no bounds have
    /// been saved yet.
    /// </summary>
    public RectangleF MainWindowBounds
    {
        get => GetValue<RectangleF>(MainWindow_Bounds);
        set => UpdateValue(MainWindow_Bounds, value);
    }

    public DateTime LastUpdateCheck
    {
        get => GetValue<DateTime>(Update_LastCheck);
        set => UpdateValue(Update_LastCheck, value);
    }

    /// <summary>
    /// Registered with default 0. It is one of the inputs LVUntil passes to IsValid.
    /// </summary>
    public int LVer
    {
        get => GetValue<int>(License_Version);
        set => UpdateValue(License_Version, value);
    }

    /// <summary>
    /// Registered with an empty-string default. It is passed to IsValid together with the date,
    /// LVer and AccountType.
    /// </summary>
    public string LHCheck
    {
        get => GetValue<string>(License_HashCheck);
        set => UpdateValue(License_HashCheck, value);
    }

    /// <summary>
    /// The getter returns the stored date only after it passes the license check and returns
    /// DateTime.MinValue otherwise. The setter stores any date unchecked.
    /// </summary>
    public DateTime LVUntil
    {
        get
        {
            var date = GetValue<DateTime>(License_ValidUntil);
            // Validity is cached on the date alone. While the stored date still equals the last
            // accepted one, changes to LVer, AccountType or LHCheck are not checked again.
            if (date == lastValidatedTime) return date;
            // Example: the stored date changes to D. The next read calls IsValid with D and the
            // three other stored values. If it passes, D is cached and later reads return D
            // without calling IsValid. If it fails, MinValue is returned and the next read checks
            // again.
            if (_licenseUtilities.IsValid(date, LVer, AccountType, LHCheck))
            {
                lastValidatedTime = date;
                return date;
            }
            return DateTime.MinValue;
        }
        set => UpdateValue(License_ValidUntil, value);
    }

    /// <summary>
    /// Read and written as stored, with no license check, unlike LVUntil.
    /// </summary>
    public DateTime ServicesUntil
    {
        get => GetValue<DateTime>(License_ServicesUntil);
        set => UpdateValue(License_ServicesUntil, value);
    }

    /// <summary>
    /// Registered with AccountType.Free as its default. It is also an input to the LVUntil check.
    /// </summary>
    public AccountType AccountType
    {
        get => GetValue<AccountType>(License_AccountType);
        set => UpdateValue(License_AccountType, value);
    }

    public string LicenseMessage
    {
        get => GetValue<string>(License_Message);
        set => UpdateValue(License_Message, value);
    }

    /// <summary>
    /// The four Version settings are registered with null defaults, so callers must handle null
    /// before a version has been stored.
    /// </summary>
    public Version PendingUpdateVersion
    {
        get => GetValue<Version>(Update_PendingUpdateVersion);
        set => UpdateValue(Update_PendingUpdateVersion, value);
    }

    public Version IgnoreUpdateVersion
    {
        get => GetValue<Version>(Update_IgnoreVersion);
        set => UpdateValue(Update_IgnoreVersion, value);
    }

    public Version IgnorePaidUpdateVersion
    {
        get => GetValue<Version>(Update_IgnorePaidVersion);
        set => UpdateValue(Update_IgnorePaidVersion, value);
    }

    public Version LastVersionUpdatedTo
    {
        get => GetValue<Version>(Update_LastVersionUpdatedTo);
        set => UpdateValue(Update_LastVersionUpdatedTo, value);
    }

    public string UpdateChannel
    {
        // Starts as DefaultUpdateChannel, the name of the Beta distribution channel.
        get => GetValue<string>(Update_Channel);
        set => UpdateValue(Update_Channel, value);
    }

    /// <summary>
    /// Stored as a JSON string rather than as a set. Each get deserializes a new set, so changing
    /// the returned set saves nothing until it is assigned back.
    /// </summary>
    public HashSet<Guid> IgnoreRecommendedVersionForBrains
    {
        get
        {
            var json = GetValue<string>(Update_IgnoreRecommendedVersionForBrains);
            // Unlike ExpandedThoughtsSlotsByBrain, there is no IsNullOrEmpty guard before
            // deserializing, even though the registered default and the null-setter value are both
            // an empty string.
            var brains = JsonConvert.DeserializeObject<HashSet<Guid>>(json);

            // A null deserialization result becomes an empty set, so callers never get null from
            // this getter.
            return brains ?? new HashSet<Guid>();
        }
        set
        {
            // Null is stored as an empty string, the same value the key is registered with.
            var serialized = value == null ? "" : JsonConvert.SerializeObject(value);
            UpdateValue(Update_IgnoreRecommendedVersionForBrains, serialized);
        }
    }

    /// <summary>
    /// Stored as JSON keyed by brain id. Each get builds a new dictionary, so edits persist only
    /// when the whole dictionary is assigned back.
    /// </summary>
    public Dictionary<Guid, List<ExpandedThoughtsSlot>> ExpandedThoughtsSlotsByBrain
    {
        get
        {
            var json = GetValue<string>(ExpandedThoughts_SlotsByBrain);
            var slots = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Dictionary<Guid, List<ExpandedThoughtsSlot>>>(json);
            return slots ?? new Dictionary<Guid, List<ExpandedThoughtsSlot>>();
        }
        set
        {
            // Null is stored as an empty string, matching the registered default and the guard in
            // the getter.
            var serialized = value == null ? "" : JsonConvert.SerializeObject(value);
            UpdateValue(ExpandedThoughts_SlotsByBrain, serialized);
        }
    }

    /// <summary>
    /// The export, folder and skin paths below are registered with null defaults, so a null return
    /// means nothing has been chosen yet.
    /// </summary>
    public string ExportPath
    {
        get => GetValue<string>(Application_ExportPath);
        set => UpdateValue(Application_ExportPath, value);
    }

    public string ThemeExportPath
    {
        get => GetValue<string>(Application_ThemeExportPath);
        set => UpdateValue(Application_ThemeExportPath, value);
    }

    public string LastExportFolderPath
    {
        get => GetValue<string>(Application_LastExportFolderPath);
        set => UpdateValue(Application_LastExportFolderPath, value);
    }

    public string LastBackupFolderPath
    {
        get => GetValue<string>(Application_LastBackupFolderPath);
        set => UpdateValue(Application_LastBackupFolderPath, value);
    }

    public string LastWallpaperSelectedFolder
    {
        get => GetValue<string>(Wallpaper_LastSelectedFolder);
        set => UpdateValue(Wallpaper_LastSelectedFolder, value);
    }

    public string Skin
    {
        get => GetValue<string>(Application_Skin);
        set => UpdateValue(Application_Skin, value);
    }

    /// <summary>
    /// Registered with true as its default.
    /// </summary>
    public bool CompactWindowTitle
    {
        get => GetValue<bool>(Application_CompactWindowTitle);
        set => UpdateValue(Application_CompactWindowTitle, value);
    }

    /// <summary>
    /// Registered with a null list default, so callers should expect null before any window state
    /// has been saved.
    /// </summary>
    public List<PersistentWindowState> PersistentApplicationState
    {
        get => GetValue<List<PersistentWindowState>>(Application_State);
        set => UpdateValue(Application_State, value);
    }

    /// <summary>
    /// Registered with -1 as its default.
    /// </summary>
    public double LastContentSplitterPosition
    {
        get => GetValue<double>(Layout_ContentSplitter);
        set => UpdateValue(Layout_ContentSplitter, value);
    }

    public Guid LastUserId
    {
        // Registered with Account.LOCAL_USER_ID as its default.
        get => GetValue<Guid>(Application_LastUserId);
        set => UpdateValue(Application_LastUserId, value);
    }

    public float PdfViewerZoom
    {
        // Registered with 1 as its default.
        get => GetValue<float>(PdfViewer_PdfViewerZoom);
        set => UpdateValue(PdfViewer_PdfViewerZoom, value);
    }

    public bool SkipAuthenticationScreen
    {
        get => GetValue<bool>(Preferences_SkipAuthenticationScreen);
        set => UpdateValue(Preferences_SkipAuthenticationScreen, value);
    }

    public bool AllowOfflineAccess
    {
        get => GetValue<bool>(Preferences_AllowOfflineAccess);
        set => UpdateValue(Preferences_AllowOfflineAccess, value);
    }

    public bool ShowAttachmentWhenNotesIsEmpty
    {
        get => GetValue<bool>(Preferences_ShowAttachmentWhenNotesIsEmpty);
        set => UpdateValue(Preferences_ShowAttachmentWhenNotesIsEmpty, value);
    }

    public bool ShouldTreatWindowsTouchesAsMouseEvents
    {
        get => GetValue<bool>(Preferences_ShouldTreatWindowsTouchesAsMouseEvents);
        set => UpdateValue(Preferences_ShouldTreatWindowsTouchesAsMouseEvents, value);
    }

    public bool IsCreateThoughtDialogExpanded
    {
        get => GetValue<bool>(Preferences_IsCreateThoughtDialogExpanded);
        set => UpdateValue(Preferences_IsCreateThoughtDialogExpanded, value);
    }

    public bool IsThoughtPropertiesDialogExpanded
    {
        get => GetValue<bool>(Preferences_IsThoughtPropertiesDialogExpanded);
        set => UpdateValue(Preferences_IsThoughtPropertiesDialogExpanded, value);
    }

    public bool ShowTipAtStartup
    {
        get => GetValue<bool>(Preferences_ShowTipAtStartup);
        set => UpdateValue(Preferences_ShowTipAtStartup, value);
    }

    public bool TurnOffWDSWarning
    {
        get => GetValue<bool>(Preferences_TurnOffWDSWarning);
        set => UpdateValue(Preferences_TurnOffWDSWarning, value);
    }

    public bool AttachmentInfoExpanded
    {
        get => GetValue<bool>(Preferences_AttachmentInfoExpanded);
        set => UpdateValue(Preferences_AttachmentInfoExpanded, value);
    }

    public int TipNumber
    {
        get => GetValue<int>(Preferences_TipNumber);
        set => UpdateValue(Preferences_TipNumber, value);
    }

    public bool UpdateContentOnHover
    {
        get => GetValue<bool>(Preferences_UpdateContentOnHover);
        set => UpdateValue(Preferences_UpdateContentOnHover, value);
    }

    public bool ContentPreviewsForSearch
    {
        get => GetValue<bool>(Preferences_ContentPreviewsForSearch);
        set => UpdateValue(Preferences_ContentPreviewsForSearch, value);
    }

    public bool PdfPreviewsForSearch
    {
        get => GetValue<bool>(Preferences_PdfPreviewsForSearch);
        set => UpdateValue(Preferences_PdfPreviewsForSearch, value);
    }

    public bool AttachentDetailsWhenOpening
    {
        get => GetValue<bool>(Preferences_AttachentDetailsWhenOpening);
        set => UpdateValue(Preferences_AttachentDetailsWhenOpening, value);
    }

    public bool EmbeddedBrowser
    {
        get => GetValue<bool>(Preferences_EmbeddedBrowser);
        set => UpdateValue(Preferences_EmbeddedBrowser, value);
    }

    public bool EmbeddedAttachmentPreview
    {
        // On Windows the getter always returns false, whatever is stored. The setter still writes,
        // so the stored value only takes effect on other platforms.
        get => BackendPlatformInfo.IsWindows ? false : GetValue<bool>(Preferences_EmbeddedAttachmentPreview);
        set => UpdateValue(Preferences_EmbeddedAttachmentPreview, value);
    }

    public bool HideBrainNameInTab
    {
        get => GetValue<bool>(Preferences_HideBrainNameInTab);
        set => UpdateValue(Preferences_HideBrainNameInTab, value);
    }

    /// <summary>
    /// Registered with External as its default. The migration in InitializeAsync may overwrite it
    /// once with one of the Internal values.
    /// </summary>
    public AttachmentDisposition DragAndDropAttachmentDisposition
    {
        get => GetValue<AttachmentDisposition>(Preferences_DragAndDropAttachmentDisposition);
        set => UpdateValue(Preferences_DragAndDropAttachmentDisposition, value);
    }

    /// <summary>
    /// Registered with ReportSortOrder.Name as its default.
    /// </summary>
    public ReportSortOrder ReportsSortOrder
    {
        get => GetValue<ReportSortOrder>(Preferences_ReportSortOrder);
        set => UpdateValue(Preferences_ReportSortOrder, value);
    }

    /// <summary>
    /// Registered with BrainsSortCriterias.Name as its default.
    /// </summary>
    public BrainsSortCriterias BrainsSortCriteria
    {
        get => GetValue<BrainsSortCriterias>(Preferences_BrainsSortCriteria);
        set => UpdateValue(Preferences_BrainsSortCriteria, value);
    }

    public bool UseCustomThoughtContextMenu
    {
        get => GetValue<bool>(Preferences_UseCustomMenus);
        set => UpdateValue(Preferences_UseCustomMenus, value);
    }

    /// <summary>
    /// Registered with AutoUpdateCheck.Always as its default.
    /// </summary>
    public AutoUpdateCheck AutoUpdateCheck
    {
        get => GetValue<AutoUpdateCheck>(Preferences_AutoUpdateCheck);
        set => UpdateValue(Preferences_AutoUpdateCheck, value);
    }

    public bool ShowAccountsOnBrainsList
    {
        get => GetValue<bool>(Preferences_ShowAccountsOnBrainsList);
        set => UpdateValue(Preferences_ShowAccountsOnBrainsList, value);
    }

    public bool DisableHardwareRendering
    {
        get => GetValue<bool>(Preferences_DisableHardwareRendering);
        set => UpdateValue(Preferences_DisableHardwareRendering, value);
    }

    public bool DisableToDoList
    {
        get => GetValue<bool>(Preferences_DisableToDoList);
        set
        {
            // Reads the stored value first and skips UpdateValue when nothing changes. The same
            // pattern is used in SyncOnApplicationExit and IgnoreGraphicsTest.
            if (DisableToDoList == value)
            {
                return;
            }
            UpdateValue(Preferences_DisableToDoList, value);
        }
    }

    public bool SyncOnApplicationExit
    {
        get => GetValue<bool>(Preferences_SyncOnApplicationExit);
        set
        {
            if (SyncOnApplicationExit == value)
            {
                return;
            }
            UpdateValue(Preferences_SyncOnApplicationExit, value);
        }
    }

    public bool IgnoreGraphicsTest
    {
        get => GetValue<bool>(Preferences_IgnoreGraphicsTest);
        set
        {
            if (IgnoreGraphicsTest == value)
            {
                return;
            }
            UpdateValue(Preferences_IgnoreGraphicsTest, value);
        }
    }

    public bool DisableBackgroundTasks
    {
        get => GetValue<bool>(Preferences_DisableBackgroundTasks);
        set => UpdateValue(Preferences_DisableBackgroundTasks, value);
    }

    public DateTime LastEarlyReleaseWarningDate
    {
        get => GetValue<DateTime>(Preferences_LastEarlyReleaseWarningDate);
        set => UpdateValue(Preferences_LastEarlyReleaseWarningDate, value);
    }

    /// <summary>
    /// Adds or removes one command id and persists the whole list only when membership actually
    /// changes. Setting the current state again writes nothing.
    /// </summary>
    public void SetIsCommandHiddenFromCustomMenus(string id, bool hidden)
    {
        // Either branch calls IsCommandHiddenFromCustomThoughtContextMenu before touching
        // hiddenCommands, which loads the list if it is still null. Add and Remove therefore never
        // run on a null list.
        if (hidden && !IsCommandHiddenFromCustomThoughtContextMenu(id))
        {
            // An id is added only when it is absent, so repeated calls never create duplicates in
            // the stored list.
            hiddenCommands.Add(id);
            // The full list is written each time, so the stored list matches the in-memory copy
            // after every change.
            UpdateValue(Preferences_HiddenCommands, hiddenCommands);
        }
        else if (!hidden && IsCommandHiddenFromCustomThoughtContextMenu(id))
        {
            // Runs only when the id is present, so Remove always finds it.
            hiddenCommands.Remove(id);
            UpdateValue(Preferences_HiddenCommands, hiddenCommands);
        }
    }

    /// <summary>
    /// Loads the hidden-command list on first use and answers later calls from the cached copy.
    /// Values written to the store by other means after the first load are not seen.
    /// </summary>
    public bool IsCommandHiddenFromCustomThoughtContextMenu(string id)
    {
        if (hiddenCommands == null)
        {
            hiddenCommands = GetValue<List<string>>(Preferences_HiddenCommands);
            // Falls back to an empty list when nothing usable is stored, so later Contains, Add
            // and Remove calls never see null.
            hiddenCommands ??= new List<string> { };
        }
        return hiddenCommands.Contains(id);
    }

    /// <summary>
    /// Used as the registered default for Update_Channel in InitializeAsync.
    /// </summary>
    public string DefaultUpdateChannel => DistributionChannel.Beta.ToString();

    public DesktopSettings(IClientDataConnectionManager clientDataConnectionManager, BackendPlatformInfo backendPlatformInfo) : base(clientDataConnectionManager)
    {
        // LicenseUtilities is bound to this machine's signature, so LVUntil validates stored
        // license data against the current machine.
        _licenseUtilities = new LicenseUtilities(backendPlatformInfo.MachineSignature);
    }

    protected override async Task InitializeAsync()
    {
        // The base initialization runs first, before any of this class's keys are registered.
        await base.InitializeAsync();

        // One connection is shared by all the registrations below and disposed when the method
        // returns.
        using var conn = clientDataConnectionManager.GetConnection();

        // All registrations run concurrently and are awaited together. Keys with possibly null
        // defaults use InitNullableValueAsync, and value-type defaults use
        // InitNonNullableValueAsync.
        await Task.WhenAll(new List<Task>
        {
            InitNullableValueAsync(conn, Icon_Category, ""),
            InitNullableValueAsync(conn, Icon_FindMethod, ""),
            InitNullableValueAsync(conn, Icon_SearchText, ""),
            InitNullableValueAsync(conn, Icon_RecentPaths, ""),
            InitNonNullableValueAsync(conn, MainWindow_Bounds, RectangleF.Empty),
            InitNonNullableValueAsync(conn, Update_LastCheck, DateTime.MinValue),
            InitNonNullableValueAsync(conn, License_Version, 0),
            InitNonNullableValueAsync(conn, License_ValidUntil, DateTime.MinValue),
            InitNonNullableValueAsync(conn, License_ServicesUntil, DateTime.MinValue),
            InitNullableValueAsync(conn, License_HashCheck, ""),
            InitNullableValueAsync(conn, Update_PendingUpdateVersion, (Version)null),
            InitNullableValueAsync(conn, Update_IgnoreVersion, (Version)null),
            InitNullableValueAsync(conn, Update_IgnorePaidVersion, (Version)null),
            InitNullableValueAsync(conn, Update_LastVersionUpdatedTo, (Version)null),
            InitNullableValueAsync(conn, Update_Channel, DefaultUpdateChannel),
            InitNullableValueAsync(conn, Update_IgnoreRecommendedVersionForBrains, ""),

            InitNullableValueAsync(conn, Application_ExportPath, (string)null),
            InitNullableValueAsync(conn, Application_ThemeExportPath, (string)null),
            InitNullableValueAsync(conn, Application_LastExportFolderPath, (string)null),
            InitNullableValueAsync(conn, Application_LastBackupFolderPath, (string)null),
            InitNullableValueAsync(conn, Application_Skin, (string)null),
            InitNonNullableValueAsync(conn, Application_CompactWindowTitle, true),

            InitNullableValueAsync(conn, Application_State, (List<PersistentWindowState>)null),

            InitNullableValueAsync(conn, Wallpaper_LastSelectedFolder, (string)null),

            InitNonNullableValueAsync(conn, Layout_ContentSplitter, -1d),

            InitNonNullableValueAsync(conn, Preferences_AttachmentInfoExpanded, false),

            InitNonNullableValueAsync(conn, Application_LastUserId, Account.LOCAL_USER_ID),

            InitNonNullableValueAsync(conn, PdfViewer_PdfViewerZoom, 1f),

            InitNonNullableValueAsync(conn, Preferences_ShowTipAtStartup, true),
            InitNonNullableValueAsync(conn, Preferences_TurnOffWDSWarning, false),
            InitNonNullableValueAsync(conn, Preferences_TipNumber, 0),
            InitNonNullableValueAsync(conn, Preferences_UpdateContentOnHover, false),
            InitNonNullableValueAsync(conn, Preferences_ContentPreviewsForSearch, true),
            InitNonNullableValueAsync(conn, Preferences_PdfPreviewsForSearch, false),
            InitNonNullableValueAsync(conn, Preferences_SkipAuthenticationScreen, false),
            InitNonNullableValueAsync(conn, Preferences_AllowOfflineAccess, false),
            InitNonNullableValueAsync(conn, Preferences_ShowAttachmentWhenNotesIsEmpty, false),
            InitNonNullableValueAsync(conn, Preferences_IsCreateThoughtDialogExpanded, false),
            InitNonNullableValueAsync(conn, Preferences_IsThoughtPropertiesDialogExpanded, false),
            InitNonNullableValueAsync(conn, Preferences_EmbeddedBrowser, true),
            InitNonNullableValueAsync(conn, Preferences_HideBrainNameInTab, false),
            InitNonNullableValueAsync(conn, Preferences_EmbeddedAttachmentPreview, true),
            InitNonNullableValueAsync(conn, Preferences_AttachentDetailsWhenOpening, false),
            InitNonNullableValueAsync<BrainsSortCriterias>(conn, Preferences_BrainsSortCriteria, BrainsSortCriterias.Name),
            InitNonNullableValueAsync(conn, License_AccountType, AccountType.Free),
            InitNullableValueAsync(conn, License_Message, ""),
            InitNonNullableValueAsync(conn, Preferences_DragAndDropAttachmentDisposition, AttachmentDisposition.External),
            InitNonNullableValueAsync(conn, Preferences_ReportSortOrder, ReportSortOrder.Name),
            InitNonNullableValueAsync(conn, Preferences_UseCustomMenus, false),
            InitNullableValueAsync(conn, Preferences_HiddenCommands, new List<string> { }),
            InitNonNullableValueAsync(conn, Preferences_AutoUpdateCheck, AutoUpdateCheck.Always),
            InitNonNullableValueAsync(conn, Preferences_ShouldTreatWindowsTouchesAsMouseEvents, false),
            InitNonNullableValueAsync(conn, Preferences_ShowAccountsOnBrainsList, true),
            InitNonNullableValueAsync(conn, Preferences_ConserveEnergy, true),
            InitNonNullableValueAsync(conn, Preferences_DisableHardwareRendering, false),

            InitNonNullableValueAsync(conn, Preferences_DisableToDoList, false),
            InitNonNullableValueAsync(conn, Preferences_SyncOnApplicationExit, true),
            InitNonNullableValueAsync(conn, Preferences_IgnoreGraphicsTest, false),
            InitNonNullableValueAsync(conn, Preferences_LastEarlyReleaseWarningDate, DateTime.MinValue),
            InitNonNullableValueAsync(conn, Preferences_DisableBackgroundTasks, false),
            InitNullableValueAsync(conn, ExpandedThoughts_SlotsByBrain, "")
        });

        // Runs only after every default above has been written, so the new disposition key already
        // exists when the migration overwrites it. A stored true for the old key becomes
        // InternalAndRemoveSource and a stored false becomes InternalAndLeaveSource; when the old
        // key was never set, the External default stays.
        var (isCompactVersionDnDMoveFilesSettingSet, moveFilesOnDragAndDrop) = await IsValueSetAsync<bool>(Preferences_DnDMoveFiles);
        if (isCompactVersionDnDMoveFilesSettingSet) // migrate over to the new setting version
        {
            // Maps the old flag to the new three-way setting: true becomes InternalAndRemoveSource
            // and false becomes InternalAndLeaveSource.
            var dragResult = moveFilesOnDragAndDrop ? AttachmentDisposition.InternalAndRemoveSource : AttachmentDisposition.InternalAndLeaveSource;
            // The old key is deleted before the new value is written, so later startups skip this
            // branch and leave the user's current disposition alone.
            await DeleteSettingAsync(Preferences_DnDMoveFiles); // get rid of the old one
            // Written through the property setter, so it goes through UpdateValue like any other
            // change.
            DragAndDropAttachmentDisposition = dragResult;
        }
    }
}
