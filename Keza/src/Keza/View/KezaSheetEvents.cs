/*
 * Event argument types carry data for view events. These cover cursor changes, image assets, drag
 * and drop, document size, pointer and key input, modifier keys, links, images, attachments, PDF
 * progress and magnification. Each constructor copies its parameters into public fields, many of
 * them readonly. Pointer, key, link and image arguments also carry a mutable Handled flag that
 * starts false and that handlers can set.
 */
using Keza.Model;
using SkiaSharp;
using Ixlerio.Model;

namespace Keza.View;
public class CursorStateChangedEventArgs : EventArgs
{
    public CursorState newCursorState;
    public CursorState oldCursorState;
    /// <summary>
    /// Tells handlers whether the text itself changed as part of the same cursor transition.
    /// </summary>
    public bool wasTextModifiedDuringCursorStateChange;

    public CursorStateChangedEventArgs(CursorState newCursorState, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
    {
        this.newCursorState = newCursorState;
        this.oldCursorState = oldCursorState;
        this.wasTextModifiedDuringCursorStateChange = wasTextModifiedDuringCursorStateChange;
    }
}


public class AddedLocalImageAssetEventArgs : EventArgs
{
    public readonly string Path;

    public AddedLocalImageAssetEventArgs(string path)
    {
        Path = path;
    }
}
/// <summary>
/// Pairs the dragged source text range with the text position where it was dropped.
/// </summary>
public class DraggedToDropPositionEventArgs : EventArgs
{
        public readonly TextPosition DragDestination;
        
        public readonly TextRange SourceTextRange;

        public DraggedToDropPositionEventArgs(TextPosition dragDestination, TextRange sourceTextRange)
        {
            DragDestination = dragDestination;
            SourceTextRange = sourceTextRange;
        }
}
public class DragStartedEventArgs : EventArgs
{
    
    public readonly TextRange SourceTextRange;

    public DragStartedEventArgs(TextRange sourceTextRange)
    {
        
        SourceTextRange = sourceTextRange;
    }
}
/// <summary>
/// Carries both dimensions despite the name. The constructor takes width first, then height.
/// </summary>
public class DocumentHeightChangedEventArgs : EventArgs
{
        public readonly float Height;
        public readonly float Width;
        
        public DocumentHeightChangedEventArgs(float width, float height)
        {
            Width = width;
            Height = height;
        }
}
public class PointerEventArgs : EventArgs
{
    public readonly float X;
    public readonly float Y;

    /// <summary>
    /// The button number is passed through as a raw int with no mapping here.
    /// </summary>
    public readonly int ButtonNum;

    /// <summary>
    /// The only writable field. It starts false so handlers can mark the pointer event as consumed.
    /// </summary>
    public bool Handled = false;

    public PointerEventArgs(float x, float y, int buttonNum)
    {
        this.X = x;
        this.Y = y;
        this.ButtonNum = buttonNum;
    }
}
public class NativeKeyEventArgs : EventArgs
{
    /// <summary>
    /// Typed as object, so handlers must cast it to the platform's own key event type.
    /// </summary>
    public readonly object NativeEvent;

    public bool Handled = false;

    public NativeKeyEventArgs(object nativeEvent)
    {
        this.NativeEvent = nativeEvent;
    }
}
public class ModifierKeyEventArgs : EventArgs
{
    public readonly bool ShiftDown;
    public readonly bool ControlDown;
    public readonly bool AltDown;
    public readonly bool CmdDown;

    public ModifierKeyEventArgs(bool shiftDown, bool controlDown, bool altDown, bool cmdDown)
    {
        ShiftDown = shiftDown;
        ControlDown = controlDown;
        AltDown = altDown;
        CmdDown = cmdDown;
    }
}
public class LinkSelectedEventArgs : EventArgs
{
    public String LinkAddress;
    public float X;
    public float Y;
    public TextPosition PositionAtPoint;

    /// <summary>
    /// Defaults to false when the optional constructor argument is omitted.
    /// </summary>
    public bool ForceFollowLinksOrSelectThoughts;

    /// <summary>
    /// Not set by the constructor, so it starts false.
    /// </summary>
    public bool Handled;
    

    public LinkSelectedEventArgs(string linkAddress, float x, float y, TextPosition positionAtPoint, bool forceFollowLinksOrSelectThoughts = false)
    {
        LinkAddress = linkAddress;
        X = x;
        Y = y;
        ForceFollowLinksOrSelectThoughts = forceFollowLinksOrSelectThoughts;
        PositionAtPoint = positionAtPoint;
    }
}
public class ImageClickedEventArgs : EventArgs
{
    public String ImageAddress;
    public float X;
    public float Y;
    public TextPosition PositionAtPoint;

    public bool Handled;
    /// <summary>
    /// Copied from the constructor; distinguishes single from repeated clicks on the same image.
    /// </summary>
    public int ClickCount;

    public ImageClickedEventArgs(string imageAddress, float x, float y, TextPosition positionAtPoint, int clickCount)
    {
        ImageAddress = imageAddress;
        X = x;
        Y = y;
        PositionAtPoint = positionAtPoint;
        ClickCount = clickCount;
    }
}

public class AttachmentContextEventArgs : EventArgs
{
    public string FilePath;
    public RecognizedTextInfo Info;

    public AttachmentContextEventArgs(string filePath, RecognizedTextInfo info)
    {
        FilePath = filePath;
        Info = info;
    }
}
public class PdfProgressEventArgs : EventArgs
{
    public int Pages;
    /// <summary>
    /// Carries a page count together with a fractional progress value.
    /// </summary>
    public float Progress;

    public PdfProgressEventArgs(int pages, float progress)
    { 
        Pages = pages; 
        Progress = progress;
    }
}
public class MagnifyEventArgs : EventArgs
{
    public readonly float Magnification;

    public MagnifyEventArgs(float magnification)
    {
        Magnification = magnification;
    }
}
