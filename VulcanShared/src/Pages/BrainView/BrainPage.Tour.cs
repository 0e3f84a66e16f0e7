using WelreLio.Client.Attachments.BrainTour;
using WelreLio.Core.Model;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// Brain tours (.braintour attachments) and the view/open/download fallback for attachments.
/// </summary>
public partial class BrainPage
{
    /// <summary>
    /// Reads the tour file of the attachment, drops stops that no longer exist and goes to the
    /// first stop.
    /// </summary>
    public async Task LoadTourAsync(Attachment attachment)
    {
        await using var blob = await BrainContext.ReadAttachmentFileAsync(attachment.Id);
        if (!blob.IsSuccess() || blob.Stream == null)
            return;

        var tour = BrainTourAttachmentSerializer.ReadBrainTourAttachmentAsync(blob.Stream);
        await tour.FilterUnavailableItemsAsync(_brainContext);
        if (tour.Length == 0)
            return;

        _tour = tour;
        IsTouring = true;
        HasTourButtonBeenPressed = false;
        await ActivateTourAsync(0);
    }

    /// <summary>
    /// Moves one stop by the sign of delta; 0 goes back to the first stop. While on a detour the
    /// buttons lead back to the current stop without moving.
    /// </summary>
    public async Task ActivateTourAsync(int delta)
    {
        if (!IsTouring || _tour == null)
            return;

        if (delta == 0)
        {
            _tour.SectionNum = 0;
            foreach (var section in _tour.Sections)
                section.ItemNum = 0;
        }
        else
        {
            HasTourButtonBeenPressed = true;
            if (!IsTakingDetour)
                _tour.Move(delta);
        }

        await _brainContext!.ActivateThoughtAsync(_tour.CurrentItemId);
        await UpdatePropertiesAsync();
        await RerenderAsync(true);
    }

    public async Task StopTourAsync(bool rerenderOnStop)
    {
        _tour = null;
        IsTouring = false;
        IsTakingDetour = false;
        HasTourButtonBeenPressed = false;
        if (rerenderOnStop)
            await RerenderAsync(true);
    }

    /// <summary>
    /// Shows the attachment in the app where it can, else opens it with the system, else
    /// downloads it.
    /// </summary>
    public async Task ViewOpenOrDownloadAttachmentAsync(Attachment attachment)
    {
        if (AttachmentOpener == null)
            return;
        if (await AttachmentOpener.ViewAsync(attachment))
            return;
        if (await AttachmentOpener.OpenExternallyAsync(attachment))
            return;
        AttachmentOpener.Download(attachment);
    }
}
