/*
 * Serializable data contract that groups the Google calendars reached through one OAuth2
 * authorization, together with its email address, under fixed member names.
 */
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;


namespace WelreLio.Core.Model
{

	[DataContract]
	public sealed class GoogleCalendarCollection
	{
		[DataMember(Name = "OAuth2AuthorizationId")]
		public Guid OAuth2AuthorizationId { get; set; }
		
		[DataMember(Name = "EmailAddress")]
		public string EmailAddress { get; set; }
		
		[DataMember(Name = "Calendars")]
		public List<GoogleCalendar> Calendars { get; set; }
	}
}
