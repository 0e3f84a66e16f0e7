/*
 * Shows a draggable dialog, with no background overlay, that hosts a LinkEditControl for a set of
 * link ids. SetLinkIdsAsync stores the ids and also pushes them to the control once it exists.
 * Show builds the title from the link count and then opens the dialog. The control's delete
 * callback calls Hide, so deleting closes the dialog.
 */
using WelreLio.Sys;
using WelreLio.Client;
using VulcanShared.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VulcanShared.Controls.Dialogs;

public class LinkEditDialog : ComponentBase
{
    HashSet<Guid> _linkIds = [];

    string _title;

    Venus.Controls.Dialogs.BaseDialog _baseDialog;
    LinkEditControl _linkEditControl;

    [Inject] ILocalizer Localizer { get; set; }
    [Inject] IJSRuntime JS { get; set; }

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

    BrainContext BrainContext => InteractionContext.BrainContext;

    [Parameter] public string PrefillTextInputValue { get; set; }
    [Parameter] public Action OnSubmitCallback { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(0);
        __builder.AddComponentParameter(1, "Title", (object)_title);
        __builder.AddComponentParameter(2, "ShowCloseDialogButton", (object)true);
        __builder.AddComponentParameter(3, "Settings", (object)new Venus.Controls.Dialogs.BaseDialog.DialogSettings
        {
            IsDraggable = true,
            DisableBackgroundOverlay = true
        });
        __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.OpenComponent<VulcanShared.Controls.LinkEditControl>(5);
        // Passes the same set instance held in _linkIds, so the control sees whichever set
        // SetLinkIdsAsync last assigned when this renders.
        __builder2.AddComponentParameter(6, "LinkIds", (object)_linkIds);
        // After a delete inside the control, the dialog closes through Hide.
        __builder2.AddComponentParameter(7, "OnDeleteCallback", (object)(Action)Hide);
        __builder2.AddComponentReferenceCapture(8, (__value) => {
        _linkEditControl = (VulcanShared.Controls.LinkEditControl)__value;
        });
        __builder2.CloseComponent();
        }));
        __builder.AddComponentReferenceCapture(9, (__value) => {
        _baseDialog = (Venus.Controls.Dialogs.BaseDialog)__value;
        });
        __builder.CloseComponent();
    }

    public async Task SetLinkIdsAsync(HashSet<Guid> linkIds)
    {
        // Stores the caller's set itself, not a copy.
        _linkIds = linkIds;

        // Before the first render the control reference is null, and the ids reach the control
        // only through the LinkIds parameter.
        if (_linkEditControl is not null)
        {
            await _linkEditControl.SetLinkIdsAsync(_linkIds);
        }
    }

    public void Show()
    {
        // Exactly one id gives "1 " followed by the localized link text. Any other count uses the
        // control's LinkCount, for example 3 gives "3 " followed by the text the localizer returns
        // when given argument 1.
        _title = _linkIds.Count == 1
            ? "1 " + Localizer["LinkEditDialog.Link"]
            : $"{_linkEditControl.LinkCount} {Localizer["LinkEditDialog.Link", 1]}";

        _baseDialog.Show();
    }

    public void Hide()
    {
        // Also used as the control's delete callback, and it needs the dialog reference captured
        // during rendering.
        _baseDialog.Hide();
    }
}
