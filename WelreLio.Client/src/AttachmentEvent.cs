using System.Collections.Generic;
using WelreLio.Core.Model;

namespace WelreLio.Client
{
	/// <summary>
	/// Lists the attachments affected by one attachment event and what kind of change happened to
	/// them.
	/// </summary>
	public class AttachmentEvent
	{
		/// <summary>
		/// The id and type of each attachment in the event
		/// </summary>
		public List<Attachment> Attachments { get; set; }

		/// <summary>
		/// The type of event that occurred
		/// </summary>
		public AttachmentEventType EventType { get; set; }
	}
}
