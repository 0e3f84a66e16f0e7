using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace VulcanShared.Control;

/// <summary>
/// Decides per attachment whether it can be previewed in the app, opened externally or downloaded,
/// based on its type and the backend platform.
/// </summary>
public class AttachmentCapabilities
{
  private readonly BackendPlatformInfo _backendPlatformInfo;

  public AttachmentCapabilities(BackendPlatformInfo backendPlatformInfo)
  {
    _backendPlatformInfo = backendPlatformInfo;
  }

  private bool IsDeku => _backendPlatformInfo.IsDeku;

  /// <summary>
  /// The meta brain of the user is never previewed inside. ignoreEncrypted is passed through to the
  /// browser check only.
  /// </summary>
  public bool CanViewInside(Attachment attachment, Guid userId, bool ignoreEncrypted = false)
  {
    if (UserMetaBrainHelper.IsUserMetaBrainId(attachment.BrainId, userId))
    {
      return false;
    }

    if (attachment.Type is AttachmentType.Book
      // Deku will be able to handle Html like external brains, but not from the Home brain.
      // That's because it won't be able to handle any relative links inside the Html.
      or AttachmentType.Sys)
    {
      return true;
    }

    // A Link only reaches the file checks on Deku, and only when its target exists on disk.
    if ((attachment.Type is AttachmentType.InternalFile or AttachmentType.Keza or AttachmentType.Media
      or AttachmentType.Markdown) ||
      (IsDeku && attachment.Type == AttachmentType.Link))
    {
      if (attachment.Type == AttachmentType.Link && !File.Exists(attachment.Location))
      {
        // The file doesn't exist. Don't try to view it.
        return false;
      }

      // A tour file is previewable by its extension alone, before any of the viewer checks run.
      if (attachment.Location.EndsWith(".braintour", StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      // The viewer checks run in order browser, Keza and then media, and the first match wins, so
      // the order only matters if a helper is changed.
      if (AttachmentPreviewHelper.IsDisplayableInBrowser(attachment.Location, false, _backendPlatformInfo.IsDekuMobile, ignoreEncrypted))
      {
        return true;
      }

      if (AttachmentPreviewHelper.IsDisplayableInKeza(attachment.Location, false))
      {
        return true;
      }

      if (AttachmentPreviewHelper.IsDisplayableAsMedia(attachment.Location, false))
      {
        return true;
      }

      // The file type isn't supported.
      return false;
    }
    else if (IsDeku && attachment.Type == AttachmentType.ExternalUrl && !_backendPlatformInfo.IsDekuMobile)
    {
      if (Uri.TryCreate(attachment.Location, UriKind.Absolute, out var uri))
      {
        var scheme = uri.Scheme.ToLowerInvariant();

        return scheme == "http" || scheme == "https";
      }

      // If we can't parse the URL, we shouldn't show it inside.
      return false;
    }
    else
    {
      return false;
    }
  }

  /// <summary>
  /// On Deku everything opens externally except Link, Keza, Book and Note on Deku mobile. Elsewhere
  /// only Url and browser-displayable File or NativeMarkdown attachments do.
  /// </summary>
  public bool CanOpenExternally(Attachment attachment)
  {
    if (IsDeku)
    {
      if (_backendPlatformInfo.IsDekuMobile && attachment.Type
        is AttachmentType.Link or AttachmentType.Keza or AttachmentType.Book or AttachmentType.NotesV9)
      {
        return false;
      }

      // External url's can be opended in the browser which hosts Vulcan when running in Deku mode.
      // So just open everything externally.
      return true;
    }

    // When not in Deku mode we can open both Url's and files in the browser itself because it runs outside it's sandbox.
    if (attachment.Type == AttachmentType.ExternalUrl)
    {
      return true;
    }
    else if ((attachment.Type is AttachmentType.InternalFile or AttachmentType.Markdown) &&
      AttachmentPreviewHelper.IsDisplayableInBrowser(attachment.Location, false, _backendPlatformInfo.IsDekuMobile))
    {
      // Just let the browser handle these file types
      return true;
    }
    else
    {
      // The file type isn't supported.
      return false;
    }
  }

  /// <summary>
  /// Auto preview needs the setting on, exactly one attachment both in the list and in total,
  /// desktop Deku, no notes and a changed entity. An empty list returns false before indexing.
  /// </summary>
  public bool ShouldAutoPreviewAttachment(UserSettings userSettings, IReadOnlyList<Attachment> attachments, int totalAttachmentCount, bool hasNotes, bool entityChanged, bool isMobileUser, Guid userId)
  {
    if (!userSettings.ShowAttachmentWhenNotesIsEmpty)
    {
      return false;
    }

    if (attachments.Count != 1 || totalAttachmentCount != 1)
    {
      return false;
    }

    var firstAttachment = attachments[0];
    if (firstAttachment.Type == AttachmentType.ExternalUrl && !userSettings.OpenUrlAttachmentsInInternalBrowser)
    {
      // We don't open url's internally. And we don't want preview external urls.
      // We must open them externally.
      return false;
    }

    // Url attachments skip this check because for them PreviewAttachmentsOnClick drives the
    // inside-or-outside prompt instead.
    if (!userSettings.PreviewAttachmentsOnClick && firstAttachment.Type != AttachmentType.ExternalUrl)
    {
      // A url uses the preview setting for the prompt that decides if the
      // url should open inside or outside of welrelio.
      // A different setting is used for whether to open attachments in the native app or open them in welrelio.
      return false;
    }

    return (_backendPlatformInfo.IsDeku && !isMobileUser
      && !hasNotes
      && CanViewInside(firstAttachment, userId))
      && entityChanged;
  }

  /// <summary>
  /// Downloads are never offered on Deku, and elsewhere only for File and NativeMarkdown.
  /// </summary>
  public bool CanDownload(Attachment attachment)
  {
    if (IsDeku)
    {
      return false;
    }

    if (attachment.Type is AttachmentType.InternalFile or AttachmentType.Markdown)
    {
      return true;
    }

    // We don't support any other type of downloads yet.
    return false;
  }
}
