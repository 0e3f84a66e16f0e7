using System.Runtime.Serialization;

namespace WelreLio.Core.Model
{
	/// <summary>
	/// One calendar of a Google account that a brain can be associated with.
	/// </summary>
	[DataContract]
	public sealed class GoogleCalendar
	{
		[DataMember(Name = "Id")]
		public string Id { get; set; }

		[DataMember(Name = "Name")]
		public string Name { get; set; }
	}
}
