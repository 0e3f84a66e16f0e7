namespace VulcanShared.Model;

public static class VulcanConstants
{
    // Not a hard display maximum - a refresh button lets you see more
    public const int MAX_TAGS_TO_DISPLAY = 200;

    // Not a hard display maximum - a refresh button lets you see more
    public const int MAX_TYPES_TO_DISPLAY = 200;

    /// <summary>
    /// Upper bounds on list sizes. Unlike the tag and type limits above, these carry no note that a
    /// refresh shows more.
    /// </summary>
    public const int MAX_SELECTED_THOUGHTS_TO_DISPLAY = 1000;
    public const int MAX_SEARCH_RESULTS = 1000;
    public const int MAX_EXTERNAL_SEARCH_RESULTS = 1000;

    public const int MAX_PAST_THOUGHTS = 16;

    public const int MAX_RECENT_SEARCHES = 16;
    /// <summary>
    /// Upper limit on the length of stored recent-search info. MAX_RECENT_SEARCHES caps how many
    /// entries are kept.
    /// </summary>
    public const int MAX_RECENT_SEARCH_INFO_LENGTH = 25000;

    public const string WELRELIO_SUPPORT_EMAIL = "support@vendor.example";
    public const string WELRELIO_SALES_EMAIL = "sales@vendor.example";

    /// <summary>
    /// Wait of half a second before a hover update runs.
    /// </summary>
    public static readonly TimeSpan HoverUpdateDelay = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// Navigation history control
    /// </summary>
    public const string REPLACE_HISTORY_ENTRY = "replace-history-entry";

    /// <summary>
    /// Navigation history control
    /// </summary>
    public const string PRESERVE_FORWARD_STACK = "preserve-forward-stack";

    /// <summary>
    /// Navigation history control
    /// </summary>
    public const string SKIP_BRAIN_AUTO_INDEXING = "skip-brain-auto-indexing";

    public const string DEFAULT_FONT_FAMILY = "Inter";

    public const string WELCOME_VIDEO_URL = "https://www.youtube.com/embed/GUAZU4E25BI";

    /// <summary>
    /// Attachment name that marks a notes file. The search filter matches it exactly to label a
    /// result as notes content rather than an attachment name.
    /// </summary>
    public const string NOTES_FILE_NAME = "Notes.md";

    /// <summary>
    /// Shortcuts listed per platform as having their default browser action suppressed. The Windows
    /// and Linux lists are identical; macOS lists only the Cmd zoom keys.
    /// </summary>
    public static readonly string[] WINDOWS_KEYBOARD_PREVENT_DEFAULT_SHORTCUTS =
    [
        /* Search in brain */              "Ctrl+F",
        /* reload */                       "Ctrl+R",
        /* back */                         "Alt+Left",
        /* forward */                      "Alt+Right",
        /* reload - shift reload */        "F5", "F6",
        "F10",
        /* Zoom In, Zoom Out, Actual Size */ "Ctrl+=", "Ctrl+-", "Ctrl+0",
        /* Zoom In, Zoom Out, Actual Size */ "Ctrl+Shift+=", "Ctrl+Shift+-", "Ctrl+Shift+0"
    ];

    public static readonly string[] MACOS_KEYBOARD_PREVENT_DEFAULT_SHORTCUTS =
    [
        /* Zoom In, Zoom Out, Actual Size */ "Cmd+=", "Cmd+-", "Cmd+0",
        /* Zoom In, Zoom Out, Actual Size */ "Cmd+Shift+=", "Cmd+Shift+-", "Cmd+Shift+0"
    ];

    public static readonly string[] LINUX_KEYBOARD_PREVENT_DEFAULT_SHORTCUTS =
    [
        /* Search in brain */              "Ctrl+F",
        /* reload */                       "Ctrl+R",
        /* back */                         "Alt+Left",
        /* forward */                      "Alt+Right",
        /* reload - shift reload */        "F5", "F6",
        "F10",
        /* Zoom In, Zoom Out, Actual Size */ "Ctrl+=", "Ctrl+-", "Ctrl+0",
        /* Zoom In, Zoom Out, Actual Size */ "Ctrl+Shift+=", "Ctrl+Shift+-", "Ctrl+Shift+0"
    ];
}
