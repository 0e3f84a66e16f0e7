using System.Text.Json;
using WelreLio.Client.AI.Tooling;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI;

/// <summary>
/// Manages permissions for AI tool execution, including allowlists, blocklists,
/// and category-based auto-approval rules.
/// </summary>
public class AiToolPermissionManager
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.AiToolPermissionManager");

    private readonly UserSettings _userSettings;
    private readonly Action<UserSettingType, object>? _saveSettingCallback;
    private HashSet<string> _allowedTools;
    private HashSet<string> _blockedTools;

    /// <summary>
    /// User permission setting constants.
    /// </summary>
    public static class PermissionModes
    {
        public const string AlwaysAllow = "always_allow";
        public const string AskOnWrite = "ask_on_write";
        public const string AskOnAll = "ask_on_all";
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AiToolPermissionManager"/> class.
    /// </summary>
    /// <param name="userSettings">User settings containing permission configuration.</param>
    /// <param name="persist">Optional callback to persist setting changes.</param>
    public AiToolPermissionManager(
        UserSettings userSettings,
        Action<UserSettingType, object>? persist = null)
    {
        _userSettings = userSettings ?? throw new ArgumentNullException(nameof(userSettings));
        _saveSettingCallback = persist;

        LoadPermissionLists();
    }

    /// <summary>
    /// Determines if a tool execution requires user approval.
    /// </summary>
    /// <param name="tool">The tool to check.</param>
    /// <returns>True if user approval is required; otherwise, false.</returns>
    public bool ShouldPromptForTool(IBrainTool tool)
    {
        if (tool == null)
        {
            logger.Warn(LogMessage.Create("ShouldPromptForTool called with null tool"));
            return true; // Default to safe behavior
        }

        var toolName = tool.Name;

        // The blocklist is checked before the allowlist, so a name in both lists still prompts.
        // The add methods keep the lists disjoint, but loaded settings may not be.
        if (IsToolBlocked(tool))
        {
            logger.Debug(LogMessage.Create($"Tool '{toolName}' is blocked"));
            // Blocked tools return true here, which only means a prompt is required. Blocking does
            // not stop execution at this level.
            return true;
        }

        if (IsToolAllowed(tool))
        {
            // User has explicitly allowed this tool
            logger.Debug(LogMessage.Create($"Tool '{toolName}' is in allowlist, allowing automatically"));
            return false; // No prompt needed
        }

        // Determine permission based on user setting and tool category
        var permissionMode = _userSettings.AiToolPermissionMode ?? PermissionModes.AskOnAll;

        switch (permissionMode)
        {
            case PermissionModes.AlwaysAllow:
                logger.Debug(LogMessage.Create(
                    $"Permission mode is AlwaysAllow, allowing tool '{toolName}' automatically"));
                return false;

            case PermissionModes.AskOnWrite:
                // In AskOnWrite the Write and Delete categories prompt; Read tools run without asking.
                var promptRequired = tool.Category == ToolCategory.Write ||
                                     tool.Category == ToolCategory.Delete;

                logger.Debug(LogMessage.Create(
                    $"Permission mode is AskOnWrite, tool '{toolName}' (category: {tool.Category}) requires prompt: {promptRequired}"));

                return promptRequired;

            case PermissionModes.AskOnAll:
                logger.Debug(LogMessage.Create(
                    $"Permission mode is AskOnAll, tool '{toolName}' requires prompt"));
                return true;

            // An unrecognised mode string prompts, so a misspelt setting never grants automatic
            // approval.
            default:
                logger.Warn(LogMessage.Create($"Unknown permission mode '{permissionMode}', defaulting to AskOnAll"));
                return true;
        }
    }

    /// <summary>
    /// Checks if a tool is explicitly allowed (whitelisted).
    /// </summary>
    /// <param name="tool">The tool to check.</param>
    /// <returns>True if the tool is in the allowlist; otherwise, false.</returns>
    public bool IsToolAllowed(IBrainTool tool)
    {
        if (tool == null)
        {
            return false;
        }

        return _allowedTools.Contains(tool.Name);
    }

    /// <summary>
    /// Checks if a tool is explicitly blocked (blacklisted).
    /// </summary>
    /// <param name="tool">The tool to check.</param>
    /// <returns>True if the tool is in the blocklist; otherwise, false.</returns>
    public bool IsToolBlocked(IBrainTool tool)
    {
        if (tool == null)
        {
            return false;
        }

        return _blockedTools.Contains(tool.Name);
    }

    /// <summary>
    /// Adds a tool to the allowlist.
    /// </summary>
    /// <param name="tool">The tool to add.</param>
    public void AddToAllowlist(IBrainTool tool)
    {
        if (tool == null)
        {
            return;
        }

        var toolName = tool.Name;
        _allowedTools.Add(toolName);
        // Adding to one list removes the name from the other, so a tool is never in both lists
        // through these methods.
        _blockedTools.Remove(toolName);

        SavePermissionLists();
        logger.Info(LogMessage.Create($"Added tool '{toolName}' to allowlist"));
    }

    /// <summary>
    /// Adds a tool to the blocklist.
    /// </summary>
    /// <param name="tool">The tool to add.</param>
    public void AddToBlocklist(IBrainTool tool)
    {
        if (tool == null)
        {
            return;
        }

        var toolName = tool.Name;
        _blockedTools.Add(toolName);
        _allowedTools.Remove(toolName);

        SavePermissionLists();
        logger.Info(LogMessage.Create($"Added tool '{toolName}' to blocklist"));
    }

    /// <summary>
    /// Adds a tool to the allowlist by name.
    /// </summary>
    /// <param name="toolName">The name of the tool to add.</param>
    public void AddToAllowlist(string toolName)
    {
        // Null or empty names are ignored, so they never enter either list.
        if (string.IsNullOrEmpty(toolName))
        {
            return;
        }

        _allowedTools.Add(toolName);
        _blockedTools.Remove(toolName);

        SavePermissionLists();
        logger.Info(LogMessage.Create($"Added '{toolName}' to allowlist"));
    }

    /// <summary>
    /// Adds a tool to the blocklist by name.
    /// </summary>
    /// <param name="toolName">The name of the tool to add.</param>
    public void AddToBlocklist(string toolName)
    {
        if (string.IsNullOrEmpty(toolName))
        {
            return;
        }

        _blockedTools.Add(toolName);
        _allowedTools.Remove(toolName);

        SavePermissionLists();
        logger.Info(LogMessage.Create($"Added '{toolName}' to blocklist"));
    }

    /// <summary>
    /// Checks if a tool is in the allowlist.
    /// </summary>
    /// <param name="toolName">The tool name to check.</param>
    /// <returns>True if in allowlist; otherwise, false.</returns>
    public bool IsAllowed(string toolName)
    {
        if (string.IsNullOrEmpty(toolName))
        {
            return false;
        }

        return _allowedTools.Contains(toolName);
    }

    /// <summary>
    /// Checks if a tool is in the blocklist.
    /// </summary>
    /// <param name="toolName">The tool name to check.</param>
    /// <returns>True if in blocklist; otherwise, false.</returns>
    public bool IsBlocked(string toolName)
    {
        if (string.IsNullOrEmpty(toolName))
        {
            return false;
        }

        return _blockedTools.Contains(toolName);
    }

    /// <summary>
    /// Removes a tool from the allowlist.
    /// </summary>
    /// <param name="tool">The tool to remove.</param>
    public void RemoveFromAllowlist(IBrainTool tool)
    {
        if (tool == null)
        {
            return;
        }

        var toolName = tool.Name;
        // Settings are saved only when the name was present, so removing an absent tool writes
        // nothing.
        if (_allowedTools.Remove(toolName))
        {
            SavePermissionLists();
            logger.Info(LogMessage.Create($"Removed tool '{toolName}' from allowlist"));
        }
    }

    /// <summary>
    /// Removes a tool from the blocklist.
    /// </summary>
    /// <param name="tool">The tool to remove.</param>
    public void RemoveFromBlocklist(IBrainTool tool)
    {
        if (tool == null)
        {
            return;
        }

        var toolName = tool.Name;
        if (_blockedTools.Remove(toolName))
        {
            SavePermissionLists();
            logger.Info(LogMessage.Create($"Removed tool '{toolName}' from blocklist"));
        }
    }

    /// <summary>
    /// Gets all tools in the allowlist.
    /// </summary>
    /// <returns>Read-only collection of allowed tool names.</returns>
    public IReadOnlyCollection<string> GetAllowedTools()
    {
        // A copy is returned, so callers cannot change the internal set and later changes do not
        // show up in it.
        return _allowedTools.ToList().AsReadOnly();
    }

    /// <summary>
    /// Gets all tools in the blocklist.
    /// </summary>
    /// <returns>Read-only collection of blocked tool names.</returns>
    public IReadOnlyCollection<string> GetBlockedTools()
    {
        return _blockedTools.ToList().AsReadOnly();
    }

    /// <summary>
    /// Clears all allowed tools.
    /// </summary>
    public void ClearAllowlist()
    {
        _allowedTools.Clear();
        SavePermissionLists();
        logger.Info(LogMessage.Create("Cleared allowlist"));
    }

    /// <summary>
    /// Clears all blocked tools.
    /// </summary>
    public void ClearBlocklist()
    {
        _blockedTools.Clear();
        SavePermissionLists();
        logger.Info(LogMessage.Create("Cleared blocklist"));
    }

    /// <summary>
    /// Loads permission lists from user settings.
    /// </summary>
    private void LoadPermissionLists()
    {
        try
        {
            // Both lists are loaded together, so if either fails, both fall back to empty.
            _allowedTools = DeserializeToolList(_userSettings.AiToolAllowlist);
            _blockedTools = DeserializeToolList(_userSettings.AiToolBlocklist);

            logger.Debug(LogMessage.Create($"Loaded {_allowedTools.Count} allowed tools and {_blockedTools.Count} blocked tools"));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error loading permission lists: {ex.Message}"));
            // On failure both lists start empty, which means no tool is explicitly allowed and the
            // permission mode decides.
            _allowedTools = new();
            _blockedTools = new();
        }
    }

    /// <summary>
    /// Saves permission lists to user settings.
    /// </summary>
    private void SavePermissionLists()
    {
        try
        {
            var allowedJson = SerializeToolList(_allowedTools);
            var blockedJson = SerializeToolList(_blockedTools);

            // The in-memory settings are updated before the callback runs. If the callback throws,
            // the error is only logged and the settings object keeps the new values.
            _userSettings.AiToolAllowlist = allowedJson;
            _userSettings.AiToolBlocklist = blockedJson;

            // The callback is optional; without it the changes live only in the UserSettings
            // instance.
            _saveSettingCallback?.Invoke(UserSettingType.AiToolAllowlist, allowedJson);
            _saveSettingCallback?.Invoke(UserSettingType.AiToolBlocklist, blockedJson);

            logger.Debug(LogMessage.Create($"Saved {_allowedTools.Count} allowed tools and {_blockedTools.Count} blocked tools"));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error saving permission lists: {ex.Message}"));
        }
    }

    /// <summary>
    /// Deserializes a JSON string into a HashSet of tool names.
    /// </summary>
    private HashSet<string> DeserializeToolList(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return new();
        }

        try
        {
            // A JSON null deserializes to null and gives an empty set. Duplicate names collapse
            // into one entry. Name matching is case-sensitive.
            var toolList = JsonSerializer.Deserialize<List<string>>(json);
            return toolList != null ? new(toolList) : new HashSet<string>();
        }
        catch (JsonException ex)
        {
            logger.Warn(LogMessage.Create($"Failed to deserialize tool list: {ex.Message}"));
            return new();
        }
    }

    /// <summary>
    /// Serializes a HashSet of tool names into a JSON string.
    /// </summary>
    private string? SerializeToolList(HashSet<string> tools)
    {
        // An empty list is stored as null rather than "[]", and DeserializeToolList reads it back
        // as an empty set.
        if (tools == null || tools.Count == 0)
        {
            return null;
        }

        return JsonSerializer.Serialize(tools.ToList());
    }
}
