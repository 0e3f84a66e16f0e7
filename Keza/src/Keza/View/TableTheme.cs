/*
 * TableTheme is a named group of table colours that can be saved to and loaded from JSON with
 * Newtonsoft. Each SKColor field is left out of the JSON and written through a matching string
 * property instead, which converts with ToRGBAString and FromRGBAString. Clone copies a theme by
 * writing it to JSON and reading it back. HasSameSettings compares the ten colours with a
 * TableAttributes. The static helpers turn hex pairs into byte values or CSS-style rgba text, and
 * turn any text into single-line Base64.
 */
using System;
using System.Text;

using Newtonsoft.Json;
using SkiaSharp;
using Keza.Model;
using System.Globalization;

namespace Keza.View
{
	public class TableTheme
	{
		[JsonProperty(PropertyName = "Name")]
		public string Name;

		[JsonProperty(PropertyName = "Group")]
		public string Group;

		[JsonIgnore]
		public SKColor ForegroundColor;
		/// <summary>
		/// The JSON value passes through FromRGBAString on load, so its text must be in the form
		/// that conversion accepts.
		/// </summary>
		[JsonProperty(PropertyName = "ForegroundColor")]
		public string ForegroundColorString { get => this.ForegroundColor.ToRGBAString(); set => this.ForegroundColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor BackgroundColor;
		[JsonProperty(PropertyName = "BackgroundColor")]
		public string BackgroundColorString { get => this.BackgroundColor.ToRGBAString(); set => this.BackgroundColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor AltBackgroundColor;
		[JsonProperty(PropertyName = "AltBackgroundColor")]
		public string AltBackgroundColorString { get => this.AltBackgroundColor.ToRGBAString(); set => this.AltBackgroundColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor LineColor;
		[JsonProperty(PropertyName = "LineColor")]
		public string LineColorString { get => this.LineColor.ToRGBAString(); set => this.LineColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor FirstRowForegroundColor;
		[JsonProperty(PropertyName = "FirstRowForegroundColor")]
		public string FirstRowForegroundColorString { get => this.FirstRowForegroundColor.ToRGBAString(); set => this.FirstRowForegroundColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor FirstRowBackgroundColor;
		[JsonProperty(PropertyName = "FirstRowBackgroundColor")]
		public string FirstRowBackgroundColorString { get => this.FirstRowBackgroundColor.ToRGBAString(); set => this.FirstRowBackgroundColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor FirstRowLineColor;
		[JsonProperty(PropertyName = "FirstRowLineColor")]
		public string FirstRowLineColorString { get => this.FirstRowLineColor.ToRGBAString(); set => this.FirstRowLineColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor FirstColumnForegroundColor;
		[JsonProperty(PropertyName = "FirstColumnForegroundColor")]
		public string FirstColumnForegroundColorString { get => this.FirstColumnForegroundColor.ToRGBAString(); set => this.FirstColumnForegroundColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor FirstColumnBackgroundColor;
		[JsonProperty(PropertyName = "FirstColumnBackgroundColor")]
		public string FirstColumnBackgroundColorString { get => this.FirstColumnBackgroundColor.ToRGBAString(); set => this.FirstColumnBackgroundColor = SKColorExtensions.FromRGBAString(value); }

		[JsonIgnore]
		public SKColor FirstColumnLineColor;
		[JsonProperty(PropertyName = "FirstColumnLineColor")]
		public string FirstColumnLineColorString { get => this.FirstColumnLineColor.ToRGBAString(); set => this.FirstColumnLineColor = SKColorExtensions.FromRGBAString(value); }

		/// <summary>
		/// Newtonsoft calls this constructor when loading, so any colour missing from the JSON
		/// stays SKColor.Empty. Group is not set here and keeps its default.
		/// </summary>
		public TableTheme()
		{
			this.Name = null;
			SetDefaultColors();
		}

		private void SetDefaultColors()
		{
			ForegroundColor = SKColor.Empty;
			BackgroundColor = SKColor.Empty;
			AltBackgroundColor = SKColor.Empty;
			LineColor = SKColor.Empty;
			FirstRowForegroundColor = SKColor.Empty;
			FirstRowBackgroundColor = SKColor.Empty;
			FirstRowLineColor = SKColor.Empty;
			FirstColumnForegroundColor = SKColor.Empty;
			FirstColumnBackgroundColor = SKColor.Empty;
			FirstColumnLineColor = SKColor.Empty;
		}

		/// <summary>
		/// Copies only the ten colours. Name and Group keep their current values.
		/// </summary>
		public void SetColors(TableTheme other)
		{
			ForegroundColor = other.ForegroundColor;
			BackgroundColor = other.BackgroundColor;
			AltBackgroundColor = other.AltBackgroundColor;
			LineColor = other.LineColor;
			FirstRowForegroundColor = other.FirstRowForegroundColor;
			FirstRowBackgroundColor = other.FirstRowBackgroundColor;
			FirstRowLineColor = other.FirstRowLineColor;
			FirstColumnForegroundColor = other.FirstColumnForegroundColor;
			FirstColumnBackgroundColor = other.FirstColumnBackgroundColor;
			FirstColumnLineColor = other.FirstColumnLineColor;
		}

		public string GetJson()
		{
			return JsonConvert.SerializeObject(this);
		}

		public static TableTheme FromJson(string json)
		{
			TableTheme tableTheme = JsonConvert.DeserializeObject<TableTheme>(json);
			return tableTheme;
		}

		/// <summary>
		/// The JSON round trip gives a separate instance that includes Name and Group. Each colour
		/// comes back through its string form, not by a direct copy.
		/// </summary>
		public TableTheme Clone()
		{
			return FromJson(GetJson());
		}

		/// <summary>
		/// Name and Group are not compared. The result is true only when all ten colours are equal.
		/// </summary>
		public bool HasSameSettings(TableAttributes other)
		{
			bool same = false;
			if (ForegroundColor == other.ForegroundColor &&
				BackgroundColor == other.BackgroundColor &&
				AltBackgroundColor == other.AltBackgroundColor &&
				LineColor == other.LineColor &&
				FirstRowForegroundColor == other.FirstRowForegroundColor &&
				FirstRowBackgroundColor == other.FirstRowBackgroundColor &&
				FirstRowLineColor == other.FirstRowLineColor &&
				FirstColumnForegroundColor == other.FirstColumnForegroundColor &&
				FirstColumnBackgroundColor == other.FirstColumnBackgroundColor &&
				FirstColumnLineColor == other.FirstColumnLineColor)
				same = true;

			return same;
		}

		/// <summary>
		/// A string that does not parse gives 0 instead of an exception. Values above 255 are cut
		/// down by the byte cast, so "7F" gives 127 and "1FF" (511) gives 255. The current culture
		/// is used for parsing.
		/// </summary>
		private static byte HexToInt(string twoCharHex)
		{
			UInt32 result = 0;
			if (UInt32.TryParse(twoCharHex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out result))
				return (byte)result;
			else
				return (0);
		}

		/// <summary>
		/// Int32.Parse throws on bad hex, unlike HexToInt. For example, ("FF","80","00",0.46) gives
		/// "rgba(255,128,0,0.5)".
		/// </summary>
		public static string makeAlpha(string rr, string gg, string bb, double alpha)
		{
			int r = Int32.Parse(rr, System.Globalization.NumberStyles.HexNumber);
			int g = Int32.Parse(gg, System.Globalization.NumberStyles.HexNumber);
			int b = Int32.Parse(bb, System.Globalization.NumberStyles.HexNumber);
			// The invariant culture keeps the decimal point as '.' whatever the user's locale. The
			// "0.0" format rounds alpha to one decimal place.
			string formatted = alpha.ToString("0.0", CultureInfo.InvariantCulture);
			return $"rgba({r},{g},{b},{formatted})";
		}

		/// <summary>
		/// Only "\n" is replaced, so "\r\n" becomes "\r ". ASCII encoding turns each non-ASCII
		/// character into '?'. For example, "a\nb" becomes "a b", which is the bytes 61 20 62,
		/// which encode to "YSBi". A null argument throws at Replace.
		/// </summary>
		public static string Cleaned(string x)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(x.Replace("\n", " "));
			return Convert.ToBase64String(bytes);
		}
	}
}
