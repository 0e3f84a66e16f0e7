namespace WelreLio.Core.Model.Transient {
	using System;

	/// <summary>
	/// Determine if an entity should be repaired
	/// </summary>
	public class UrlInfoUpdateRequest {

		/// <summary>
		/// Constructor
		/// </summary>
		public UrlInfoUpdateRequest(AccessContext accessContext, string url, Guid entityId, UrlUpdateType updateType) {
			// Every argument is stored as given, with no checks.
			AccessContext = accessContext;
			Url = url;
			EntityId = entityId;
			UrlUpdateType = updateType;
		}

		public AccessContext AccessContext { get; private set; }
		public string Url { get; private set; }
		public Guid EntityId { get; private set; }
		public UrlUpdateType UrlUpdateType { get; private set; }
	}
}
