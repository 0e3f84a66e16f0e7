/*
 * Wraps the sync status widget in a draggable `BaseDialog` whose title comes from the localizer.
 * The `OnCancelCallback` parameter is passed to the dialog's `OnCancel`. `Show` and `Hide` act on
 * the dialog reference that is captured during rendering. A separate render fragment draws a
 * toolbar button that opens the dialog through `Show`.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;
using Venus.Controls;
using Venus.Controls.Dialogs;
using WelreLio.Client;
using WelreLio.Client.Sync;
using WelreLio.Sys;

namespace Deku.Services.Controls.Dialogs
{
    public class SyncStatusDialog : ComponentBase
    {
        [Inject]
        private IRecentSyncsInfo RecentSyncsInfo { get; set; } = null!;

        [Inject]
        private VulcanClientInfo ClientInfo { get; set; } = null!;

        [Inject]
        private IClientSyncOrchestrator ClientSyncOrchestrator { get; set; } = null!;

        [Inject]
        private IClientLogic ClientLogic { get; set; } = null!;

        [Inject]
        private ILocalizer Localizer { get; set; } = null!;

        /// <summary>
        /// Assigned by the reference capture in `BuildRenderTree`. `Show` and `Hide` use `!`, so
        /// calling them before the first render fails on a null reference.
        /// </summary>
        private BaseDialog? _baseDialog;

        [Parameter]
        public Action? OnCancelCallback { get; set; }

        public bool IsPreventingExit { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<BaseDialog>(0);
            __builder.AddComponentParameter(1, "Title", Localizer["SyncStatusDialog.Title"]);
            __builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
            // The callback is passed on as it is, so when the parent sets no callback the dialog
            // receives null for `OnCancel`.
            __builder.AddComponentParameter(3, "OnCancel", (object)OnCancelCallback!);
            __builder.AddComponentParameter(4, "Settings", (object)new BaseDialog.DialogSettings
            {
                IsFullPageWidthWhenNarrow = true,
                IsDraggable = true
            });
            __builder.AddAttribute(5, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(6, "div");
                __builder2.AddAttribute(7, "class", "dialog-contents");

                __builder2.OpenComponent<SyncStatusWidget>(8);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.AddComponentReferenceCapture(9, (object __value) => { _baseDialog = (BaseDialog)__value; });
            __builder.CloseComponent();
        }

        /// <summary>
        /// A new fragment is built on every read of this property. Its toolbar button calls `Show`,
        /// which needs the dialog to have rendered already.
        /// </summary>
        private RenderFragment _backgroundSyncRenderFragment => __builder =>
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "flex flex-row items-center justify-start gap-8 pb-3 pl-5 pt-2");

            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "btn-default-toolbar");
            __builder.AddAttribute(14, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                () => {
                Show();
                }));
            __builder.AddContent(15, Localizer["SyncStatusDialog.Show"]);
            __builder.CloseElement();

            __builder.CloseElement();
        };

        public void Show()
        {
            // Requires `_baseDialog` to be captured already. Unlike the activation dialog's `?.`
            // calls, this throws instead of doing nothing.
            _baseDialog!.Show();
        }
        private void Hide()
        {
            _baseDialog!.Hide();
        }
    }
}
