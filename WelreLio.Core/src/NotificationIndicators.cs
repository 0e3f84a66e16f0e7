namespace WelreLio.Core
{
	/// <summary>
	/// Progress indicator state for active notifications
	/// </summary>
	public enum NotificationProgressIndicator
	{
		/// <summary>
		/// No progress indicator shown
		/// </summary>
		None,

		/// <summary>
		/// Progress bar with percentage (0-100)
		/// </summary>
		Determinate,

		/// <summary>
		/// Spinning/pulsing animation without progress value
		/// </summary>
		Indeterminate
	}

	/// <summary>
	/// Identifies the type of entity associated with a notification update
	/// </summary>
	public enum NotificationTargetType
	{
		/// <summary>
		/// System-level notification (downloads, brain creation, etc.)
		/// </summary>
		System = 1,

		/// <summary>
		/// Entity-level notification (Thought/Link status changes within a brain)
		/// </summary>
		Brain = 2,

		/// <summary>
		/// Per-context notification (updates to RelativityContext or Tab)
		/// </summary>
		BrainContext = 3,

		/// <summary>
		/// User-specific notification required by another user
		/// </summary>
		User = 4,

		/// <summary>
		/// Export job notification
		/// </summary>
		Export = 5
	}

	/// <summary>
	/// File operation types for attachment status changes
	/// </summary>
	public enum AttachmentStatusType
	{
		/// <summary>
		/// Local file was added (copied, downloaded, etc.)
		/// </summary>
		LocalFileAdded = 0,

		/// <summary>
		/// Local file was removed or deleted
		/// </summary>
		LocalFileRemoved = 1
	}

	/// <summary>
	/// File operation types for progress tracking
	/// </summary>
	public enum AttachmentProgressType
	{
		/// <summary>
		/// Downloading a file from external source
		/// </summary>
		Download = 0
	}
}
