using WelreLio.Core.Model.Transient;
using System;
using System.Collections.Generic;

namespace WelreLio.Core.Data
{
	/// <summary>
	/// Abstracts static in-memory cache operations for cross-operation data sharing.
	/// Used for clipboard operations, import previews, and search results.
	/// </summary>
	public interface ICoreCache
	{
		/// <summary>
		/// Save a thought clipboard bundle for cross-operation sharing
		/// </summary>
		void SaveThoughtBundle(ThoughtClipboardBundle bundle);

		/// <summary>
		/// Get thought clipboard bundle by ID
		/// </summary>
		ThoughtClipboardBundle GetThoughtBundle(Guid id);

		/// <summary>
		/// Save attachment process path info
		/// </summary>
		void SaveAttachPathInfo(AttachPathInfo info);

		/// <summary>
		/// Get attachment process path info by ID
		/// </summary>
		AttachPathInfo GetAttachPathInfo(Guid id);

		/// <summary>
		/// Save thought list results (search results)
		/// </summary>
		void SaveThoughtList(Guid id, List<Guid> results);

		/// <summary>
		/// Get thought list results by ID
		/// </summary>
		List<Guid> GetThoughtList(Guid id);
	}
}
