/*
 * Identifies the commands the notes UI can issue: mention, attachment or calendar event, with zero
 * meaning undefined.
 */
using System.Reflection;

namespace WelreLio.Client.Notes;

public enum NotesUiCommand {
	[Obfuscation(Exclude = true)] Undefined = 0,

	[Obfuscation(Exclude = true)] Mention = 1,
	[Obfuscation(Exclude = true)] Attachment = 2,
	[Obfuscation(Exclude = true)] CalendarEvent = 3,
}
