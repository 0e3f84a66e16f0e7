using System;

namespace WelreLio.Core.Data
{
	/// <summary>
	/// Platform-agnostic connection tracking interface.
	/// Brain and TemporaryBrain implement this to track QA connections independent of ORM type.
	/// </summary>
	public interface IDataConnection
	{
		/// <summary>
		/// Set only at creation, so one connection record stays bound to a single brain.
		/// </summary>
		Guid BrainId { get; init; }
		string UsageContext { get; set; }
		Guid ContextId { get; set; }
		DateTime ConnectionCreatedDateTime { get; init; }
		/// <summary>
		/// Mutable so a tracker can mark the connection dead without replacing the record.
		/// </summary>
		bool IsAlive { get; set; }
	}
}
