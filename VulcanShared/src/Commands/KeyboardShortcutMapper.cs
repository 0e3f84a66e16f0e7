using WelreLio.Core;

namespace VulcanShared.Commands;

/// <summary>
/// Maps between platform-agnostic abstract shortcut keys and platform-specific keys.
/// 
/// Abstract shortcuts use:
///   - "Primary" = use the primary key convention of the OS (Cmd on macOS, Ctrl on Windows)
///   - "Secondary" = use the secondary key convention of the OS (Alt/Option on macOS, Alt on Windows)
///   - "Shift" = behaves the same on both platforms
///   - "Control" = the Ctrl key, only available on macOS
///   - "Win" = the Windows key, only available on Windows
/// 
/// Platform-specific shortcuts use OS-specific key names (e.g., "Ctrl+X" on Windows, "Cmd+X" on macOS).
/// </summary>
public class KeyboardShortcutMapper
{
	/// <summary>
	/// Determines the current platform.
	/// </summary>
	private Platform DetectPlatform()
	{
		return BackendPlatformInfo.IsMacOrIos ? Platform.MacOs : Platform.Windows;
	}

	/// <summary>
	/// Maps a platform-specific key combination (e.g., "Ctrl+X", "Cmd+X") to an abstract representation (e.g., "Primary+X", "Secondary+X", "Control+X").
	/// </summary>
	public string? ToAbstract(string? platformSpecificCombo, Platform? platform = null)
	{
		if (string.IsNullOrWhiteSpace(platformSpecificCombo))
		{
			return null;
		}

		platform ??= DetectPlatform();
		// Empty segments are removed, so "Ctrl++X" reads as "Ctrl+X"; a literal plus key cannot be
		// expressed.
		var parts = platformSpecificCombo.Split('+', StringSplitOptions.RemoveEmptyEntries)
			.Select(p => p.Trim())
			.ToList();

		var abstractParts = new List<string>();
		foreach (var part in parts)
		{
			var abstractPart = MapToAbstract(part, platform.Value);
			if (abstractPart != null)
			{
				abstractParts.Add(abstractPart);
			}
		}

		if (abstractParts.Count == 0)
		{
			return null;
		}

		return string.Join("+", abstractParts);
	}

	/// <summary>
	/// Maps an abstract shortcut (e.g. "Primary+X", "Secondary+X", "Control+X") to a platform-specific representation (e.g., "Ctrl+X" on Windows, "Cmd+X" on macOS).
	/// </summary>
	public string? ToPlatformSpecific(string? abstractCombo, Platform? platform = null)
	{
		if (string.IsNullOrWhiteSpace(abstractCombo))
		{
			return null;
		}

		platform ??= DetectPlatform();
		var parts = abstractCombo.Split('+', StringSplitOptions.RemoveEmptyEntries)
			.Select(p => p.Trim())
			.ToList();

		var platformParts = new List<string>();
		foreach (var part in parts)
		{
			var platformPart = MapToPlatformSpecific(part, platform.Value);
			if (platformPart == null)
			{
				// If we can't map this key for the current platform, the shortcut is not available on this platform
				return null;
			}
			platformParts.Add(platformPart);
		}

		if (platformParts.Count == 0)
		{
			return null;
		}

		return string.Join("+", platformParts);
	}

	/// <summary>
	/// Checks if an abstract shortcut is available on the current platform.
	/// </summary>
	public bool IsShortcutAvailable(string? abstractCombo, Platform? platform = null)
	{
		if (string.IsNullOrWhiteSpace(abstractCombo))
		{
			return false;
		}

		platform ??= DetectPlatform();
		// The shortcut counts as available exactly when it maps fully on the given platform.
		return ToPlatformSpecific(abstractCombo, platform) != null;
	}

	/// <summary>
	/// Checks if a shortcut is platform-specific (contains the Control or Win modifier).
	/// </summary>
	public bool IsShortcutPlatformSpecific(string? abstractCombo)
	{
		if (string.IsNullOrWhiteSpace(abstractCombo))
		{
			return false;
		}

		var parts = abstractCombo.Split('+', StringSplitOptions.RemoveEmptyEntries)
			.Select(p => p.Trim().ToLowerInvariant())
			.ToHashSet();

		// Case-insensitive check; "Control" exists only on macOS and "Win" only on Windows.
		return parts.Contains("control") || parts.Contains("win");
	}

	private static string? MapToAbstract(string platformKey, Platform platform)
	{
		var lower = platformKey.Trim().ToLowerInvariant();

		switch (platform)
		{
			case Platform.Windows:
				// Meta and OS keys both map to Win here, while on macOS "os" maps to Primary.
				return lower switch
				{
					"ctrl" => "Primary",
					"alt" => "Secondary",
					"shift" => "Shift",
					"win" => "Win",
					"meta" => "Win",
					"os" => "Win",
					_ => platformKey // Keep non-modifier keys as-is
				};

			case Platform.MacOs:
				return lower switch
				{
					"cmd" => "Primary",
					"os" => "Primary",
					"opt" => "Secondary",
					"alt" => "Secondary",
					"shift" => "Shift",
					"ctrl" => "Control",
					_ => platformKey // Keep non-modifier keys as-is
				};

			default:
				return platformKey;
		}
	}

	private static string? MapToPlatformSpecific(string abstractKey, Platform platform)
	{
		var lower = abstractKey.Trim().ToLowerInvariant();

		switch (platform)
		{
			case Platform.Windows:
				// Raw platform names such as "Ctrl" or "Cmd" are neither abstract modifiers nor
				// plain keys, so they fall to null and reject the combo.
				return lower switch
				{
					"primary" => "Ctrl",
					"secondary" => "Alt",
					"shift" => "Shift",
					"win" => "Win",
					// Don't allow platform-specific modifiers in abstract combos
					"control" => null,
					// For other keys (not modifiers), keep as-is
					_ when IsNonModifierAbstractKey(lower) => abstractKey,
					_ => null
				};

			case Platform.MacOs:
				return lower switch
				{
					"primary" => "Cmd",
					"secondary" => "Alt",
					"shift" => "Shift",
					"control" => "Ctrl",
					// Don't allow platform-specific modifiers in abstract combos
					"win" => null,
					// For other keys (not modifiers), keep as-is
					_ when IsNonModifierAbstractKey(lower) => abstractKey,
					_ => null
				};

			default:
				return null;
		}
	}

	/// <summary>
	/// Lists both abstract and platform modifier names, so any modifier that is not handled
	/// explicitly above is rejected.
	/// </summary>
	private static bool IsNonModifierAbstractKey(string key)
	{
		var lower = key.ToLowerInvariant();
		return lower != "primary" && lower != "secondary" && lower != "shift" && lower != "control" && lower != "win"
			   && lower != "ctrl" && lower != "alt" && lower != "cmd" && lower != "opt" && lower != "meta" && lower != "os";
	}
}
