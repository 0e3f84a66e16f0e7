/*
 * Discovers command types, builds menu data from default or user-customized definitions, and
 * reads, parses and migrates keyboard-shortcut configuration. Initialize loads the embedded menu
 * configuration, registers command types based on VulcanCommandBase, writes the embedded default
 * bindings to disk and loads per-platform system shortcuts; only after all of that succeeds does
 * it set the flag that the menu, command and config-reading methods check. Shortcut configs are
 * text lines of the form commandId|Type[value]. Each line is trimmed, optionally rewritten from
 * abstract to platform-specific keys by KeyboardShortcutMapper, split on '|', and its value parsed
 * into a KeyboardInputBinding of modifiers plus one key. Legacy command IDs are rewritten through
 * a lazily loaded embedded map, and the undo/redo helper turns the brain context's stack into menu
 * items that shift it by a step count.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.CommandManager;
using Venus.Controls.Menu;
using Venus.Model;
using Venus.Services;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command manager bound to VulcanInteractionManager: the public methods take that type directly,
/// while the explicit IVenusCommandManager members accept the general InteractionManager and reject
/// any other subtype with an ArgumentException.
/// </summary>
public class VulcanCommandManager : VenusCommandManagerBase<VulcanInteractionManager>, IVenusCommandManager
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Commands.VulcanCommandManager");
    /// <summary>
    /// Set only as the last step of Initialize, so if any earlier step throws it stays false and
    /// VerifyInitialization keeps refusing calls.
    /// </summary>
    private bool _isInitialized;

    // Regex for parsing input binding strings from config files.
    // Supported formats:
    //   Type[value]        - e.g., "Keyboard[Z+Cmd+Shift]"
    //   [value]            - Type omitted, defaults to "Keyboard" - e.g., "[Z+Cmd]"
    //   value              - Just the key name without brackets   - e.g., "Z"
    private static Regex _inputBindingRegex = new(@"^(?:(?<Type>[^\[]*)\[(?<Value>[^\]]*)\]|\[(?<Value>[^\]]*)\]|(?<Value>[^\[\]]+))$");
    /// <summary>
    /// Resolves where the default input bindings file is written and read; used by
    /// WriteDefaultInputBindingConfiguration and GetSystemShortcutDefaults.
    /// </summary>
    private readonly ApplicationFilePathResolver _applicationFilePathResolver;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    /// <summary>
    /// Converts binding values between the abstract form and the platform-specific form in both
    /// line-conversion helpers.
    /// </summary>
    private readonly KeyboardShortcutMapper _keyboardShortcutMapper;

    /// <summary>
    /// Built on the first access to Value and then reused; Lazy&lt;T&gt; created from a factory
    /// alone uses its thread-safe mode, so concurrent first callers share one load.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string?>> _legacyCommandIdMap = new(LoadLegacyCommandIdMap);

    /// <summary>
    /// Parses "oldId=newId" lines from the embedded resource, ignoring blank lines, lines starting
    /// with '#', and lines without '='. The split is at the first '=', so "A.B=C.D" maps "A.B" to
    /// "C.D", while "X=" maps "X" to null, which migration treats as a command to drop. A later
    /// line for the same old ID overwrites an earlier one. If the resource is missing, the error is
    /// logged and an empty map is returned, so MigrateLegacyShortcutLines finds no legacy IDs and
    /// returns null.
    /// </summary>
    private static Dictionary<string, string?> LoadLegacyCommandIdMap()
    {
        var map = new Dictionary<string, string?>(StringComparer.Ordinal);
        var resourceName = "VulcanShared.Resources.LegacyCommandIdMap.txt";

        using var stream = typeof(VulcanCommandManager).Assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            logger.Error(LogMessage.Create("Failed to load legacy command ID map from embedded resource: " + resourceName));
            return map;
        }

        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
            {
                continue;
            }

            var separatorIndex = line.IndexOf('=');
            if (separatorIndex >= 0)
            {
                var oldId = line.Substring(0, separatorIndex).Trim();
                var newId = line.Substring(separatorIndex + 1).Trim();
                map[oldId] = string.IsNullOrEmpty(newId) ? null : newId;
            }
        }

        return map;
    }
    /// <summary>
    /// Keyed by lower-cased platform name; both dictionaries are filled in
    /// WriteDefaultInputBindingConfiguration, with _systemBindings holding the parsed form that
    /// IsSystemShortcut compares against.
    /// </summary>
    private Dictionary<string, HashSet<string>> _systemShortcuts = new();
    private Dictionary<string, HashSet<KeyboardInputBinding>> _systemBindings = new();

    public VulcanCommandManager(
        IconProvider iconProvider,
        ApplicationFilePathResolver applicationFilePathResolver,
        BackendPlatformInfo backendPlatformInfo,
        KeyboardShortcutMapper keyboardShortcutMapper) : base(iconProvider)
    {
        _applicationFilePathResolver = applicationFilePathResolver;
        _backendPlatformInfo = backendPlatformInfo;
        _keyboardShortcutMapper = keyboardShortcutMapper;
    }

    /// <summary>
    /// Initializes the manager by scanning for all command types.
    /// </summary>
    public void Initialize(params Assembly[] extraAssembliesToLoadCommandsFrom)
    {
        // The menu configuration is read from this assembly's embedded JSON before commands are
        // registered and initialized.
        var assembly = typeof(VulcanCommandManager).Assembly;
        LoadMenuConfigurationFromResource(assembly, "VulcanShared.Resources.MenusAndIconsConfig.json");

        // Scans this assembly and any extra assemblies for types based on VulcanCommandBase; the
        // resulting _allCommandTypes is what GetCommandById searches.
        RegisterCommandAssemblies(typeof(VulcanCommandBase), extraAssembliesToLoadCommandsFrom);
        logger.Debug(LogMessage.Create($"Found {_allCommandTypes.Count} command types"));
        
        InitializeAllCommands();
        // Throws if the default bindings resource is missing, which aborts Initialize before
        // _isInitialized is set.
        WriteDefaultInputBindingConfiguration();
        _isInitialized = true;
    }

    /// <summary>
    /// Guards the getters that depend on Initialize having loaded menus and command types; the
    /// exception is a plain Exception, not InvalidOperationException.
    /// </summary>
    private void VerifyInitialization()
    {
        if (!_isInitialized)
        {
            throw new Exception("Not initialized");
        }
    }

    /// <summary>
    /// Copies the embedded DefaultInputBindings.txt to the resolved file path on every call, then
    /// loads SystemShortcuts.json, a map from platform name to shortcut strings, into both system
    /// shortcut dictionaries.
    /// </summary>
    private void WriteDefaultInputBindingConfiguration()
    {
        var configFileName = _applicationFilePathResolver.ResolveDefaultInputBindingsFilePath();
        var assembly = Assembly.GetAssembly(typeof(VulcanCommandManager));
        if (assembly == null)
        {
            throw new Exception("Missing assembly");
        }

        var resourceName = "VulcanShared.Resources.DefaultInputBindings.txt";
        var resourceStream = assembly.GetManifestResourceStream(resourceName);
        if (resourceStream == null)
        {
            throw new Exception("Missing resource: " + resourceName);
        }

        // File.Create truncates an existing file, so any previous contents at this path are
        // replaced by the embedded defaults.
        using (Stream file = File.Create(configFileName))
        {
            resourceStream.CopyTo(file);
        }

        // Initialize immutable system shortcuts sets from embedded resource
        try
        {
            var systemShortcutsStream = assembly.GetManifestResourceStream("VulcanShared.Resources.SystemShortcuts.json");
            if (systemShortcutsStream != null)
            {
                using (systemShortcutsStream)
                {
                    var sysMap = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(systemShortcutsStream);
                    if (sysMap != null)
                    {
                        // Only _systemShortcuts is replaced here; _systemBindings keeps its
                        // instance and receives entries by key below.
                        _systemShortcuts = new Dictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);
                        foreach (var kv in sysMap)
                        {
                            // Platforms with an empty name or no shortcut strings are skipped, so
                            // IsSystemShortcut returns false for them.
                            if (string.IsNullOrEmpty(kv.Key) || kv.Value == null || kv.Value.Length == 0)
                            {
                                continue;
                            }

                            var set = new HashSet<string>(kv.Value);
                            // Keys are lower-cased so that the lower-case platform names built in
                            // IsSystemShortcut match; "Windows" in the JSON becomes "windows".
                            _systemShortcuts[kv.Key.ToLowerInvariant()] = set;

                            var bindings = new HashSet<KeyboardInputBinding>();
                            foreach (var shortcutStr in set)
                            {
                                // Strings that fail to parse are left out of the binding set, so
                                // that shortcut is never reported as a system shortcut.
                                var binding = GetInputBindingFromString(shortcutStr, InputBindingType.Keyboard);
                                if (binding != null)
                                {
                                    bindings.Add(binding);
                                }
                            }

                            _systemBindings[kv.Key.ToLowerInvariant()] = bindings;
                        }
                    }
                }
            }
        }
        catch
        {
            // Any failure in this block, including malformed JSON, is swallowed after logging;
            // Initialize continues and the system binding sets stay as filled so far.
            logger.Error(LogMessage.Create("Failed to load system shortcuts."));
        }
    }

    /// <summary>
    /// An explicit platform is lower-cased; with none, the running platform is taken from
    /// BackendPlatformInfo as "windows", "linux", or "macos" for everything else. A null binding or
    /// a platform with no loaded set gives false. Matching relies on KeyboardInputBinding.Equals.
    /// </summary>
    public bool IsSystemShortcut(KeyboardInputBinding binding, string? platform = null)
    {
        if (binding == null)
        {
            return false;
        }

        var p = !string.IsNullOrEmpty(platform) ? platform!.ToLowerInvariant() : (BackendPlatformInfo.IsWindows ? "windows" : (BackendPlatformInfo.IsLinux ? "linux" : "macos"));
        if (!_systemBindings.TryGetValue(p, out var set))
        {
            return false;
        }

        return set.Any(systemBinding => systemBinding.Equals(binding));
    }

    /// <summary>
    /// Checks if the given shortcut string is a system shortcut.
    /// </summary>
    public bool IsSystemShortcut(string shortcut, string? platform = null)
    {
        // Empty or null text is never a system shortcut.
        if (string.IsNullOrEmpty(shortcut))
        {
            return false;
        }

        // A string that fails to parse yields null, which the binding overload turns into false.
        var binding = GetInputBindingFromString(shortcut, InputBindingType.Keyboard);
        return IsSystemShortcut(binding!, platform);
    }

    /// <summary>
    /// Gets a dictionary of command IDs to their default system shortcuts from the default input bindings configuration.
    /// Only includes shortcuts that are system shortcuts.
    /// </summary>
    public Dictionary<string, List<KeyboardInputBinding>> GetSystemShortcutDefaults()
    {
        // Reads back the file written during Initialize; if it does not exist, an empty dictionary
        // is returned.
        var result = new Dictionary<string, List<KeyboardInputBinding>>();
        var defaultConfigFileName = _applicationFilePathResolver.ResolveDefaultInputBindingsFilePath();
        
        if (!File.Exists(defaultConfigFileName))
        {
            return result;
        }

        using (var fileStream = File.OpenRead(defaultConfigFileName))
        {
            // With isAbstract true, each line is first converted to platform-specific keys, so the
            // system check below compares like with like.
            var bindings = GetInputBindingsFromConfig(fileStream, isAbstract: true);
            
            foreach (var kvp in bindings)
            {
                var commandId = kvp.Key;
                // No platform argument is passed, so the check uses the running platform. Commands
                // with no system shortcuts are left out of the result.
                var systemShortcuts = kvp.Value.Where(b => IsSystemShortcut(b)).ToList();
                
                if (systemShortcuts.Count > 0)
                {
                    result[commandId] = systemShortcuts;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Result of migrating legacy shortcut lines to v15 command IDs.
    /// </summary>
    public record LegacyShortcutMigrationResult(
        string[] MigratedLines,
        int MappedCount,
        int DroppedCount,
        List<string> LogMessages)
    {
        /// <summary>Creates a stream of the migrated lines.</summary>
        public MemoryStream CreateStream()
        {
            // Lines are joined with "\n" and no trailing newline. Encoding.GetBytes writes no
            // byte-order mark, and the new MemoryStream starts at position 0.
            var content = string.Join("\n", MigratedLines);
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
        }
    }

    /// <summary>
    /// Migrates legacy keyboard shortcut lines to v15 command IDs. If the input contains any legacy
    /// command IDs (from LegacyCommandIdMap.txt), all legacy shortcuts are migrated, skipping duplicates. If no legacy
    /// commands are found, returns null (no migration needed).
    /// </summary>
    public LegacyShortcutMigrationResult? MigrateLegacyShortcutLines(Stream stream)
    {
        // Read lines as-is without abstracting (legacy shortcuts are in platform-specific format)
        var rawLines = ReadShortcutsConfigurationLines(stream, isAbstract: false);

        // Check if any legacy command IDs are present
        var hasLegacyCommands = false;
        // Any legacy ID counts, including one mapped to null, so a file whose only legacy entries
        // are dropped still produces a result.
        foreach (var rawLine in rawLines)
        {
            var parts = GetCommandIdAndShortcutFromLine(rawLine);
            if (parts.Length == 2 && _legacyCommandIdMap.Value.ContainsKey(parts[0]))
            {
                hasLegacyCommands = true;
                break;
            }
        }

        // Null tells the caller that no migration is needed.
        if (!hasLegacyCommands)
        {
            return null;
        }

        // Build map of existing command IDs and their shortcuts (for conflict detection)
        var existingCommandShortcuts = new Dictionary<string, HashSet<string>>();
        // Collects shortcuts already bound to non-legacy IDs, so a migrated entry that duplicates
        // one of them is skipped. Shortcuts are compared as exact trimmed strings, so "Ctrl+K" and
        // "Keyboard[Ctrl+K]" count as different.
        foreach (var rawLine in rawLines)
        {
            var parts = GetCommandIdAndShortcutFromLine(rawLine);
            if (parts.Length == 2 && !_legacyCommandIdMap.Value.ContainsKey(parts[0]))
            {
                if (!existingCommandShortcuts.ContainsKey(parts[0]))
                {
                    existingCommandShortcuts[parts[0]] = [];
                }
                existingCommandShortcuts[parts[0]].Add(parts[1]);
            }
        }

        // Process each line: migrate legacy command IDs, skip conflicts
        var migratedLines = new List<string>();
        var logMessages = new List<string>();
        int mappedCount = 0;
        int droppedCount = 0;

        // Output keeps the input order, and every non-migrated line is copied unchanged.
        foreach (var rawLine in rawLines)
        {
            var parts = GetCommandIdAndShortcutFromLine(rawLine);
            // Comments, blank lines and lines without exactly two '|' parts are kept as they are.
            if (parts.Length != 2)
            {
                // Preserve sections and malformed lines as-is
                migratedLines.Add(rawLine);
                continue;
            }

            var legacyCommandId = parts[0];
            var shortcut = parts[1];
            string? newCommandId;

            // The out value is null both for an ID missing from the map and for one explicitly
            // mapped to null; the return value tells these apart.
            if (!_legacyCommandIdMap.Value.TryGetValue(legacyCommandId, out newCommandId))
            {
                // Not a legacy command ID, preserve as-is
                migratedLines.Add(rawLine);
                continue;
            }

            if (newCommandId is null)
            {
                // Explicitly dropped legacy command
                logMessages.Add($"Dropped legacy shortcut: {legacyCommandId} (no v15 equivalent)");
                droppedCount++;
                continue;
            }

            // Check if this shortcut already exists for the new command ID
            if (existingCommandShortcuts.TryGetValue(newCommandId, out var existingShortcuts) &&
                existingShortcuts.Contains(shortcut))
            {
                // A legacy entry whose target ID already has this exact shortcut is counted as
                // dropped rather than written twice.
                logMessages.Add($"Skipped duplicate: {legacyCommandId} -> {newCommandId} ({shortcut})");
                droppedCount++;
                continue;
            }

            // Migrate the command ID
            var migratedLine = newCommandId + "|" + shortcut;
            // The line is rebuilt from the trimmed parts, so spacing around '|' in the original is
            // not kept.
            migratedLines.Add(migratedLine);
            logMessages.Add($"Migrated legacy shortcut: {legacyCommandId} -> {newCommandId} ({shortcut})");
            mappedCount++;
            
            // Track migrated shortcut for conflict detection with subsequent entries
            if (!existingCommandShortcuts.ContainsKey(newCommandId))
            {
                // Registering the migrated shortcut means two legacy IDs mapped to one new ID with
                // the same shortcut yield one line. For example, with A=N and B=N, "A|Ctrl+K" is
                // migrated and "B|Ctrl+K" is skipped, giving MappedCount 1 and DroppedCount 1.
                existingCommandShortcuts[newCommandId] = [];
            }
            existingCommandShortcuts[newCommandId].Add(shortcut);
        }

        // DroppedCount combines lines explicitly dropped and lines skipped as duplicates.
        return new LegacyShortcutMigrationResult(migratedLines.ToArray(), mappedCount, droppedCount, logMessages);
    }

    /// <summary>
    /// Returns a trimmed [commandId, shortcut] pair, or an empty array for '#' lines and for lines
    /// that do not split into exactly two non-empty pieces on '|'. Empty pieces are removed before
    /// counting, so "a||b" gives two parts and "a|b|c" gives none. For example, "Edit.Undo |
    /// Keyboard[Z+Cmd]" becomes ["Edit.Undo", "Keyboard[Z+Cmd]"]. A part made only of spaces
    /// survives the split but is trimmed to "", which later callers check for.
    /// </summary>
    private string[] GetCommandIdAndShortcutFromLine(string line)
    {
        if (line.StartsWith("#"))
        {
            // Comment
            return [];
        }

        var parts = line.Split('|', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            return [];
        }

        var commandId = parts[0].Trim();
        var shortcut = parts[1].Trim();
        return [commandId, shortcut];
    }

    /// <summary>
    /// Splits a binding into its Type and Value with the regex, first masking bracket keys that
    /// would break the bracket matching and restoring them afterwards. If the regex does not match,
    /// both groups are empty strings, so the result still has two entries; only null or empty input
    /// gives an empty array. When the Type is omitted, the returned type is "", not "Keyboard".
    /// </summary>
    private static string?[] GetBindingTypeAndValue(string? binding)
    {
        if (string.IsNullOrEmpty(binding))
        {
            return [];
        }

        bool endsWithBracket = false;
        // A ']' key inside brackets, as in "Keyboard[Cmd+]]", is masked as "Keyboard[Cmd+|]". The
        // regex then gives Value "Cmd+|", which is restored to "Cmd+]". '|' cannot already be
        // present because lines were split on it.
        if (binding.EndsWith("+]]", StringComparison.InvariantCulture))
        {
            endsWithBracket = true;
            // Use "|" as a temporary placeholder, a char that never gets used in abstract binding strings.
            binding = binding.Replace("+]]", "+|]");
        }
        else if (binding.EndsWith("+]", StringComparison.InvariantCulture) && !binding.Contains("["))
        {
            // A bare "Cmd+]" has no opening bracket, so ']' becomes '~'. It then matches the
            // bare-value alternative as "Cmd+~" and is restored to "Cmd+]".
            endsWithBracket = true;
            binding = binding.Replace("]", "~");
        }

        bool startsWithBracket = false;
        if (binding.EndsWith("+[", StringComparison.InvariantCulture) && !binding.Contains("]"))
        {
            startsWithBracket = true;
            // A bare "Cmd+[" is masked as "Cmd+{" so the bare-value alternative, which rejects
            // '[', can match; the value is restored to "Cmd+[" below.
            binding = binding.Replace("[", "{");
        }

        var match = _inputBindingRegex.Match(binding);
        var bindingType = match.Groups["Type"].Value;
        var bindingValue = match.Groups["Value"].Value;
        if (endsWithBracket)
        {
            bindingValue = bindingValue.Replace("+|", "+]").Replace("~", "]");
        }

        if (startsWithBracket)
        {
            bindingValue = bindingValue.Replace("{", "[");
        }

        return [bindingType, bindingValue];
    }

    /// <summary>
    /// Rewrites one config line from platform-specific to abstract key names. On any failure it
    /// returns the line unchanged: not a two-part line, a type other than the exact case-sensitive
    /// "Keyboard" (so bracket-only "[...]" values stay as they are), or a mapper result of null. On
    /// success the line is normalized to "id|Keyboard[value]".
    /// </summary>
    private string ConvertKeyboardShortcutLineToAbstract(string line)
    {
        var parts = GetCommandIdAndShortcutFromLine(line);
        if (parts.Length != 2)
        {
            return line;
        }

        var commandId = parts[0];
        var bindingInfo = GetBindingTypeAndValue(parts[1]);
        if (bindingInfo.Length != 2)
        {
            return line;
        }

        var bindingType = bindingInfo[0];
        var bindingValue = bindingInfo[1];
        if (bindingType != "Keyboard")
        {
            return line;
        }

        // Convert keyboard shortcut to abstract format
        var abstractBinding = _keyboardShortcutMapper.ToAbstract(bindingValue!);
        if (abstractBinding == null)
        {
            return line;
        }

        return $"{commandId}|{bindingType}[{abstractBinding}]";
    }

    /// <summary>
    /// The reverse of the abstract conversion, used by ReadShortcutsConfigurationLines when
    /// isAbstract is true; it keeps the same fallbacks of returning the original line and the same
    /// requirement of an exact "Keyboard" type.
    /// </summary>
    private string ConvertKeyboardShortcutLineToPlatform(string line)
    {
        var parts = GetCommandIdAndShortcutFromLine(line);
        if (parts.Length != 2)
        {
            return line;
        }

        var commandId = parts[0];
        var bindingInfo = GetBindingTypeAndValue(parts[1]);
        if (bindingInfo.Length != 2)
        {
            return line;
        }

        var bindingType = bindingInfo[0];
        var bindingValue = bindingInfo[1];
        if (bindingType != "Keyboard")
        {
            return line;
        }

        // Convert abstract keyboard shortcut to platform-specific format
        var platformSpecificBinding = _keyboardShortcutMapper.ToPlatformSpecific(bindingValue!);
        if (platformSpecificBinding == null)
        {
            return line;
        }

        return $"{commandId}|{bindingType}[{platformSpecificBinding}]";
    }

    /// <summary>
    /// Rewinds the stream, so it must be seekable. Disposing the StreamReader also closes the
    /// passed stream by default, so callers cannot read it again afterwards. Every line is trimmed
    /// and kept, blank and comment lines included, so line order is preserved.
    /// </summary>
    private string[] ReadShortcutsConfigurationLines(Stream stream, bool isAbstract)
    {
        stream.Position = 0;
        using var reader = new StreamReader(stream);
        List<string> lines = [];
        string? line;
        
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            lines.Add(!isAbstract ? line : ConvertKeyboardShortcutLineToPlatform(line));
        }
        return lines.ToArray();
    }

    /// <summary>
    /// Groups shortcut strings by command ID in file order. Repeated shortcuts for one ID are all
    /// kept, and pairs with an empty ID or shortcut are ignored.
    /// </summary>
    public Dictionary<string, List<string>> GetKeyboardShortcutsDataFromConfig(Stream stream, bool isAbstract)
    {
        VerifyInitialization();
        
        var result = new Dictionary<string, List<string>>();
        
        var lines = ReadShortcutsConfigurationLines(stream, isAbstract);
        foreach (var line in lines)
        { 
            var parts = GetCommandIdAndShortcutFromLine(line);
            if (parts.Length == 2)
            {
                var commandId = parts[0];
                var shortcut = parts[1];
                if (string.IsNullOrEmpty(commandId) || string.IsNullOrEmpty(shortcut))
                {
                    continue;
                }

                if (!result.ContainsKey(commandId))
                {
                    result[commandId] = new List<string>();
                }

                result[commandId].Add(shortcut);
            }
        }

        return result;
    }

    /// <summary>
    /// Parses each grouped shortcut. Strings that fail to parse are logged and dropped, and
    /// commands left with no valid binding are omitted from the result, so callers can treat a
    /// present key as having at least one binding.
    /// </summary>
    public Dictionary<string, List<KeyboardInputBinding>> GetInputBindingsFromConfig(Stream stream, bool isAbstract = true)
    {
        VerifyInitialization();
        
        var shortcutsData = GetKeyboardShortcutsDataFromConfig(stream, isAbstract);
        var result = new Dictionary<string, List<KeyboardInputBinding>>();

        foreach (var kvp in shortcutsData)
        {
            var commandId = kvp.Key;
            var shortcutStrings = kvp.Value;
            var bindings = new List<KeyboardInputBinding>();

            foreach (var shortcutString in shortcutStrings)
            {
                var binding = GetInputBindingFromString(shortcutString, InputBindingType.Keyboard);
                if (binding != null)
                {
                    bindings.Add(binding);
                }
                else
                {
                    logger.Warn(LogMessage.Create("Invalid input binding for command {0}: {1}", commandId, shortcutString));
                }
            }

            if (bindings.Count > 0)
            {
                result[commandId] = bindings;
            }
        }

        return result;
    }

    /// <summary>
    /// Parses an input binding string into a KeyboardInputBinding object.
    /// </summary>
    public static KeyboardInputBinding? GetInputBindingFromString(
        string inputBindingString,
        InputBindingType inputBindingType = InputBindingType.Keyboard)
    {
        // Null or empty input returns null rather than throwing, which the string IsSystemShortcut
        // overload relies on.
        if (string.IsNullOrEmpty(inputBindingString))
        {
            return null;
        }

        var bindingInfo = GetBindingTypeAndValue(inputBindingString);
        if (bindingInfo.Length != 2)
        {
            return null;
        }

        var bindingType = bindingInfo[0];
        var bindingValue = bindingInfo[1];

        // When Keyboard is requested, which is the default, the parsed Type text is not checked,
        // so an empty type from "[Z+Cmd]" or a bare "Z" is accepted.
        if (inputBindingType == InputBindingType.Keyboard || string.Equals(bindingType, "Keyboard", StringComparison.InvariantCultureIgnoreCase))
        {
            return GetKeyboardInputBindingFromString(bindingValue!);
        }

        // Reached only when a non-keyboard type is requested and the text's type is not "Keyboard"
        // in any casing.
        logger.Error(LogMessage.Create("\"{0}\" is not a valid binding type", bindingType));
        return null;
    }

    /// <summary>
    /// Writes modifiers in the fixed order Cmd, Ctrl, Alt, Shift and then the key's
    /// ConfigurationString, the same modifiers-then-key order that
    /// GetKeyboardInputBindingFromString reads back. Only these four modifiers are written. For
    /// example, Cmd|Shift with a key whose ConfigurationString is "Z" gives "Cmd+Shift+Z". A null
    /// binding gives an empty string, which GetKeyboardShortcutsForCommands filters out.
    /// </summary>
    public static string GetStringFromInputBinding(KeyboardInputBinding inputBinding)
    {
        if (inputBinding == null)
        {
            return String.Empty;
        }

        var bindingString = String.Empty;
        if (inputBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Cmd))
        {
            bindingString += "Cmd+";
        }

        if (inputBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Ctrl))
        {
            bindingString += "Ctrl+";
        }

        if (inputBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Alt))
        {
            bindingString += "Alt+";
        }

        if (inputBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Shift))
        {
            bindingString += "Shift+";
        }

        if (inputBinding.Key != null)
        {
            bindingString += inputBinding.Key.ConfigurationString;
        }

        return bindingString;
    }

    /// <summary>
    /// Builds the label shown to users from the modifier symbol constants, each followed by
    /// SEPARATOR, in the same Cmd, Ctrl, Alt, Shift order.
    /// </summary>
    public static string GetDisplayStringFromInputBinding(KeyboardInputBinding keyboardBinding)
    {
        if (keyboardBinding == null)
        {
            return "";
        }

        var displayString = "";
        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Cmd))
        {
            displayString += KeyboardInputBinding.COMMAND_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Ctrl))
        {
            displayString += KeyboardInputBinding.CONTROL_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Alt))
        {
            displayString += KeyboardInputBinding.OPTION_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        if (keyboardBinding.Modifiers.HasFlag(KeyboardKeyModifiers.Shift))
        {
            displayString += KeyboardInputBinding.SHIFT_KEY_SYMBOL + KeyboardInputBinding.SEPARATOR;
        }

        // On Mac and iOS a printable key is shown as its single menu character; everywhere else,
        // and for non-printable keys, the ConfigurationString is used.
        displayString += BackendPlatformInfo.IsMacOrIos && KeyboardKey.HasPrintableCharacter(keyboardBinding.Key) ? new string(keyboardBinding.Key.MacMenuCharacter, 1) : keyboardBinding.Key.ConfigurationString;
        return displayString;
    }
        
    /// <summary>
    /// The last '+' piece is the key and every earlier piece is a modifier. For example,
    /// "Ctrl+Shift+K" gives key K with Ctrl|Shift. Empty pieces are discarded by the split, and an
    /// unknown key name returns null.
    /// </summary>
    private static KeyboardInputBinding? GetKeyboardInputBindingFromString(string inputBindingString)
    {
        var inputBinding = new KeyboardInputBinding();

            var parts = inputBindingString.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
            {
                logger.Warn(LogMessage.Create("Empty key combination found"));
                return null;
            }

            var keyString = parts[^1];
            // The match is exact and case-sensitive. SingleOrDefault throws if two keys share a
            // ConfigurationString.
            inputBinding.Key = KeyboardKey.AllKeys.SingleOrDefault(k => k.ConfigurationString == keyString);
            if (inputBinding.Key == null)
            {
                return null;
            }

            if (parts.Length > 1)
            {
                for (var i = 0; i < parts.Length - 1; i++)
                {
                    var modifierString = parts[i];
                    // Modifier names are case-sensitive, and unrecognized names are silently
                    // ignored. Repeats are harmless because the flags are OR-ed.
                    switch (modifierString)
                    {
                        case "Cmd":
                            inputBinding.Modifiers |= KeyboardKeyModifiers.Cmd;
                            break;
                        case "Ctrl":
                            inputBinding.Modifiers |= KeyboardKeyModifiers.Ctrl;
                            break;
                        case "Alt":
                            inputBinding.Modifiers |= KeyboardKeyModifiers.Alt;
                            break;
                        case "Shift":
                            inputBinding.Modifiers |= KeyboardKeyModifiers.Shift;
                            break;
                        case "Win":
                            inputBinding.Modifiers |= KeyboardKeyModifiers.Win;
                            break;
                    }
                }
            }

            return inputBinding;
    }

    public MenuData GetMenuData(string menuPrefixId, VulcanInteractionManager interactionManager)
    {
        VerifyInitialization();
        // BuildMenuData comes from the base class; this wrapper only adds the initialization
        // check.
        return BuildMenuData(menuPrefixId, interactionManager);
    }

    public MenuData GetMenuData(string menuPrefixId, string subMenuId, VulcanInteractionManager interactionManager)
    {
        VerifyInitialization();
        return BuildMenuData(menuPrefixId, subMenuId, interactionManager);
    }

    /// <summary>
    /// Falls back to the default menu when there is no custom config, when this toolbar is not
    /// customized, or when it has no stored definition. Otherwise it builds from the custom
    /// definition merged with the current defaults.
    /// </summary>
    public MenuData GetMenuDataWithCustomConfig(string menuPrefixId, VulcanInteractionManager interactionManager, CustomToolbarConfig? customConfig)
    {
        VerifyInitialization();
        
        if (customConfig == null || !customConfig.IsToolbarCustomized(menuPrefixId))
        {
            // No customization, use default
            return BuildMenuData(menuPrefixId, interactionManager);
        }

        var customDef = customConfig.GetMenuDefinition(menuPrefixId);
        if (customDef == null)
        {
            return BuildMenuData(menuPrefixId, interactionManager);
        }

        // Merge with default to include any new toolbar buttons added in updates
        var mergedDef = MergeMenuDefinitions(menuPrefixId, customDef);
        
        return BuildMenuDataFromDefinition(mergedDef.ToMenuDefinition(), interactionManager);
    }

    public MenuDefinition? GetDefaultMenuDefinition(string menuPrefixId)
    {
        VerifyInitialization();
        return GetMenuDefinitionOrNull(menuPrefixId);
    }

    /// <summary>
    /// Lets callers see the custom definition with any newer default items appended, as
    /// GetMenuDataWithCustomConfig does.
    /// </summary>
    public CustomMenuDefinition? GetMergedCustomMenuDefinition(string menuPrefixId, CustomMenuDefinition customDef)
    {
        VerifyInitialization();
        return MergeMenuDefinitions(menuPrefixId, customDef);
    }

    /// <summary>
    /// Gets the toolbar IDs that can be customized.
    /// </summary>
    public static List<string> GetCustomizableToolbarIds()
    {
        // A new list is returned on each call, so callers may modify it freely.
        return new List<string>
        {
            "BrainToolbar",
            "ToolsPanelToolbar",
            "DekuMainToolbar"
        };
    }

    /// <summary>
    /// Appends default top-level items that are neither in the custom list nor in its RemovedItems,
    /// keeping their default order. Separator "-----" and spacer "*****" items are never appended.
    /// For example, default [A, B, D], custom [A] and removed [B] merge to [A, D]. If no default
    /// exists or nothing is missing, the same customDef instance is returned; otherwise a new
    /// definition shares the original RemovedItems.
    /// </summary>
    private CustomMenuDefinition MergeMenuDefinitions(string menuPrefixId, CustomMenuDefinition customDef)
    {
        var defaultDef = GetMenuDefinitionOrNull(menuPrefixId);
        if (defaultDef == null)
        {
            return customDef;
        }

        // Find items in default that are not in custom
        var customItemIds = new HashSet<string>(customDef.Items.Select(i => i.Id));
        var removedItemIds = new HashSet<string>(customDef.RemovedItems);
        var missingItems = new List<CustomMenuItemDefinition>();

        if (defaultDef.Items != null)
        {
            foreach (var defaultItem in defaultDef.Items)
            {
                // Skip if: already in custom, explicitly removed by user, separator, or spacer
                if (!customItemIds.Contains(defaultItem.Id)
                    && !removedItemIds.Contains(defaultItem.Id)
                    && defaultItem.Id != "-----" 
                    && defaultItem.Id != "*****")
                {
                    missingItems.Add(CustomMenuItemDefinition.FromMenuItemDefinition(defaultItem));
                }
            }
        }

        if (missingItems.Count > 0)
        {
            // Add missing items to the end of custom items
            var mergedItems = new List<CustomMenuItemDefinition>(customDef.Items);
            mergedItems.AddRange(missingItems);
            return new CustomMenuDefinition
            {
                MenuPrefixId = customDef.MenuPrefixId,
                Items = mergedItems,
                RemovedItems = customDef.RemovedItems
            };
        }

        return customDef;
    }

    private MenuData BuildMenuDataFromDefinition(MenuDefinition menuDef, VulcanInteractionManager interactionManager)
    {
        // Sub-items are resolved by the base class before IDs are collected, so nested command IDs
        // reach GetCommandsById.
        var menuItems = ResolveMenuItemSubItems(menuDef.Items);
        var allCommandIds = new List<string>();
        foreach (var item in menuItems)
        {
            AddCommandIdsRecursively(item, allCommandIds);
        }

        var displayCommands = GetCommandsById(interactionManager, allCommandIds);
        
        return new MenuData
        {
            MenuItems = menuItems,
            Commands = displayCommands,
            CommandShortcuts = interactionManager.GetCommandShortcuts()
        };
    }

    /// <summary>
    /// Walks the item tree depth-first and collects IDs. Empty IDs and "-----" separators are
    /// skipped together with any sub-items under them, while other IDs, including "*****", are
    /// added, and duplicates are kept.
    /// </summary>
    private static void AddCommandIdsRecursively(MenuItemDefinition item, List<string> commandIds)
    {
        if (string.IsNullOrEmpty(item.Id) || item.Id == "-----")
        {
            return;
        }
        
        commandIds.Add(item.Id);
        
        if (item.SubItems != null)
        {
            foreach (var subItem in item.SubItems)
            {
                AddCommandIdsRecursively(subItem, commandIds);
            }
        }
    }

    public IReadOnlyCollection<CommandBase> GetAllCommands(VulcanInteractionManager interactionManager)
    {
        VerifyInitialization();
        
        // InstantiateAllCommands is a base class method; only the initialization check is added
        // here.
        var allCommands = InstantiateAllCommands(interactionManager);
        return allCommands;
    }

    public CommandBase GetCommandById(VulcanInteractionManager interactionManager, string commandId)
    {
        VerifyInitialization();
        
        // A linear search comparing CommandBase.GetId of each registered type with the ordinal
        // string; the first match wins.
        var commandType = _allCommandTypes.FirstOrDefault(t => CommandBase.GetId(t) == commandId);
        if (commandType == null)
        {
            // An unknown ID throws a plain Exception rather than returning null.
            throw new Exception("Command not found");
        }
        return CreateCommandInstance(interactionManager, commandType);
    }

    public VulcanCommandBaseFullyAsync GetAsyncCommandById(VulcanInteractionManager interactionManager, string commandId)
    {
        // Throws if the command with this ID exists but is not a VulcanCommandBaseFullyAsync.
        if (GetCommandById(interactionManager, commandId) is VulcanCommandBaseFullyAsync asyncCommand)
        {
            return asyncCommand;
        }

        throw new Exception("Command " + commandId + " is not VulcanCommandBaseFullyAsync");
    }

    /// <summary>
    /// Executes a command by its ID.
    /// </summary>
    public void ExecuteCommandById(VulcanInteractionManager interactionManager, string commandId)
    {
        // Lookup failures propagate before the try, so only a command that was actually created
        // reaches the dispose step.
        var command = GetCommandById(interactionManager, commandId);
        try
        {
            // The finally disposes commands that implement IDisposable even when VerifyAndExecute
            // throws.
            command.VerifyAndExecute();
        }
        finally
        {
            (command as IDisposable)?.Dispose();
        }
    }

    // IVenusCommandManager implementation
    MenuData IVenusCommandManager.GetMenuData(string menuPrefixId, InteractionManager interactionManager)
    {
        // The explicit interface members narrow the InteractionManager and then use the typed
        // overloads, so they get the same initialization checks.
        return GetMenuData(menuPrefixId, EnsureVulcanInteractionManager(interactionManager));
    }

    MenuData IVenusCommandManager.GetMenuData(string menuPrefixId, string subMenuId, InteractionManager interactionManager)
    {
        return GetMenuData(menuPrefixId, subMenuId, EnsureVulcanInteractionManager(interactionManager));
    }

    CommandBase IVenusCommandManager.GetCommandById(InteractionManager interactionManager, string commandId)
    {
        return GetCommandById(EnsureVulcanInteractionManager(interactionManager), commandId);
    }

    IReadOnlyCollection<CommandBase> IVenusCommandManager.GetAllCommands(InteractionManager interactionManager)
    {
        return GetAllCommands(EnsureVulcanInteractionManager(interactionManager));
    }

    /// <summary>
    /// Any InteractionManager other than a VulcanInteractionManager is rejected with an
    /// ArgumentException.
    /// </summary>
    private static VulcanInteractionManager EnsureVulcanInteractionManager(InteractionManager interactionManager)
    {
        if (interactionManager is not VulcanInteractionManager vulcanIM)
        {
            throw new ArgumentException("Interaction manager must be VulcanInteractionManager", nameof(interactionManager));
        }

        return vulcanIM;
    }

    /// <summary>
    /// Gets the keyboard shortcut strings for a set of command IDs.
    /// </summary>
    public string[] GetKeyboardShortcutsForCommands(string[] commandIds, Dictionary<string, List<KeyboardInputBinding>> inputBindings)
    {
        // Returns an empty array for null or empty IDs or a null binding map instead of throwing.
        if (commandIds == null || commandIds.Length == 0 || inputBindings == null)
        {
            return [];
        }

        // A set collapses the same shortcut bound to several of the given commands into one entry;
        // HashSet does not guarantee the order of the returned array.
        var allShortcuts = new HashSet<string>();

        foreach (var commandId in commandIds)
        {
            if (inputBindings.TryGetValue(commandId, out var bindings))
            {
                foreach (var binding in bindings)
                {
                    var shortcutString = GetStringFromInputBinding(binding);
                    if (!string.IsNullOrEmpty(shortcutString))
                    {
                        allShortcuts.Add(shortcutString);
                    }
                }
            }
        }

        return allShortcuts.ToArray();
    }

    /// <summary>
    /// Creates every command and calls each of its query methods inside its own try, so one
    /// throwing method does not hide failures in the others. The returned list has one entry per
    /// failed call as (command ID, method name, exception), and a summary is logged.
    /// </summary>
    public List<(string CommandId, string MethodName, Exception Exception)> TestAllCommandMethods(VulcanInteractionManager interactionManager)
    {
        VerifyInitialization();
        var errors = new List<(string CommandId, string MethodName, Exception Exception)>();
        var commands = InstantiateAllCommands(interactionManager);

        foreach (var command in commands)
        {
            var commandId = command.Id;

            try { command.IsVisible(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.IsVisible), ex)); }

            try { command.IsVisibleForToolbar(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.IsVisibleForToolbar), ex)); }

            try { command.CanExecute(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.CanExecute), ex)); }

            try { command.IsChecked(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.IsChecked), ex)); }

            try { command.IsAlternativeShowing(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.IsAlternativeShowing), ex)); }

            try { command.Title(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.Title), ex)); }

            try { command.ToolTip(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.ToolTip), ex)); }
            
            try { command.FAIcon(); }
            catch (Exception ex) { errors.Add((commandId, nameof(CommandBase.FAIcon), ex)); }
        }

        if (errors.Count > 0)
        {
            logger.Warn(LogMessage.Create($"TestAllCommandMethods found {errors.Count} errors:"));
            foreach (var (cmdId, method, ex) in errors)
            {
                logger.Warn(LogMessage.Create($"  {cmdId}.{method}: {ex.GetType().Name}: {ex.Message}"));
            }
        }
        else
        {
            logger.Info(LogMessage.Create($"TestAllCommandMethods: All {commands.Count} commands passed"));
        }

        return errors;
    }

    #region Undo/Redo helpers

    /// <summary>
    /// Builds one menu item per undo or redo entry; choosing an item shifts the stack by that
    /// item's step count and, when clientInfo is given, shows a notification for 3000. A null
    /// brainContext gives an empty list.
    /// </summary>
    public static async Task<List<MenuItem>> GetUndoRedoMenuItemsAsync(
        BrainContext? brainContext,
        ILocalizer Localizer,
        bool isUndo,
        Action<string>? onMenuItemClicked,
        VulcanClientInfo? clientInfo = null)
    {
        List<MenuItem> items = [];
        if (brainContext != null)
        {
            var undoRedoStack = await brainContext.GetUndoRedoStackAsync();
            if (isUndo)
            {
                var undoItems = undoRedoStack.UndoItems;
                undoItems.Reverse();
                List<MenuItem> undoMenuItems = [];
                // Undo steps are negative: the item at index i shifts by -(i + 1), so the first
                // item undoes one action and the third undoes three.
                var steps = -1;
                for (var i = 0; i < undoItems.Count; i++)
                {
                    // A per-iteration copy is needed because steps is declared outside the loop; a
                    // lambda capturing steps directly would see its final value on every item.
                    var steps1 = steps;
                    var actionName1 = undoItems[i].ActionName;
                    MenuItem item = new(Localizer.Format("Commands.MainMenu.Edit.Undo", actionName1),
                        string.Empty,
                        async id =>
                        {
                            onMenuItemClicked?.Invoke(id);
                            // The listener is told about the click before the stack shift is
                            // awaited.
                            await brainContext.UndoRedoShiftAsync(steps1);
                            var notification = new VenusNotification(NotificationType.Info, Guid.NewGuid())
                            {
                                Title = "",
                                Description = Localizer.Format("Commands.MainMenu.Edit.Undo",
                                    1,
                                    steps1 == -1 ? actionName1 : (-steps1) + " " + Localizer["Commands.MainMenu.Edit.Actions", 0])
                            };
                            if (clientInfo != null)
                            {
                                await clientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                            }
                        });

                    undoMenuItems.Add(item);
                    steps--;
                }

                items = undoMenuItems;
            }
            else
            {
                var redoItems = undoRedoStack.RedoItems;
                List<MenuItem> redoMenuItems = [];
                // Redo steps are positive and follow RedoItems order without reversing: index i
                // shifts by i + 1.
                var steps = 1;
                for (var i = 0; i < redoItems.Count; i++)
                {
                    var actionName = redoItems[i].ActionName;
                    var actionName1 = Localizer.Format("Commands.MainMenu.Edit.Redo", actionName);
                    // Copied per iteration for the same closure reason as steps1 in the undo
                    // branch.
                    var steps1 = steps;
                    MenuItem item = new(actionName1,
                        string.Empty,
                        async id =>
                        {
                            onMenuItemClicked?.Invoke(id);
                            await brainContext.UndoRedoShiftAsync(steps1);
                            var notification = new VenusNotification(NotificationType.Info, Guid.NewGuid())
                            {
                                Title = "",
                                Description = Localizer.Format("Commands.MainMenu.Edit.Redo", 1,
                                    steps1 == 1 ? actionName : steps1 + " " + Localizer["Commands.MainMenu.Edit.Actions", 0])
                            };
                            if (clientInfo != null)
                            {
                                await clientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                            }
                        });
                    redoMenuItems.Add(item);
                    steps++;
                }

                items = redoMenuItems;
            }
        }

        return items;
    }

    #endregion
}
