/*
 * Lets a document be laid out and measured with nothing on screen. The constructor creates an
 * OffscreenKezaOrganizer and passes this view to it. Init then marks the view ready. Main-thread
 * requests run at once on the caller's thread. SetDocumentHeight is the only member that sends
 * anything back to listeners, through DocumentHeightChanged. Scale members return 1 and focus
 * members return false, so layout code gets fixed answers in place of platform state.
 */
using System;
using System.Collections.Generic;
using Keza.Model;
using SkiaSharp;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    /// <summary>
    /// Headless IKezaWrapperView that lets documents be laid out with no screen. Members that
    /// layout touches return neutral values. Interactive, clipboard, drag and print members throw
    /// NotImplementedException, so no caller may reach them through this view.
    /// </summary>
    public class OffscreenKezaWrapperView : IKezaWrapperView
    {
        public OffscreenKezaWrapperView()
        {
            // The organizer gets this view in the constructor, so it exists before Init runs.
            KezaOrganizer = new OffscreenKezaOrganizer(this);
        }

        /// <summary>
        /// The setter is private and only the constructor assigns it, so the same organizer stays
        /// in place for the life of the view.
        /// </summary>
        public IKezaOrganizer KezaOrganizer
        {
            get;
            private set;
        }

        /// <summary>
        /// Both the getter and the setter throw, so even assigning a border width fails on this
        /// view.
        /// </summary>
        public float BorderWidth
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Reading Height throws. The document height reaches listeners only as the new value in a
        /// DocumentHeightChanged event.
        /// </summary>
        public float Height
        {
            get => throw new NotImplementedException();
        }

        /// <summary>
        /// Pointer state cannot be polled here. The getter throws instead of answering false.
        /// </summary>
        public bool IsPointerDown
        {
            get => throw new NotImplementedException();
        }

        public bool UseCmdKeyToOpenLinks
        {
            get => throw new NotImplementedException();
        }

        /// <summary>
        /// The visible height is not answered here. GetVisibleRect is the visible-area member that
        /// returns a value, which is an empty rect.
        /// </summary>
        public float VisibleHeight
        {
            get => throw new NotImplementedException();
        }

        /// <summary>
        /// Stays false until Init is called.
        /// </summary>
        public bool IsReady
        {
            get;
            private set;
        }

        /// <summary>
        /// A plain stored flag. Init does not read it, and HasFocus returns false whatever it
        /// holds.
        /// </summary>
        public bool FocusOnInit { get; set; }

        /// <summary>
        /// Assigning an override throws too, so setup code must not set context menu overrides on
        /// this view.
        /// </summary>
        public ClickHandler ContextMenuOverride
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public ClickHandler TableContextMenuOverride
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// This view never has focus, so no cursor or keyboard path treats it as active.
        /// </summary>
        public bool HasFocus
        {
            get { return false; }
        }

        /// <summary>
        /// Fixed at false, like HasFocus, whatever SetFocus or FocusOnInit would imply.
        /// </summary>
        public bool HasKeyboardFocus => false;

        /// <summary>
        /// Together with HasFocus, this makes both the focus flag and the unfocused-cursor flag
        /// false.
        /// </summary>
        public bool ShowCursorWhenNotFocussed => false;

        /// <summary>
        /// Reading the scroll position throws, while EnsureVisible is a silent no-op. Scrolling
        /// requests are accepted, but scroll state cannot be read.
        /// </summary>
        public float ScrollPosition
        {
            get => throw new NotImplementedException();
        }

        /// <summary>
        /// Of these events, only DocumentHeightChanged is raised here, and only from
        /// SetDocumentHeight.
        /// </summary>
        public event EventHandler<DocumentHeightChangedEventArgs> DocumentHeightChanged;
        /// <summary>
        /// Handlers can be attached to this event, but no member of this class invokes it.
        /// </summary>
        public event EventHandler<PointerEventArgs> PointerDowned;
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.PointerUp' is never used
        public event EventHandler<PointerEventArgs> PointerUp;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.PointerUp' is never used
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.PointerMoved' is never used
        public event EventHandler<PointerEventArgs> PointerMoved;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.PointerMoved' is never used
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.KeyPressed' is never used
        public event EventHandler<NativeKeyEventArgs> KeyPressed;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.KeyPressed' is never used
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.LinkSelected' is never used
        public event EventHandler<LinkSelectedEventArgs> LinkSelected;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.LinkSelected' is never used
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.ModifierKeysChanged' is never used
        public event EventHandler<ModifierKeyEventArgs> ModifierKeysChanged;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.ModifierKeysChanged' is never used
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.MagnifyGestured' is never used
        public event EventHandler<MagnifyEventArgs> MagnifyGestured;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.MagnifyGestured' is never used
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.ImageClicked' is never used
        public event EventHandler<ImageClickedEventArgs> ImageClicked;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.ImageClicked' is never used
#pragma warning disable CS0067 // The event 'OffscreenKezaWrapperView.PulseNoteGenConfirmToolbarRequested' is never used
        public event EventHandler PulseNoteGenConfirmToolbarRequested;
#pragma warning restore CS0067 // The event 'OffscreenKezaWrapperView.PulseNoteGenConfirmToolbarRequested' is never used

        /// <summary>
        /// Canvas views cannot be added, removed or framed here. AddKezaCanvasView,
        /// RemoveKezaCanvasView and SetKezaCanvasViewFrame each throw.
        /// </summary>
        public IKezaCanvasView AddKezaCanvasView(IKezaSheet kezaSheet)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Does nothing, because there is no viewport to scroll.
        /// </summary>
        public void EnsureVisible(SKRect rect)
        {
        }

        /// <summary>
        /// Returns null, so callers must cope with having no spell checker.
        /// </summary>
        public SpellChecker GetSpellChecker()
        {
            return null;
        }

        /// <summary>
        /// An empty rect, because nothing is ever on screen.
        /// </summary>
        public SKRect GetVisibleRect()
        {
            return SKRect.Empty;
        }

        /// <summary>
        /// Runs the action at once on the calling thread. With no UI thread, this and the waiting
        /// variant behave the same, and the action has finished by the time the call returns.
        /// </summary>
        public void KezaBeginInvokeOnMainThread(Action action)
        {
            // The action is invoked directly, so any exception it throws leaves through this call.
            // It also runs inside the caller's own stack instead of later.
            action();
        }

        public void KezaInvokeOnMainThreadAndWait(Action action)
        {
            // Identical to the non-waiting variant. There is nothing to wait on, because the
            // action has completed before this returns.
            action();
        }

        /// <summary>
        /// Link clicks are not handled offscreen. This throws instead of returning false.
        /// </summary>
        public bool OnLinkClicked(string link, float x, float y, TextPosition positionAtPoint, bool forceFollowLinksOrSelectThoughts)
        {
            throw new NotImplementedException();
        }

        public void RemoveKezaCanvasView(IKezaCanvasView kezaCanvasView)
        {
            throw new NotImplementedException();
        }

        public void SetCursor(CursorType cursorType)
        {
            throw new NotImplementedException();
        }

        public void SetDefaultCursor(CursorType cursorType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// With no subscriber, the null-conditional invoke does nothing. For example, a height of
        /// 500 raises the event with old height 0 and new height 500, and a second call with 600
        /// also reports 0 as the old height.
        /// </summary>
        public void SetDocumentHeight(float height)
        {
            // The old height is always reported as 0, because this view keeps no previous height.
            DocumentHeightChanged?.Invoke(this, new DocumentHeightChangedEventArgs(0, height));
        }

        public void SetKezaCanvasViewFrame(IKezaCanvasView kezaCanvasView, SKRect rect)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A 1:1 scale, so logical coordinates equal Skia coordinates.
        /// </summary>
        public float SkiaToLogicalScale
        {
            get { return 1; }
        }

        /// <summary>
        /// Also 1, so UI, Skia and logical coordinates all match. A width of 10 in one is 10 in the
        /// others.
        /// </summary>
        public float UiToLogicalScale
        {
            get { return 1; }
        }

        /// <summary>
        /// Only flips IsReady. It does not touch the organizer or read FocusOnInit, and calling it
        /// again changes nothing.
        /// </summary>
        public void Init()
        {
            IsReady = true;
        }

        /// <summary>
        /// Nothing is released, and IsReady stays true after shutdown.
        /// </summary>
        public void Shutdown()
        {
        }

        /// <summary>
        /// Throws even though GetVisibleRect answers, so callers must not ask this view to refresh
        /// its visible rect.
        /// </summary>
        public void UpdateVisibleRect()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A no-op, because there is no rendered surface whose colours need updating.
        /// </summary>
        public void UpdateColors()
        {
        }

        /// <summary>
        /// Throws, and HasFocus stays false in any case.
        /// </summary>
        public void SetFocus()
        {
            throw new NotImplementedException();
        }

        public void ShowContextMenu(float x, float y, TextPosition textPosition, RecognizedTextInfo info, string linkText)
        {
            throw new NotImplementedException();
        }

        public void ShowTableContextMenu(float x, float y, TextPosition textPosition)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Printing is unavailable. Both Print and PrintPdf throw.
        /// </summary>
        public void Print(Theme theme, PageSize pageSize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Cut, Copy and Paste all throw, so editing commands that use the clipboard cannot run
        /// against this view.
        /// </summary>
        public bool Cut()
        {
            throw new NotImplementedException();
        }

        public bool Copy(CopyType copyType)
        {
            throw new NotImplementedException();
        }

        public void Paste(bool textOnly, bool ignoreColors)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Animation handlers are dropped, so they never receive ticks offscreen.
        /// </summary>
        public void AddAnimationHandler(EventHandler eventHandler)
        {
        }

        /// <summary>
        /// Does nothing, matching AddAnimationHandler, which keeps no list of handlers to remove
        /// from.
        /// </summary>
        public void RemoveAnimationHandler(EventHandler eventHandler)
        {
        }

        /// <summary>
        /// Scales only by the shared preference, and normalTextSize is not used. For example, width
        /// 20 with a modifier of 1.2 gives 24.
        /// </summary>
        public float CalulateEmojiWidth(float measuredWidth, int normalTextSize)
        {
            // The preference is read on each call, so a change to EmojiHeightModifier applies to
            // the next measurement.
            return measuredWidth * KezaPreferences.EmojiHeightModifier;
        }

        public void PrintPdf(string filePath, PageSize pageSize)
        {
            throw new NotImplementedException();
        }

        public bool OnImageClicked(string address, float x, float y, TextPosition positionAtPoint, int clickCount)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Every drag query and drag payload member throws, including the availability checks. A
        /// caller cannot probe for drag data first.
        /// </summary>
        public bool IsDraggedImageAvailable(object nativeDragInfo)
        {
            throw new NotImplementedException();
        }

        public SKBitmap DraggedImage(object nativeDragInfo)
        {
            throw new NotImplementedException();
        }

        public bool AreDraggedFilesAvailable(object nativeDragInfo)
        {
            throw new NotImplementedException();
        }

        public string[] DraggedFiles(object nativeDragInfo, out bool isBrainAttachments)
        {
            throw new NotImplementedException();
        }

        public bool IsDraggedTextAvailable(object nativeDragInfo)
        {
            throw new NotImplementedException();
        }

        public string DraggedText(object nativeDragInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The clipboard getters throw, and the availability checks below throw as well, instead of
        /// reporting false.
        /// </summary>
        public List<FormattedTextLine> GetClipboardFormattedTextLines()
        {
            throw new NotImplementedException();
        }

        public string GetClipboardHtml()
        {
            throw new NotImplementedException();
        }

        public string GetClipboardText()
        {
            throw new NotImplementedException();
        }

        public string[] GetClipboardFiles()
        {
            throw new NotImplementedException();
        }

        public SKBitmap GetClipboardImage()
        {
            throw new NotImplementedException();
        }

        public bool AreClipboardFormattedTextLinesAvailable()
        {
            throw new NotImplementedException();
        }

        public bool AreClipboardFilesAvailable()
        {
            throw new NotImplementedException();
        }

        public bool IsClipboardImageAvailable()
        {
            throw new NotImplementedException();
        }

        public bool IsClipboardTextAvailable()
        {
            throw new NotImplementedException();
        }

        public bool IsClipboardHtmlAvailable()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writing to the clipboard throws in both the multi-format and the text-only form.
        /// </summary>
        public void SetClipboardMultipleFormats(List<FormattedTextLine> formattedTextLines, string text, string textHtml, string imageFilePath, SKBitmap bitmap)
        {
            throw new NotImplementedException();
        }

        public void SetClipboardText(string text)
        {
            throw new NotImplementedException();
        }

        public string GetLinkTargetPopupWindowContent()
        {
            // Link target popup content is not available offscreen, so this throws.
            throw new NotImplementedException();
        }
    }
}
