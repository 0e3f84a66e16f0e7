namespace WelreLio.Core
{
	/// <summary>
	/// Platform-specific native utilities that Core cannot perform cross-platform
	/// (recycle bin, directory locking, free disk space)
	/// </summary>
	public interface INativeCoreUtilities
	{
		/// <summary>
		/// Returns false when the directory could not be moved to the recycle bin.
		/// </summary>
		bool RecycleDirectory(string path);
		void LockReadOnlyFolder(string folder, bool locked);
		/// <summary>
		/// Free space in bytes on the volume that holds the given path.
		/// </summary>
		long GetFreeSpace(string path);
	}
}
