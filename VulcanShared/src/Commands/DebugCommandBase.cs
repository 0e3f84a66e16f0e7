using WelreLio.Core;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Base class for debug commands that are only available in debug builds
/// </summary>
public abstract class DebugCommandBase : VulcanCommandBaseAsync
{
	/// <summary>
	/// Constructor
	/// </summary>
	protected DebugCommandBase(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	/// <summary>
	/// Flag indicating if this command is searchable or not.
	/// Debug commands are only searchable in debug builds.
	/// </summary>
	public override bool IsSearchable => BackendPlatformInfo.IsDebug;

	/// <summary>
	/// Flag indicating if this command is keyboard bindable or not.
	/// Debug commands are only keyboard bindable in debug builds.
	/// </summary>
	public override bool IsKeyboardBindable => BackendPlatformInfo.IsDebug;
}
