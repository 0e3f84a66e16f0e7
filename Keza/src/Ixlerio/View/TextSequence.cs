/*
 * Holds one run of text that shares a single formatting state and computes its font size, weight,
 * style, decoration and colors once in the constructor from a FormatStatus, the paragraph type and
 * the typeface and color settings. Each new sequence links itself after the one passed as its
 * predecessor, building a doubly linked chain. Link text inheritance, inline code tag lookup,
 * heading padding and placeholder hiding all walk that chain backward. Text, TextSize and
 * FontFamily mark a lazily rebuilt width cache key as stale whenever they change. Spell checking
 * stores misspelled word ranges as offset pairs, and Dispose releases any attached image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SkiaSharp;
using Ixlerio.Model;
using System.Security.Cryptography;
using WelreLio.SkiaCommon;
using Keza;
using Keza.Model;
using Keza.View;

namespace Ixlerio.View {
	public class TextSequence: IDisposable {
		public enum TextStyle {
			Normal = 0,
			Italic,
			Underline,
		}

		/// <summary>
		/// The values are bit-compatible: Underline (1) OR Strike (2) gives UnderlineAndStrike (3).
		/// The constructor relies on this when it ORs Underline into an existing decoration.
		/// </summary>
		public enum TextLineDecoration {
			None = 0,
			Underline,
			Strike,
			UnderlineAndStrike,
		}

		/// <summary>
		/// Built on demand by KeyForWidthCache and reused until isKeyForWidthCacheDirty is set
		/// again.
		/// </summary>
		private string keyForWidthCache;
		private string text;
		private float textSize;
		private string fontFamily;

		public float EmSize = 1.0f;

		public readonly int Weight;
		public readonly TextStyle Style;
		public readonly bool IsFixedWidth;
		public readonly bool IsSymbols;
		public readonly bool IsEmoji;
		public readonly bool IsExtendedCharacters;
		public readonly bool IsTabs;
		public float LetterSpacing; // This is a little weird putting this in here.
										// A goal to make render more uniform is to get the current
										// texture typeface info pased into the ctor.
		public bool IsSystem;
		public bool UseSampleFont;
		public TextLineDecoration LineDecoration;
		public bool IsCommand;
		/// <summary>
		/// The font size for the paragraph type and zoom, before any system, code, sub/superscript
		/// or page break scaling. Heading padding is derived from this value.
		/// </summary>
		public readonly float BaseTextSize;
		public readonly int BaseWeight;
		private readonly Document Document;

		public bool IsLink;
		public bool IsLinkText;
		public bool IsImplicitLinkText;
		public bool IsHeading;
		public bool IsHeadingMarker;
		public bool IsHorizontalRule;
		public bool IsSubscript;
		public bool IsSuperscript;
		public bool IsAttributes;
		public bool IsBrTag;
		public bool IsBrainLink;
		public bool IsSpanStartTag;
		public bool IsSpanEndTag;
		public bool IsCode;
		public bool IsMathSource;
		public bool IsMathSourceLineBreak;
		public string InlineCodeTag; // only valid when IsCode is true, and tells you what
									 // the tag was for the sequence that started this run of
									 // inline code.
		public bool IsOutOfBounds;
		public bool IsSimulatedRecognizedText;
		public bool IsDropPositionText;
		public bool IsPlaceholder;
		public bool IsBold;
		public bool IsItalic;
		public bool IsUnderline;
		public bool IsStrike;
		public bool IsHighlight;
		public readonly List<int> RecognizedTextToggleOffsets = new List<int>();
		public SKColor TextColor;
		public SKColor BackgroundColor;
		public SKColor BackgroundOutlineColor;
		public int PaddingTop;
		public int PaddingBottom;
		public string CustomFontFamily;
		public string CustomFontSize;
		public SKColor CustomTextColor;
		public SKColor CustomBackgroundColor;

		public TextPosition Position;
		public String ResourceText;
		private int RowNum;
		private String linkText;

		/// <summary>
		/// Assigning an equal string leaves the cache key clean, so repeated identical assignments
		/// don't force a key rebuild.
		/// </summary>
		public string Text {
			get => text;
			set {
				if (text == value) {
					return;
				}
				text = value;
				isKeyForWidthCacheDirty = true;
			}
		}

		public float TextSize {
			get => textSize;
			set {
				if (TextSize == value) {
					return;
				}
				textSize = value;
				isKeyForWidthCacheDirty = true;
			}
		}

		public string FontFamily {
			get => fontFamily;
			set {
				if (fontFamily == value) {
					return;
				}
				fontFamily = value;
				isKeyForWidthCacheDirty = true;
			}
		}

		/// <summary>
		/// System markup that is not math source contributes only 1 to row height, so visible text
		/// drives line height. Otherwise the height is TextSize times LineSpacing, e.g. 20 × 1.5 =
		/// 30.
		/// </summary>
		public float TextSizeForHeightCalculation {
			get {
				if (!IsSystem || IsMathSource)
					return TextSize * this.LineSpacing;
				else {
					return 1;
				}
				
			}
		}

		public bool IsImage => Image != null;
		public bool IsMathImage => Image != null && ResourceText.StartsWith( "math://" );
		/// <summary>
		/// A run must have at least two characters to be split across lines. Images, links,
		/// attributes, brain links and emoji are kept whole.
		/// </summary>
		public bool IsBreakable => !IsImage && !IsLink && !IsAttributes && !IsBrainLink && !IsEmoji && Text != null && Text.Length > 1;
		public bool IsLineBreakableBeforeAndAfter => IsEmoji;
		public bool IsTableAttributes => IsAttributes && Text.StartsWith( ":(table=", StringComparison.OrdinalIgnoreCase );

		public bool IsInlineCode => InlineCodeTag != null;

		/// <summary>
		/// Exclusive end: the position just past the last character of Text.
		/// </summary>
		public TextPosition PositionEnd => TextPosition.FromPosition( Position, Text.Length );

		public TextSequence PrevSequence { get; private set; }

		/// <summary>
		/// Set only by the constructor of the following sequence when it links itself after this
		/// one.
		/// </summary>
		public TextSequence NextSequence { get; private set; }

		public bool IsPageBreak => IsHorizontalRule && MarkdownParseUtilities.IsPageBreak( Text );

		public bool IsRTL => !string.IsNullOrEmpty( Text ) && WordBreaker.IsRTL( Text[ 0 ] );

		/// <summary>
		/// Only code runs with a visible (non-zero alpha) outline get side padding. SidePadding
		/// scales that padding with TextSize.
		/// </summary>
		public bool IsPaddedOnSides => IsCode && BackgroundOutlineColor.Alpha != 0;

		public float SidePadding {
			get {
				if (!IsPaddedOnSides) {
					return 0;
				}
				return TextSize * KezaViewConstants.OutlinedTextLeftRightPadding;
			}
		}

		/// <summary>
		/// Returns this sequence's own link text if it has one. Otherwise it asks the previous
		/// sequence, so the nearest earlier sequence in the chain that has link text supplies the
		/// value.
		/// </summary>
		public string LinkText
		{
			get {
				if( linkText != null )
				{
					return linkText;
				} else if (PrevSequence != null) {
					return PrevSequence.LinkText;
				} else {
					return null;
				}
			}
			private set
			{
				linkText = value;
			}
		}

		/// <summary>
		/// Only this sequence's own link text, with no lookup through earlier sequences.
		/// </summary>
		public string DirectLinkText => linkText;

		public KezaImage Image { get; set; }

		/// <summary>
		/// MisspellingToggleOffsets holds start/end pairs. The end test is inclusive, so with pair
		/// {3,7} an offset of 7 (just after the word) still matches and returns 3 and 7.
		/// </summary>
		public bool IsOffsetInMisspelledWord( int offset, out int offsetStart, out int offsetEnd ) {
			offsetStart = -1;
			offsetEnd = -1;
			if( MisspellingToggleOffsets == null ) {
				return false;
			}
			for( int ii = 0; ii < MisspellingToggleOffsets.Count; ii += 2 ) {
				int i = MisspellingToggleOffsets[ii];
				int j = MisspellingToggleOffsets[ii+1];
				if( offset >= i && offset <= j ) {
					offsetStart = i;
					offsetEnd = j;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the sequence's own linkText, not the inherited LinkText.
		/// </summary>
		public bool IgnoreMisspellings =>
			IsSystem ||
			IsCommand ||
			IsSymbols ||
			IsEmoji ||
			IsTabs ||
			IsLink ||
			IsImage ||
			IsOutOfBounds ||
			IsPlaceholder ||
			IsMathSource ||
			linkText != null;

		public bool IgnoreTextRecognition =>
			IsSystem ||
			IsCommand ||
			IsSymbols ||
			IsTabs ||
			IsLink ||
			IsImage ||
			IsLinkText ||
			IsImplicitLinkText ||
			IsOutOfBounds ||
			IsPlaceholder ||
			IsMathSource ||
			Text.Length == 0;

		/// <summary>
		/// Splits Text into words and checks each against the spell checker, recording each
		/// misspelled word as a start/end pair. Returns true only when at least one word was
		/// recorded. When nothing is found it returns false and leaves MisspellingToggleOffsets as
		/// it was.
		/// </summary>
		public bool FlagMisspellings( SpellChecker spellChecker, CursorInfo cursorInfo, ref bool skippedCheckOnWord ) {
			if( IgnoreMisspellings ) {
				return false;
			}
			List<int> misspellingOffsets = new List<int>();
			for( int ii = 0; ii < Text.Length; ii++ ) {
				// A word can only start on a character that is neither breaking nor punctuation.
				// Inside the word, a breaking or punctuation character that is also joining does
				// not end it.
				if( !WordBreaker.IsBreakingOrPunctuation( Text[ii] ) ) {
					int iii = ii;
					for( ; iii < Text.Length; iii++ ) {
						char c = Text[iii];
						if( WordBreaker.IsBreakingOrPunctuation( c ) && !WordBreaker.IsJoining( c ) ) {
							break;
						}
					}
					bool shouldCheckForMisspelling = true;
				
					// While the user is typing on this line, the word containing the cursor is not
					// checked. skippedCheckOnWord tells the caller a word was passed over.
					if( cursorInfo.JustTypedSomething && cursorInfo.Left.LogicalLineNumber == Position.LogicalLineNumber ) {
						TextPosition myPosH = TextPosition.FromPosition( Position, ii );
						TextPosition myPosE = TextPosition.FromPosition( Position, iii );
						// Both ends are inclusive, so a cursor sitting right after the last letter
						// still counts as inside the word.
						if( myPosH <= cursorInfo.Left && myPosE >= cursorInfo.Left ) {
							shouldCheckForMisspelling = false;
							skippedCheckOnWord = true;
						}
					}
					if( shouldCheckForMisspelling ) {
						string word = Text.Substring( ii, iii-ii );
						// Skips blank words, words that are already all uppercase, and words that
						// start with a digit.
						if( spellChecker != null && !string.IsNullOrEmpty( word.Trim() ) && word.ToUpper( CultureInfo.InvariantCulture ) != word && !Char.IsDigit(word[0]) ) {
							if( !spellChecker.IsSpelledCorrectly( word ) ) {
								misspellingOffsets.Add( ii );
								misspellingOffsets.Add( iii );
							}
						}
					}
					// Moves ii to the character before the break, so the loop increment resumes at
					// the breaking character iii.
					ii = iii - 1;
				}
			}
			if( misspellingOffsets.Count > 0 ) {
				MisspellingToggleOffsets = misspellingOffsets;
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// The key combines Text, FontFamily, TextSize and one character encoding the flags, Weight
		/// and style. For example, fixed width (1) plus weight 400 plus italic (32) gives char 433.
		/// Empty text always maps to an empty key, whatever the font.
		/// </summary>
		public string KeyForWidthCache {
			get {
				if( isKeyForWidthCacheDirty ) {
					if( Text.Length == 0 ) {
						keyForWidthCache = "";
					} else {
						int style = ( IsFixedWidth ? 1 : 0 ) +
							( IsSymbols ? 2 : 0 ) +
							( IsEmoji ? 4 : 0 ) +
							( IsExtendedCharacters ? 8 : 0 ) +
							( IsTabs ? 16 : 0 ) +
							Weight;
						switch( Style ) {
						case TextStyle.Normal:
							break;
						case TextStyle.Italic:
							style += 32;
							break;
						case TextStyle.Underline:
							style += 64;
							break;
						default:
							// Any enum value outside the three listed stops key construction with
							// an exception.
							throw new Exception( $"Unexpected style {Style}" );
						}
						keyForWidthCache = Text + FontFamily + TextSize.ToString() + ( (char)style ).ToString();
					}
					isKeyForWidthCacheDirty = false;
				}
				return keyForWidthCache;
			}
		}

		/// <summary>
		/// A placeholder is hidden on any line that is not the first in its section. On the first
		/// line it is hidden only if earlier sequences in the chain hold visible characters;
		/// out-of-bounds and command runs are not counted.
		/// </summary>
		public bool IsHiddenPlaceholder {
			get {
				if( !IsPlaceholder ) {
					return false;
				}
				if( !Document.IsFirstLineInSection( Position.LogicalLineNumber ) ) {
					return true;
				}
				// This is placeholder text and if this is the
				// first line in the section there still can
				// be text preceding it like a meeting topic note.
				TextSequence prev = PrevSequence;
				int characterCount = 0;
				while( prev != null ) {
					if( !prev.IsOutOfBounds && !prev.IsCommand ) {
						characterCount += prev.Text.Length;
					}
					prev = prev.PrevSequence;
				}
				return characterCount > 0;
			}
		}

		/// <summary>
		/// Start/end offset pairs into Text, one pair per misspelled word. Stays null until
		/// FlagMisspellings finds a misspelling.
		/// </summary>
		public List<int> MisspellingToggleOffsets;
		private bool isKeyForWidthCacheDirty = true;
		public readonly float LineSpacing;
		private bool doesNotWrapBeyondHere;

		/// <summary>
		/// The order of steps matters. IsSystem must be known before BaseWeight and TextSize are
		/// computed, and Image must be assigned before the color chain reads IsImage and
		/// IsMathImage.
		/// </summary>
		public TextSequence( string text, FormatStatus formatStatus, ParagraphType paragraphType, TextPosition position,
				string linkText, string resourceText, int zoomLevel, TextSequence prevSequence, int rowNum,
				KezaColors ixlerioColors, ViewTypefaceInfo viewTypefaceInfo, Document document, float lineSpacing ) {
			this.Text = Document.ReplaceTemporaryTags( text );
			// Uses the current culture, unlike the invariant-culture comparison in
			// FlagMisspellings.
			if( viewTypefaceInfo.GetFontIsAllCaps( paragraphType ) ) {
				// This is something that really probably ought to go somewhere else,
				// but this is very convenient because every string gets passed thru
				// here. We use this for large headings that use the CSS text-transform
				// of 'uppercase.'
				this.Text = this.Text.ToUpper( CultureInfo.CurrentCulture );
			}
			this.LinkText = linkText;
			this.ResourceText = resourceText;
			PrevSequence = prevSequence;
			Document = document;
			// Any NextSequence the predecessor already had is replaced by this sequence.
			if( PrevSequence != null ) {
				PrevSequence.NextSequence = this;
			}
			this.RowNum = rowNum;
   
			this.IsSystem = formatStatus.IsOn( ToggleFormatFlagType.System );
			this.IsCommand = formatStatus.IsOn( ToggleFormatFlagType.Command );
			
			this.FontFamily = viewTypefaceInfo.GetFontFamily( paragraphType );
			// System markup always takes the weight of a normal paragraph, whatever heading or
			// style it sits in.
			this.BaseWeight = this.IsSystem ? viewTypefaceInfo.GetFontWeight( ParagraphType.Normal ) : viewTypefaceInfo.GetFontWeight( paragraphType );
			this.BaseTextSize = viewTypefaceInfo.GetFontSize( paragraphType, zoomLevel );
			this.LetterSpacing = viewTypefaceInfo.GetLetterSpacing( paragraphType );
			// Truncates the base size to whole pixels, e.g. 17.6 becomes 17, before any scaling is
			// applied below.
			this.TextSize = ( int )this.BaseTextSize;
			this.Weight = this.BaseWeight;
			this.PaddingTop = 0;
			this.PaddingBottom = 0;
			this.TextColor = ixlerioColors.NormalText;
			this.BackgroundColor = ixlerioColors.TextBackground;
			this.BackgroundOutlineColor = ixlerioColors.TextBackgroundOutline;
			this.CustomFontFamily = null;
			this.CustomFontSize = null;
			this.CustomTextColor = SKColor.Empty;
			this.CustomBackgroundColor = SKColor.Empty;
			this.IsSymbols = formatStatus.IsOn( ToggleFormatFlagType.Symbols );
			this.IsEmoji = formatStatus.IsOn( ToggleFormatFlagType.Emoji );
			this.IsExtendedCharacters = formatStatus.IsOn( ToggleFormatFlagType.ExtendedCharacters );
			this.IsTabs = formatStatus.IsOn( ToggleFormatFlagType.Tabs );
			this.IsLink = formatStatus.IsOn( ToggleFormatFlagType.Link );
			this.IsLinkText = formatStatus.IsOn( ToggleFormatFlagType.LinkText );
			this.IsImplicitLinkText = formatStatus.IsOn( ToggleFormatFlagType.ImplicitLinkText );
			this.IsHeading = formatStatus.IsOn( ToggleFormatFlagType.Heading );
			// Marks the system text at the start of a heading that begins with '#'.
			this.IsHeadingMarker = this.IsHeading && this.IsSystem && Text.Length > 0 && Text[ 0 ] == '#';
			this.IsHorizontalRule = formatStatus.IsOn( ToggleFormatFlagType.HorizontalRule );
			this.IsSubscript = formatStatus.IsOn( ToggleFormatFlagType.Subscript );
			this.IsSuperscript = formatStatus.IsOn( ToggleFormatFlagType.Superscript );
			this.IsAttributes = formatStatus.IsOn( ToggleFormatFlagType.Attributes );
			this.IsBrTag = formatStatus.IsOn( ToggleFormatFlagType.BrTag );
			this.IsSpanEndTag = formatStatus.IsOn( ToggleFormatFlagType.SpanEndTag );
			this.IsSpanStartTag = formatStatus.IsOn( ToggleFormatFlagType.SpanStartTag );
			this.IsBrainLink = formatStatus.IsOn( ToggleFormatFlagType.BrainLink );
			// IsCode covers both inline code and whole code paragraphs. InlineCodeTag is set only
			// for the inline flag.
			this.IsCode = formatStatus.IsOn( ToggleFormatFlagType.Code ) || paragraphType == ParagraphType.Code;
			this.IsMathSource = formatStatus.IsOn( ToggleFormatFlagType.MathSource );
			this.IsMathSourceLineBreak = formatStatus.IsOn( ToggleFormatFlagType.MathSourceLineBreak );
			if( formatStatus.IsOn( ToggleFormatFlagType.Code ) ) {
				this.InlineCodeTag = GetInlineCodeTag( prevSequence );
			}
			// An InBounds flag overrides OutOfBounds.
			this.IsOutOfBounds = formatStatus.IsOn( ToggleFormatFlagType.OutOfBounds ) && !formatStatus.IsOn( ToggleFormatFlagType.InBounds );
			this.IsSimulatedRecognizedText = formatStatus.IsOn( ToggleFormatFlagType.SimRecogText );
			this.IsDropPositionText = formatStatus.IsOn( ToggleFormatFlagType.DropPositionText );
			this.IsPlaceholder = formatStatus.IsOn( ToggleFormatFlagType.PlaceholderText );
			this.IsBold = formatStatus.IsOn( ToggleFormatFlagType.Bold );
			this.IsItalic = formatStatus.IsOn( ToggleFormatFlagType.Italic );
			this.IsUnderline = formatStatus.IsOn( ToggleFormatFlagType.Underline );
			this.IsStrike = formatStatus.IsOn( ToggleFormatFlagType.Strike );
			this.IsHighlight = formatStatus.IsOn( ToggleFormatFlagType.Highlight );
   
			bool isImage = formatStatus.IsOn( ToggleFormatFlagType.Image );
			bool isMathImage = formatStatus.IsOn( ToggleFormatFlagType.MathImage );

			// Only the first matching case resizes the text. System size is capped at the zoomed
			// normal line height. Sub/superscript scales the already truncated size and is not
			// cast back to int. The page break test depends on IsHorizontalRule and Text, both set
			// above.
			if( this.IsSystem ) {
				this.TextSize = ( int ) Math.Min( this.BaseTextSize * KezaViewConstants.SystemHeightModifier, ( float ) ( KezaViewConstants.NormalLineHeight * zoomLevel / 100 ) );
			} else if( this.IsCode && paragraphType != ParagraphType.Code ) {
				this.TextSize = ( int ) ( this.BaseTextSize * KezaViewConstants.CodeHeightModifier );
			} else if( this.IsSubscript || this.IsSuperscript ) {
				this.TextSize *= KezaViewConstants.SubSuperscriptHeightModifier;
			} else if( this.IsPageBreak ) {
				this.TextSize = ( int ) ( this.BaseTextSize * KezaViewConstants.PageBreakHeightModifier );
			}
			// Bold never changes the weight of system markup.
			if( this.IsBold && !this.IsSystem ) {
				this.Weight += KezaViewConstants.BoldWeightDelta;
			}
			// Style is readonly, so it can only be decided here. System text is never italic, even
			// in an italic paragraph font.
			this.Style = ( this.IsItalic || viewTypefaceInfo.GetFontItalic( paragraphType ) ) && !this.IsSystem ? TextStyle.Italic : TextStyle.Normal;
			this.LineDecoration = TextLineDecoration.None;
			if( IsStrike && IsUnderline ) {
				this.LineDecoration = TextLineDecoration.UnderlineAndStrike;
			} else if( this.IsUnderline ) {
				this.LineDecoration = TextLineDecoration.Underline;
			} else if( this.IsStrike ) {
				this.LineDecoration = TextLineDecoration.Strike;
			}

			this.IsFixedWidth = ( this.IsCode || this.IsMathSource ) && !this.IsSystem;

			// The document's base path for this position is passed along with the resource address
			// when the image is looked up.
			if( isImage ) {
				Image = KezaImageManager.Instance.GetImageForAddress( resourceText, document.GetBasePath( position ) );
			} 

			if( isMathImage && resourceText != null )
			{
				// The math image address is read from the parsed info only after its TextColor is
				// set to the normal text color.
				MathExpressionInfo newInfo = MathExpressionInfo.FromAddress( resourceText );
				newInfo.TextColor = ixlerioColors.NormalText;
				Image = KezaImageManager.Instance.GetImageForAddress( newInfo.Address, null );
			}

			// Only the first matching case sets the color. The code and math source blocks after
			// this chain can still override it.
			if( this.IsSystem ) {
				this.TextColor = ixlerioColors.SystemText;
			} else if( this.IsEmoji ) {
				this.TextColor = ixlerioColors.EmojiText;
			} else if( this.IsLink ) {
				this.TextColor = ixlerioColors.LinkText;
			} else if( ( this.IsLinkText || this.IsImplicitLinkText ) && !this.IsSimulatedRecognizedText ) {
				this.TextColor = ixlerioColors.LinkTextText;
				if( ( this.LinkText != null ) && ( this.LinkText.StartsWith( "brain://" ) ) ) {
					if( KezaPreferences.OutlineBrainLinks ) {
						BackgroundOutlineColor = ixlerioColors.BrainLinkOutline;
					}
				} else if( ( this.LinkText != null ) && ( this.LinkText.StartsWith( "ui://" ) || this.LinkText.StartsWith( "#" ) ) ) {
					// Internal link
				} else if( KezaPreferences.UnderlineNonBrainLinks ) {
					this.LineDecoration |= TextLineDecoration.Underline;
				}
			} else if( this.IsImage && !this.IsMathImage ) {
				this.TextColor = ixlerioColors.SystemText;
			} else if( this.IsHeading ) {
				this.TextColor = ixlerioColors.HeadingText;
				switch( paragraphType ) {
				case ParagraphType.H1:
					this.TextColor = ixlerioColors.Heading1Text;
					break;
				case ParagraphType.H2:
					this.TextColor = ixlerioColors.Heading2Text;
					break;
				case ParagraphType.H3:
					this.TextColor = ixlerioColors.Heading3Text;
					break;
				case ParagraphType.H4:
					this.TextColor = ixlerioColors.Heading4Text;
					break;
				case ParagraphType.H5:
					this.TextColor = ixlerioColors.Heading5Text;
					break;
				case ParagraphType.H6:
					this.TextColor = ixlerioColors.Heading6Text;
					break;
				}
			}
			// Applies after the color chain. Only NormalText is swapped for CodeText, so link or
			// heading colors inside code stay as they are.
			if( this.IsCode ) {
				if( this.TextColor == ixlerioColors.NormalText ) {
					// in text like <code>Point <0, 0></code> the code tags
					// will turn NormalText into CodeText.  It will never
					// matter whether the color is specified as CodeText,
					// but we choose to only specify it in the case where
					// the color would otherwise be NormalText.
					this.TextColor = ixlerioColors.CodeText;
				}
				if( paragraphType != ParagraphType.Code ) {
					// These two experimental features are different from
					// the background and background outline that are put
					// behind the whole txt.
					
					this.BackgroundColor = ixlerioColors.CodeTextBackground;
					this.BackgroundOutlineColor = ixlerioColors.CodeTextBackgroundOutline;
				}
			}
			// Math source overrides every earlier color and background choice.
			if( this.IsMathSource ) {
				this.TextColor = ixlerioColors.MathSourceText;
				this.BackgroundColor = ixlerioColors.MathSourceTextBackground;
			}

			Position = position;
			this.LineSpacing = lineSpacing;
		}

		/// <summary>
		/// Walks back to the nearest system, non-command sequence made entirely of backticks and
		/// returns its text, e.g. "``". Other sequences are skipped, and reaching the start of the
		/// chain yields a single backtick.
		/// </summary>
		private string GetInlineCodeTag( TextSequence prevSequence ) {
			if( prevSequence == null ) {
				return "`";
			} else if( prevSequence.IsSystem && !prevSequence.IsCommand ) {
				bool isAllBackTicks = prevSequence.text.Length > 0;
				for( int ii = 0; ii < prevSequence.text.Length; ii++ ) {
					if( prevSequence.text[ ii ] != '`' ) {
						isAllBackTicks = false;
						break;
					}
				}
				if( isAllBackTicks ) {
					return prevSequence.text;
				}
			}
			return GetInlineCodeTag( prevSequence.PrevSequence );
		}

		/// <summary>
		/// Setting true on a heading adds padding as a side effect. Bottom padding goes to
		/// sequences on this sequence's row, and top padding goes to sequences on row 0. The walk
		/// covers this sequence and every earlier one in the chain.
		/// </summary>
		public bool DoesNotWrapBeyondHere {
			get => doesNotWrapBeyondHere;
			set {
				if( value && IsHeading ) {
					// set the padding on the row for the
					// heading and for the sequence before it.
					int topPadding = ( int ) ( this.BaseTextSize * KezaViewConstants.HeadingPaddingTop );
					int bottomPadding = ( int ) ( this.BaseTextSize * KezaViewConstants.HeadingPaddingBottom );
					TextSequence ts = this;
					int botPaddingRow = RowNum;
					int topPaddingRow = 0;
					while( ts != null ) {
						// Don't add top padding if we're first at the top of the section.
						if( ( ts.RowNum == topPaddingRow ) && !this.Document.IsFirstVisibleLine( this.Position.LogicalLineNumber ) ) {
							ts.PaddingTop = topPadding;
						}
						if( ts.RowNum == botPaddingRow ) {
							ts.PaddingBottom = bottomPadding;
						}
						ts = ts.PrevSequence;
					}
				}
				doesNotWrapBeyondHere = value;
			}
		}

		/// <summary>
		/// Text, and images sized relative to text height, use the text height plus padding. Other
		/// images are fitted to the available space, and unloaded ones are reported to the document
		/// for tracking.
		/// </summary>
		public int GetHeight( int availableWidth, int? availableHeight, Document document ) {
			if( !IsImage || Image.IsSizeRelativeToTextHeight ) {
				return ( int ) ( this.TextSizeForHeightCalculation + PaddingBottom + PaddingTop );
			} else {
				if( !Image.IsLoaded ) {
					document.TrackUnloadedImage( Image, Position );
				}
				// The extra line spacing in pixels, e.g. TextSize 20 with LineSpacing 1.5 gives
				// 10. This amount, the padding and one more pixel are removed from the height the
				// image may fill.
				int space = ( int ) ( this.TextSize * ( LineSpacing - 1.0f ) );
				if( availableHeight != null ) {
					availableHeight = availableHeight.Value - ( space + PaddingBottom + PaddingTop + 1 );
				}
				return Image.GetHeightToFitInside( availableWidth, availableHeight == null ? null : ( float? ) availableHeight.Value , TextSize ) + space + PaddingBottom + PaddingTop;
			}
		}

		/// <summary>
		/// Matches when the target is on the same logical line and its offset lies in [Offset,
		/// Offset + length). With includeEndingPosition the range includes the offset just past the
		/// end. For offset 10 and "abc", offsets 10–12 match, and 13 also matches when the end is
		/// included.
		/// </summary>
		public bool Contains( TextPosition targetPosition, bool includeEndingPosition ) {
			int pLen = Text.Length + ( includeEndingPosition ? 1 : 0 );
			return Position.LogicalLineNumber == targetPosition.LogicalLineNumber &&
				Position.Offset <= targetPosition.Offset && Position.Offset + pLen > targetPosition.Offset;
		}

		// Gets the char at the given TextPosition.
		internal char CharAt( TextPosition pos ) {
			// Valid positions run from Position inclusive to PositionEnd exclusive. The index into
			// text is relative to Position.Offset.
			if( pos == null || pos < this.Position || pos >= this.PositionEnd ) {
				throw new Exception( "Requested position is not in range." );
			}
			int zeroIdx = pos.Offset - this.Position.Offset;
			return text[ zeroIdx ];
		}

		/// <summary>
		/// Releases the attached image when there is one. Sequences without an image have nothing
		/// to free.
		/// </summary>
		public void Dispose() {
			Image?.Release();
		}
	}
}
