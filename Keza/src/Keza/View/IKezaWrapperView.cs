/*
 * Declares the platform view that hosts a Keza editor and links it to IKezaOrganizer, which it
 * exposes. It creates, places and removes one IKezaCanvasView per IKezaSheet, reports scrolling,
 * height and focus state, and raises pointer, key, link and image events. Platform-specific work
 * sits behind it: main-thread dispatch, cursors, printing, drag data read from an untyped native
 * object, and clipboard reads and writes in several formats.
 */
using Keza.Model;
using SkiaSharp;
using System;
using System.Collections.Generic;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
  public interface IKezaWrapperView
  {
    public IKezaOrganizer KezaOrganizer { get; }

    public float BorderWidth { get; set; }
    /// <summary>
    /// AddKezaCanvasView, SetKezaCanvasViewFrame and RemoveKezaCanvasView take or return the same
    /// IKezaCanvasView, so the view returned here is the one to place and later remove.
    /// </summary>
    public IKezaCanvasView AddKezaCanvasView(IKezaSheet kezaSheet);
    public void RemoveKezaCanvasView(IKezaCanvasView kezaCanvasView);
    public void SetKezaCanvasViewFrame(IKezaCanvasView kezaCanvasView, SKRect rect);
    public SpellChecker GetSpellChecker();
    public SKRect GetVisibleRect();


    public float Height { get; }
    public float VisibleHeight { get; }
    public void UpdateVisibleRect();
    public void EnsureVisible(SKRect rect);
    public float ScrollPosition { get; }
    public void SetDocumentHeight(float height);

    public bool OnLinkClicked(string link, float x, float y, TextPosition positionAtPoint, bool forceFollowLinksOrSelectThoughts);
    public bool OnImageClicked(string address, float x, float y, TextPosition positionAtPoint, int clickCount);

    public void KezaBeginInvokeOnMainThread(Action action);
    public void KezaInvokeOnMainThreadAndWait(Action action);

    /// <summary>
    /// Two separate factors for converting to logical units: one from Skia coordinates and one from
    /// UI coordinates.
    /// </summary>
    public float SkiaToLogicalScale { get; }
    public float UiToLogicalScale { get; }

    public void SetDefaultCursor(CursorType cursorType);
    public void SetCursor(CursorType cursorType);
    public bool FocusOnInit { get; set; }
    public void SetFocus();
    public bool HasFocus { get; }
    public bool HasKeyboardFocus { get; }
    public bool ShowCursorWhenNotFocussed { get; }
    public bool IsPointerDown { get; }
    public bool UseCmdKeyToOpenLinks { get; }
    public bool IsReady { get; }


    // Gestures
    public event EventHandler<PointerEventArgs> PointerDowned;
    public event EventHandler<PointerEventArgs> PointerUp;
    public event EventHandler<PointerEventArgs> PointerMoved;
    public event EventHandler<MagnifyEventArgs> MagnifyGestured;

    public event EventHandler<DocumentHeightChangedEventArgs> DocumentHeightChanged;
    public event EventHandler<NativeKeyEventArgs> KeyPressed;
    public event EventHandler<ModifierKeyEventArgs> ModifierKeysChanged;
    public event EventHandler<LinkSelectedEventArgs> LinkSelected;
    public event EventHandler<ImageClickedEventArgs> ImageClicked;
    public event EventHandler PulseNoteGenConfirmToolbarRequested;

    public ClickHandler ContextMenuOverride { get; set; }

    /// <summary>
    /// Init and Shutdown form a pair of lifecycle calls with no arguments.
    /// </summary>
    public void Init();
    public void Shutdown();

    public bool Cut();
    /// <summary>
    /// Copy defaults to CopyType.MultipleFormats, the name shared with SetClipboardMultipleFormats
    /// below.
    /// </summary>
    public bool Copy(CopyType copyType = CopyType.MultipleFormats);
    public void Paste(bool textOnly, bool ignoreColors);
    public void UpdateColors();
    public void ShowContextMenu(float x, float y, TextPosition textPosition, RecognizedTextInfo info, string linkText);
    public void Print(Theme theme, PageSize pageSize);
    public void PrintPdf(string filePath, PageSize pageSize);
    public void AddAnimationHandler(EventHandler eventHandler);
    public void RemoveAnimationHandler(EventHandler eventHandler);
    /// <summary>
    /// The method name keeps its own spelling. It takes a measured width and the normal text size
    /// and returns a float.
    /// </summary>
    public float CalulateEmojiWidth(float measuredWidth, int normalTextSize);

    /// <summary>
    /// Each kind of dragged data has an availability check paired with a getter, and both take the
    /// same untyped nativeDragInfo. DraggedFiles also reports isBrainAttachments.
    /// </summary>
    public bool IsDraggedImageAvailable(object nativeDragInfo);
    public SKBitmap DraggedImage(object nativeDragInfo);
    public bool AreDraggedFilesAvailable(object nativeDragInfo);
    public string[] DraggedFiles(object nativeDragInfo, out bool isBrainAttachments);
    public bool IsDraggedTextAvailable(object nativeDragInfo);
    public string DraggedText(object nativeDragInfo);

    /// <summary>
    /// These getters yield the same types the organizer's paste methods accept: FormattedTextLine
    /// lists, HTML, text and SKBitmap. Each has an availability check below.
    /// </summary>
    public List<FormattedTextLine> GetClipboardFormattedTextLines();
    public string GetClipboardHtml();
    public string GetClipboardText();
    public string[] GetClipboardFiles();
    public SKBitmap GetClipboardImage();
    public bool AreClipboardFormattedTextLinesAvailable();
    public bool AreClipboardFilesAvailable();
    public bool IsClipboardImageAvailable();
    public bool IsClipboardTextAvailable();
    public bool IsClipboardHtmlAvailable();
    /// <summary>
    /// Writes formatted lines, plain text, HTML, an image file path and a bitmap in one call, while
    /// SetClipboardText writes text alone.
    /// </summary>
    public void SetClipboardMultipleFormats(List<FormattedTextLine> formattedTextLines, string text, string textHtml, string imageFilePath, SKBitmap bitmap);
    public void SetClipboardText(string text);

  }
}
