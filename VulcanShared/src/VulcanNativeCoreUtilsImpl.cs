/*
 * Supplies file-system and display helpers: directory removal and byte-size text, plus fixed
 * answers for remote-path, narrow-device and idle-timer queries.
 */
using WelreLio;
using WelreLio.Core;
using WelreLio.Client;

namespace VulcanShared
{
	public class VulcanNativeCoreUtilsImpl : INativeCoreUtilities, INativeClientUtilities
	{
		/// <summary>
		/// Deletes the directory and all its contents permanently; returns false when the path
		/// doesn't exist.
		/// </summary>
		public bool RecycleDirectory(string path)
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
				return true;
			}

			return false;
		}
		public void LockReadOnlyFolder(string folder, bool locked)
		{
			throw new NotImplementedException();
		}
		public long GetFreeSpace(string path)
		{
			throw new NotImplementedException();
		}
		public string GetByteSizeString(long numberOfBytes)
		{
			return CoreUtilities.GetByteSizeString1000(numberOfBytes);
		}
		public bool IsRemotePath(string path)
		{
			return true;
		}
		public void SetIdleTimerDisabled(bool disableIdleTimer)
		{
			// ignored
		}
		public bool IsNarrowDevice => false;
	}
}
