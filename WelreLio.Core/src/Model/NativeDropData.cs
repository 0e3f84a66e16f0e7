/*
 * Carries what the operating system handed over in a drag-and-drop: text, file, folder and URL
 * lists, their sizes, drop coordinates and held modifier keys. The collections start empty, not
 * null, so the counts, byte total and summary work on a fresh instance. GetOperation maps the
 * modifier keys to a drop operation per platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace WelreLio.Core.Model
{	
	/// <summary>
	/// Describes a native file/content drop from the OS (Finder, Explorer, Desktop, browser).
	/// </summary>
	public class NativeDropData
	{
		public string Text {
			get;
			set;
		}
		public List<string> Files { get; set; } = new List<string> ();
		public List<string> Folders { get; set; } = new List<string> ();
		public List<string> Urls { get; set; } = new List<string> ();

		public double ScreenX { get; set; }   // screen (desktop) coordinates
		public double ScreenY { get; set; }
		public double ClientX { get; set; }
		public double ClientY { get; set; }
		public DropModifierKeys ModifierKeys { get; set; }

		public Dictionary<string, long> FileSizes { get; set; } = new Dictionary<string, long> ();
		/// <summary>
		/// TotalBytes sums both size dictionaries, and empty dictionaries give 0.
		/// </summary>
		public Dictionary<string, long> FolderSizes { get; set; } = new Dictionary<string, long> ();

		/// <summary>
		/// Text counts as content here but not in TotalItemCount, so a text-only drop has
		/// HasContent true and a count of 0.
		/// </summary>
		public bool HasContent => Files.Count > 0 || Folders.Count > 0 || Urls.Count > 0 || !string.IsNullOrEmpty (Text);

		public int TotalItemCount => Files.Count + Folders.Count + Urls.Count;

		public long TotalBytes => FileSizes.Values.Sum () + FolderSizes.Values.Sum ();

		/// <summary>
		/// Determines the operation based on modifier keys.
		/// On macOS: Ctrl+ = Link, Shift+ = Move, Alt+ = Copy
		/// Elsewhere: Alt+ = Link, Shift+ = Move, Ctrl+ = Copy
		/// Returns defaultOperation if no modifier keys are pressed.
		/// </summary>
		public DropOperation GetOperation (DropOperation defaultOperation)
		{
			// When several keys are held, the first match in check order wins. On macOS Ctrl+Shift
			// gives Link; elsewhere Alt+Shift gives Link and Shift+Ctrl gives Move. Keys that
			// match none of the three checked flags fall back to defaultOperation.
			if (ModifierKeys == DropModifierKeys.None)
			{
				return defaultOperation;
			}
			if (OperatingSystem.IsMacOS ()) // isMac
			{
				if (ModifierKeys.HasFlag (DropModifierKeys.Ctrl))
				{
					return DropOperation.Link;
				}
				if (ModifierKeys.HasFlag (DropModifierKeys.Shift))
				{
					return DropOperation.Move;
				}
				if (ModifierKeys.HasFlag (DropModifierKeys.Alt))
				{
					return DropOperation.Copy;
				}
			}
			else
			{
				if (ModifierKeys.HasFlag (DropModifierKeys.Alt))
				{
					return DropOperation.Link;
				}
				if (ModifierKeys.HasFlag (DropModifierKeys.Shift))
				{
					return DropOperation.Move;
				}
				if (ModifierKeys.HasFlag (DropModifierKeys.Ctrl))
				{
					return DropOperation.Copy;
				}
			}
			return defaultOperation;
		}

		/// <summary>
		/// Lists the non-empty parts in file, folder, URL, text order, using the plural for any
		/// count other than 1. For example, 1 file, 3 URLs and text give "1 file, 3 URLs, text". An
		/// empty drop gives "no content".
		/// </summary>
		public string GetContentSummary ()
		{
			var items = new List<string> ();
			if (Files.Count > 0)
			{
				items.Add ($"{Files.Count} file{(Files.Count == 1 ? "" : "s")}");
			}
			if (Folders.Count > 0)
			{
				items.Add ($"{Folders.Count} folder{(Folders.Count == 1 ? "" : "s")}");
			}
			if (Urls.Count > 0)
			{
				items.Add ($"{Urls.Count} URL{(Urls.Count == 1 ? "" : "s")}");
			}
			if (!string.IsNullOrEmpty (Text))
			{
				items.Add ("text");
			}
			return items.Count > 0 ? string.Join (", ", items) : "no content";
		}
	}
}
