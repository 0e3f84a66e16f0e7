using System;

namespace WelreLio.Core.FileSystem
{
	/// <summary>
	/// Interface for BrainFilePathResolverFactory to decouple Core platforms from concrete implementation.
	/// Provides factory methods for creating path resolvers with different context types.
	/// Includes special rules for brain directory paths (e.g., Deleted/, SyncPath/).
	/// </summary>
	public interface IBrainFilePathResolverFactory
	{
		/// <summary>
		/// Register a special path rule for a brain (e.g., "Deleted/", "SyncPath/{GUID}")
		/// </summary>
		void RegisterSpecialBrainDirectory(Guid brainId, string path);

		/// <summary>
		/// Resolve brain directory path with special rules applied.
		/// Checks for special paths (Deleted/, SyncPath/) and falls back to standard brain directory.
		/// </summary>
		string ResolveBrainDirectory(AccessContext accessContext);

		/// <summary>
		/// Create BrainFilePathResolver from AccessContext.
		/// BrainFilePathResolver uses BrainContextProvider internally, so AccessContext is supported.
		/// </summary>
		BrainFilePathResolver CreateWithAccessContext(AccessContext accessContext);

		/// <summary>
		/// Create BrainFilePathResolver with explicit base directory path.
		/// Used for ad-hoc resolvers outside access context flows (e.g., Add/Remove operations).
		/// </summary>
		BrainFilePathResolver CreateWithBaseDirectory(string baseDirectory);
	}
}
