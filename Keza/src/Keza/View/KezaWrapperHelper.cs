/*
 * Implements cut, copy and paste between the organizer reached through the wrapper view and the
 * system clipboard. Copy takes the selection or, when nothing is selected, the link under the
 * cursor, and widens a multi-line selection to whole table lines. It then builds plain text,
 * markdown, HTML, an image path and a bitmap as the CopyType requires, and re-points local images
 * at fresh copies in the temp folder. Paste tries one source after another: plain text inside code
 * blocks, inline code or math, then clipboard formatted lines, files, HTML, an image, and finally
 * text. Cut is Copy followed by deleting the selection.
 */
using System;
using System.IO;
using System.Collections.Generic;
using HtmlAgilityPack;
using Newtonsoft.Json;
using ReverseMarkdown;
using SkiaSharp;
using Keza.Core;
using Keza.Model;
using Ixlerio.Model;

namespace Keza.View
{
	public class KezaWrapperHelper
	{
		private readonly IKezaWrapperView KezaWrapperView;
		/// <summary>
		/// Read through the wrapper view on every access, so it always reflects the view's current
		/// organizer.
		/// </summary>
		private IKezaOrganizer KezaOrganizer => KezaWrapperView.KezaOrganizer;

		public KezaWrapperHelper(IKezaWrapperView kezaWrapperView)
		{
			this.KezaWrapperView = kezaWrapperView;
		}

		/// <summary>
		/// Works only with a selection; a link under a bare cursor, which Copy alone would copy, is
		/// left alone here. Copy's result is ignored before the delete.
		/// </summary>
		public bool Cut()
		{
			if (KezaOrganizer.CursorState.SelectionExists)
			{
				Copy();
				KezaOrganizer.DeleteNextToCursor(true, deleteWord: false);

				return true;
			}

			return false;
		}

		public bool Copy(CopyType copyType = CopyType.MultipleFormats)
		{
			string textHtml;
			string text;
			string fullImageFilePath = null;
			SKBitmap bitmap = null;
			List<FormattedTextLine> ftls;
			// A selection inside math source forces PlainText whatever copyType was requested.
			bool isMathSourceRange = KezaOrganizer.Document.IsRangeInMathSource(KezaOrganizer.CursorState.SelectionStart,
			                                                                       KezaOrganizer.CursorState.SelectionEnd,
			                                                                       out var _);
			if (isMathSourceRange)
				copyType = CopyType.PlainText; // For math formulas, only copy as plain text.

			KezaOrganizer.GetLinkAt(KezaOrganizer.CursorState.Left, out string linkName, out string linkAddress,
			                        out var linkStart, out var linkEnd, out bool _);
			// The link is copied only when nothing is selected; a null address means there is no
			// link at the cursor.
			bool copyingLink = !KezaOrganizer.CursorState.SelectionExists && linkAddress != null;

			if (KezaOrganizer.CursorState.SelectionExists || copyingLink)
			{
				if (copyingLink)
					text = linkAddress;
				else if (KezaOrganizer.AreTableCellsSelected(KezaOrganizer.CursorState))
				{
					// For table cells a MultipleFormats request becomes MarkdownText, so the
					// switch below puts only text on the clipboard.
					text = KezaOrganizer.GetTextForSelectedTableCells();
					if (copyType == CopyType.MultipleFormats)
						copyType = CopyType.MarkdownText;
				}
				else
				{
					// Fix Selection to include entire table if we have partially selected.
					if (KezaOrganizer.CursorState.SelectionStart.LogicalLineNumber != KezaOrganizer.CursorState.SelectionEnd.LogicalLineNumber)
					{
						// Changes the user's real selection. For example, 3:5 on a table line to
						// 7:2 on a plain line becomes 3:0 to 7:2. The range is then read back from
						// CursorState.
						var start = KezaOrganizer.CursorState.SelectionStart;
						var end = KezaOrganizer.CursorState.SelectionEnd;
						var setSelection = false;

						// If the selection starts in a table, expand the start of the selection to include the entire backing line.
						if (KezaOrganizer.Document.IsTable(start.LogicalLineNumber))
						{
							start = new TextPosition(start.LogicalLineNumber, 0);
							setSelection = true;
						}

						// If the selection ends in a table, expand the end of the selection to include the entire backing line.
						if (KezaOrganizer.Document.IsTable(end.LogicalLineNumber))
						{
							end = KezaOrganizer.Document.GetLineEnd(end.LogicalLineNumber);
							setSelection = true;
						}

						if (setSelection)
							KezaOrganizer.SetSelection(start, end, shouldAnimate: false);
					}

					text = KezaOrganizer.Document.GetTextRange(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd);
				}

				bool isMarkdownEnabled = KezaOrganizer.Document.IsMarkdownEnabled(KezaOrganizer.CursorState.SelectionStart);

				if (copyType != CopyType.PlainText && isMarkdownEnabled)
				{
					if (copyingLink)
					{
						// Selects only the link's visible name so the formatted lines cover it,
						// while text keeps the address. For a link starting at column 10 with name
						// "Docs", the selection becomes 11 to 15.
						if (linkName != null)
							KezaOrganizer.SetSelection(TextPosition.FromPosition(linkStart, 1), TextPosition.FromPosition(linkStart, linkName.Length + 1), shouldAnimate: false); // +1 skips over the open brace
						else
							KezaOrganizer.SetSelection(linkStart, linkEnd, shouldAnimate: false); // no name was found
					}

					if (KezaOrganizer.AreTableCellsSelected(KezaOrganizer.CursorState))
						ftls = KezaUtilities.ConvertTextToFormattedTextLines(text);
					else
						ftls = KezaOrganizer.FtlHelper.GetFormattedTextLinesInCursorRange(KezaOrganizer.CursorState);

					KezaOrganizer.FtlHelper.ConvertLocalImagePathsToAbsolute(ftls, KezaOrganizer.Document.GetBasePath(KezaOrganizer.CursorState.SelectionStart));

					foreach (var ftl in ftls)
					{
						foreach (var fo in ftl.FormattedObjects)
						{
							if (fo.IsImage && !fo.IsMathImage)
							{
								var imageInfo = fo.ImageInfo.Value;
								// Handles only non-URL addresses whose file part, before any '#',
								// exists. For example, "/d/a.png#w=9" is copied to the temp folder
								// as "<guid>.png" and becomes "<temp>/<guid>.png#w=9". Each copy
								// makes a new file.
								if (!imageInfo.Address.Contains("://") && File.Exists(imageInfo.Address.Split('#')[0]))
								{
									string imageAddressAdditional = "";
									string imageAddress = imageInfo.Address;

									if (imageAddress.Contains("#"))
									{
										var hashPos = imageAddress.IndexOf("#");
										imageAddressAdditional = imageAddress.Substring(hashPos);
										imageAddress = imageAddress.Substring(0, hashPos);
									}

									var ext = Path.GetExtension(imageAddress);
									// CreateDirectory does nothing if the folder already exists,
									// so this is safe to call on every copy.
									Directory.CreateDirectory(KezaPreferences.TempFolderPath);
									string newPath = Path.Combine(KezaPreferences.TempFolderPath, Guid.NewGuid() + ext);

									File.Copy(imageAddress, newPath);

									imageInfo.Address = newPath + imageAddressAdditional;
									fo.ImageInfo = imageInfo;
								}
							}
						}
					}

					string markdownText = string.Join("\n",
					                                  KezaOrganizer.FtlHelper.GetMarkdownFromFormattedTextLines(ftls, out CursorState _));

					markdownText = MarkdownParseUtilities.ConvertLocalImagePathsToAbsolute(markdownText, KezaOrganizer.Document.GetBasePath(KezaOrganizer.CursorState.SelectionStart));
					textHtml = KezaUtilities.ConvertMarkdownToHTML(markdownText, isForEditing: false);

					// Check to see if it's image markdown, if it is, we won't need HTML text
					if (MarkdownParseUtilities.IsMarkdownImage(text, out string _))
					{
						MarkdownParseUtilities.FindImageAddresses(text, (index, address) =>
						{
							var image = KezaImageManager.Instance.GetImageForAddress(address, KezaOrganizer.Document.GetBasePath(KezaOrganizer.CursorState.SelectionStart));

							if (!KezaUtilities.IsImageUrl(address, out var _))
							{
								fullImageFilePath = Path.Combine(KezaOrganizer.Document.GetBasePath(KezaOrganizer.CursorState.SelectionStart), address);
								var hashPos = fullImageFilePath.IndexOf("#");
								if (hashPos != -1)
									fullImageFilePath = fullImageFilePath.Remove(hashPos);

								text = fullImageFilePath;

								if (image.IsLoaded) // Pass back the SKBitmap. As we copy/paste between our own text, it will see the text of the image and paste the local image from the ImageCache. Otherwise it will render it.
								{
									bitmap = image.GetScaledBitmap(image.ImageWidth, image.ImageHeight);
									image.Release();
									textHtml = null;
								}

							}
						});
					}
					else
					{
						// Code context or a MarkdownText request keeps the markdown; otherwise it
						// is flattened to plain text.
						text = KezaOrganizer.ProcessTextBeforeCopyingToClipboard(text);
						KezaOrganizer.FtlHelper.GetFormattedTextLineToDetermineFormattingState(KezaOrganizer.CursorState, out var lineFormat, out var formattedObject);
						bool isCode = lineFormat.LineIsCodeBlock || formattedObject.IsInlineCode;
						if (copyType != CopyType.MarkdownText && !isCode)
							text = KezaUtilities.ConvertMarkdownToText(text, splitTableCellsUsingNewlines: false);
					}
				}
				else
				{
					// Plain-text path: tabs in math source become newlines. The clipboard is set
					// here and the method returns early, skipping the switch.
					if (isMathSourceRange)
						text = text.Replace('\t', '\n'); // Substitute any inline (hard) newlines with hard returns;
					if (isMarkdownEnabled && !isMathSourceRange)
					{
						text = KezaOrganizer.ProcessTextBeforeCopyingToClipboard(text);
						if (!isMathSourceRange)
							text = KezaUtilities.ConvertMarkdownToText(text, splitTableCellsUsingNewlines: false);
						KezaWrapperView.SetClipboardText(text);
					}
					else
						KezaWrapperView.SetClipboardText(text);
					return true;
				}

				// Only requests other than PlainText reach this switch. HtmlSourceText puts the
				// HTML markup on the clipboard as text, and any unlisted value throws.
				switch (copyType)
				{
				case CopyType.MultipleFormats:
					KezaWrapperView.SetClipboardMultipleFormats(ftls, text, textHtml, fullImageFilePath, bitmap);
					break;
				case CopyType.HtmlOnly:
					KezaWrapperView.SetClipboardMultipleFormats(null, null, textHtml, null, null);
					break;
				case CopyType.HtmlSourceText:
					KezaWrapperView.SetClipboardText(textHtml);
					break;
				case CopyType.MarkdownText:
					KezaWrapperView.SetClipboardText(text);
					break;
				default:
					throw new Exception($"Unexpected CopyType {copyType}");
				}
				// The bitmap is non-null only when a loaded image was found, and it is disposed
				// after the clipboard call.
				bitmap?.Dispose();
				return true;
			}

			// Reached when there is neither a selection nor a link at the cursor.
			return false;
		}

		private bool DoesClipboardContainUrlOnly()
		{
			var clipboardHtml = KezaWrapperView.GetClipboardHtml();
			var clipboardText = KezaWrapperView.GetClipboardText();

			return KezaUtilities.IsHtmlUselessWrapOfTextUrl(clipboardHtml, clipboardText);
		}

		/// <summary>
		/// Without markdown enabled, every branch below is skipped and only the plain-text fallback
		/// at the end runs.
		/// </summary>
		public void Paste(bool textOnly, bool ignoreColors)
		{
			// For the time being any clipboard FormattedObjects are ignored if markdown is not enabled
			// Until formatted objects are implemented in FormattedObjectsChunker.RenderText
			if (KezaOrganizer.Document.IsMarkdownEnabled(KezaOrganizer.CursorState.SelectionStart))
			{
				KezaOrganizer.FtlHelper.GetFormattedTextLineToDetermineFormattingState(KezaOrganizer.CursorState, out var lineFormat, out var formattedObject);

				bool pasteWithinMathSource = KezaOrganizer.Document.IsRangeInMathSource(KezaOrganizer.CursorState.SelectionStart,
				                                                                        KezaOrganizer.CursorState.SelectionEnd,
				                                                                        out var _);

				// Code blocks accept clipboard text only, and return even when no text is
				// available, so nothing is pasted then.
				if (lineFormat.LineIsCodeBlock)
				{
					if (KezaWrapperView.IsClipboardTextAvailable())
					{
						string clipboardText = KezaWrapperView.GetClipboardText();
						KezaOrganizer.Paste(clipboardText, plainTextOnly: true);
					}
					return;
				}

				// CRLF is normalized first. Math source turns each newline into the math newline
				// tag, while inline code keeps only the first line, so "ab\ncd" pastes "ab".
				if (formattedObject.IsInlineCode || pasteWithinMathSource)
				{
					if (KezaWrapperView.IsClipboardTextAvailable())
					{
						var clipboardText = KezaWrapperView.GetClipboardText().Replace("\r\n", "\n");

						int firstHard = clipboardText.IndexOf('\n');
						if (firstHard != -1)
						{
							if (pasteWithinMathSource)
								clipboardText = clipboardText.Replace("\n", MarkdownParseUtilities.MathSourceNewlineTag);
							else
								clipboardText = clipboardText.Remove(firstHard);
						}
						KezaOrganizer.Paste(clipboardText, plainTextOnly: true);
					}
					return;
				}

				// Local images are copied into the section's storage folder, and the organizer is
				// told about each new asset.
				if (KezaWrapperView.AreClipboardFormattedTextLinesAvailable() && !textOnly)
				{
					var ftls = KezaWrapperView.GetClipboardFormattedTextLines();

					foreach (var ftl in ftls)
					{
						foreach (var fo in ftl.FormattedObjects)
						{
							if (fo.IsImage && !fo.IsMathImage)
							{
								var imageInfo = fo.ImageInfo.Value;
								if (!imageInfo.Address.Contains("://") && File.Exists(imageInfo.Address.Split('#')[0]))
								{
									string imageAddressAdditional = "";
									string imageAddress = imageInfo.Address;

									if (imageAddress.Contains("#"))
									{
										var hashPos = imageAddress.IndexOf("#");
										imageAddressAdditional = imageAddress.Substring(hashPos);
										imageAddress = imageAddress.Substring(0, hashPos);
									}

									var ext = Path.GetExtension(imageAddress);
									var fileName = Guid.NewGuid().ToString() + ext;

									var imagePrefixForThisSection = Path.Combine(KezaOrganizer.Document.GetBasePath(KezaOrganizer.Document.GetSectionId(KezaOrganizer.CursorState.SelectionStart)), KezaOrganizer.ImagePrefixForStorage);

									string newPath = Path.Combine(imagePrefixForThisSection, fileName);

									Directory.CreateDirectory(imagePrefixForThisSection);
									File.Copy(imageAddress, newPath, true);

									KezaOrganizer.OnAddedLocalImageAsset(newPath);

									// Stores the address from ".data" onward, so "/x/N.data/img"
									// gives ".data/img/<guid>.png" plus any fragment. The folder
									// path must contain ".data" for the Substring call to work.
									var segmentedPath = imagePrefixForThisSection.Substring(imagePrefixForThisSection.IndexOf(".data")) + "/" + fileName;

									imageInfo.Address = segmentedPath + imageAddressAdditional;
									fo.ImageInfo = imageInfo;
								}
							}
						}
					}

					KezaOrganizer.PasteFtls(ftls);
					return;
				}

				if (KezaWrapperView.AreClipboardFilesAvailable())
				{
					foreach (var filePath in KezaWrapperView.GetClipboardFiles())
					{
						KezaOrganizer.Paste(filePath, plainTextOnly: false);
						// Each file path is pasted as text, followed by a separate newline.
						KezaOrganizer.Paste("\n", plainTextOnly: false); // We don't want to infer anything with the newline after a file path
					}
					return;
				}

				if (!textOnly)
				{
					if (KezaWrapperView.IsClipboardHtmlAvailable() && !DoesClipboardContainUrlOnly())
					{
						string clipboardHtml = KezaWrapperView.GetClipboardHtml();

						// HTML wins unless the clipboard also holds an image and the HTML is only
						// that image; in that case control falls through to the image paste.
						if (!KezaWrapperView.IsClipboardImageAvailable() || !HtmlConverter.IsHtmlImageOnly(clipboardHtml))
						{
							KezaOrganizer.PasteHtml(clipboardHtml, ignoreColors);
							return;
						}
					}

					if (KezaWrapperView.IsClipboardImageAvailable() && KezaOrganizer.AllowImagePaste)
					{
						SKBitmap clipboardImage = KezaWrapperView.GetClipboardImage();

						//Create new image at cursor position
						KezaOrganizer.Paste(clipboardImage);
						return;
					}
				}
			}

			// Fallback for disabled markdown or textOnly pastes. With textOnly, markdown is first
			// converted to plain text, and nothing happens when no text is available.
			if (KezaWrapperView.IsClipboardTextAvailable())
			{
				string clipboardText = KezaWrapperView.GetClipboardText();

				if (textOnly)
					clipboardText = KezaUtilities.ConvertMarkdownToText(clipboardText, splitTableCellsUsingNewlines: false);

				KezaOrganizer.PasteText(clipboardText, textOnly);
				return;
			}
		}
	}
}
