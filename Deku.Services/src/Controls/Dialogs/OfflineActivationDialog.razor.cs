/*
 * Renders a dialog for activating a license without a network connection, plus a second dialog
 * that reports a detected upgrade. It shows an activation URL taken once from the offline
 * activation service, with a button that copies it. It also takes a license key typed by the user.
 * Pressing Enter or the Activate button passes the key to the service. Success hides the dialog,
 * shows a timed notification and opens the upgrade dialog when a restart is needed; failure shows
 * a localized error. Both dialog references are captured during rendering, so `Show` does nothing
 * until the component has rendered once.
 */
using System;
using System.Threading.Tasks;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;
using VulcanShared.Services;
using Venus;
using Venus.Controls.Dialogs;
using Venus.Model;

namespace Deku.Services.Controls.Dialogs
{
    public class OfflineActivationDialog : VenusComponentBase
    {
        private static readonly ILogger Logger = LogManager.GetLogger("Deku.Services.Controls.Dialogs.OfflineActivationDialog");

        [Inject]
        private VulcanClientInfo ClientInfo { get; set; } = null!;

        [Inject]
        private DekuOfflineActivationService OfflineActivationService { get; set; } = null!;

        [Inject]
        private IClipboardService ClipboardService { get; set; } = null!;

        [Inject]
        private VenusSession VenusSession { get; set; } = null!;

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

        [Inject]
        private ILocalizer Localizer { get; set; } = null!;

        /// <summary>
        /// Set by the reference capture when the first dialog renders. It stays null before that,
        /// which is why every use goes through `?.` and is skipped rather than throwing.
        /// </summary>
        private BaseDialog? _baseDialog;
        /// <summary>
        /// Set by the reference capture for the upgrade dialog. It is shown only after an
        /// activation that reports a needed restart.
        /// </summary>
        private BaseDialog? _restartDialog;
        private string _licenseKey = "";
        private string _errorMessage = "";
        /// <summary>
        /// Assigned in `InitializeAsync` before anything reads it. It feeds the read-only input and
        /// the clipboard copy.
        /// </summary>
        private string _activationUrl = null!;
        /// <summary>
        /// Chooses both the button icon and its label. Example: true renders `fas fa-check mr-1`
        /// with the Copied text, and false renders `fas fa-copy mr-1` with the Copy text.
        /// </summary>
        private bool _urlCopied;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<BaseDialog>(0);
            __builder.AddComponentParameter(1, "Title", Localizer["UserAccountSettingsWidget.OfflineActivation"]);
            __builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
            __builder.AddComponentParameter(3, "Settings", (object)new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true });
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "flex flex-col gap-4 max-w-[35rem]");
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "flex flex-col gap-2");
                __builder2.OpenElement(9, "div");
                __builder2.AddAttribute(10, "class", "text-sm text-vapp-text-secondary");
                __builder2.AddContent(11, Localizer["Dialog.ActivateOffline.UpgradeUrlGenerated"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(12, "\n            ");
                __builder2.OpenElement(13, "input");
                __builder2.AddAttribute(14, "type", "text");
                __builder2.AddAttribute(15, "readonly", true);
                __builder2.AddAttribute(16, "class", "text-input w-full");
                __builder2.AddAttribute(17, "value", _activationUrl);
                __builder2.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAll));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(19, "\n            ");
                __builder2.OpenElement(20, "button");
                __builder2.AddAttribute(21, "class", "btn text-sm whitespace-nowrap self-start");
                __builder2.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyUrlToClipboard));
                __builder2.OpenElement(23, "i");
                __builder2.AddAttribute(24, "class", string.Concat("fas ", _urlCopied ? "fa-check" : "fa-copy", " mr-1"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(25, "\n                ");
                __builder2.AddContent(26, _urlCopied ? Localizer["Button.Copied"] : Localizer["Button.Copy"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(27, "\n\n        ");
                __builder2.OpenElement(28, "div");
                __builder2.AddAttribute(29, "class", "flex flex-col gap-2 mt-4");
                __builder2.OpenElement(30, "div");
                __builder2.AddAttribute(31, "class", "text-sm text-vapp-text-secondary");
                __builder2.AddContent(32, Localizer["Dialog.ActivateOffline.AlreadyHaveLicenseKey"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(33, "\n\n            ");
                __builder2.OpenElement(34, "div");
                __builder2.AddAttribute(35, "class", "flex flex-col gap-1");
                __builder2.OpenElement(36, "input");
                __builder2.AddAttribute(37, "type", "text");
                __builder2.AddAttribute(38, "class", "text-input");
                __builder2.AddAttribute(39, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
                __builder2.AddAttribute(40, "placeholder", Localizer["OfflineActivationDialog.Placeholder"]);
                // Together with the `oninput` binder below, this is a two-way binding. Each
                // keystroke writes `_licenseKey`, so the Activate button's disabled state and the
                // Enter handler always see the current text.
                __builder2.AddAttribute(41, "value", BindConverter.FormatValue(_licenseKey));
                __builder2.AddAttribute(42, "oninput", EventCallback.Factory.CreateBinder(this, __value => _licenseKey = __value, _licenseKey));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The error block is rendered only when a failed activation produced a message.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    __builder2.OpenElement(43, "div");
                    __builder2.AddAttribute(44, "class", "text-sm text-red-600");
                    __builder2.AddContent(45, _errorMessage);
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(46, "div");
                __builder2.AddAttribute(47, "class", "flex flex-row justify-end gap-2 mt-2");
                __builder2.OpenElement(48, "button");
                __builder2.AddAttribute(49, "class", "btn-default");
                __builder2.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateLicense));
                // The button stays disabled for empty or whitespace-only keys. For example, `"
                // "` disables it, and `" ab "` enables it, with the key passed on untrimmed.
                __builder2.AddAttribute(51, "disabled", string.IsNullOrWhiteSpace(_licenseKey));
                __builder2.AddContent(52, Localizer["Dialog.ActivateOffline.Activate"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.AddComponentReferenceCapture(53, __value => _baseDialog = (BaseDialog)__value);
            __builder.CloseComponent();
            __builder.AddMarkupContent(54, "\n\n");
            __builder.OpenComponent<BaseDialog>(55);
            __builder.AddComponentParameter(56, "Title", Localizer["FreeEdition.UpgradeDetected"]);
            __builder.AddComponentParameter(57, "ShowCloseDialogButton", true);
            __builder.AddComponentParameter(58, "ShowCancelButton", true);
            __builder.AddComponentParameter(59, "ShowSubmitButton", true);
            __builder.AddComponentParameter(60, "CustomSubmitButtonLabel", Localizer["Button.OK"]);
            // The upgrade dialog's submit button runs `RestartApplication`, which only hides this
            // dialog and returns false.
            __builder.AddComponentParameter(61, "OnSubmitAsync", new Func<Task<bool>>(RestartApplication));
            __builder.AddComponentParameter(62, "Settings", (object)new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true });
            __builder.AddAttribute(63, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(64, "div");
                __builder2.AddAttribute(65, "class", "flex flex-col gap-4 max-w-[25rem]");
                __builder2.OpenElement(66, "div");
                __builder2.AddAttribute(67, "class", "text-sm");
                __builder2.AddContent(68, Localizer["FreeEdition.UpgradeDetected", 1]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.AddComponentReferenceCapture(69, __value => _restartDialog = (BaseDialog)__value);
            __builder.CloseComponent();
        }

        protected override Task InitializeAsync()
        {
            // The URL is fetched once per component instance. `Show` does not refresh it.
            _activationUrl = OfflineActivationService.GetActivationUrl();
            return Task.CompletedTask;
        }

        public void Show()
        {
            // Reopening clears the typed key, any old error and the copied state, so each opening
            // starts fresh while the URL stays the same.
            _licenseKey = "";
            _errorMessage = "";
            _urlCopied = false;

            _baseDialog?.Show();
        }

        private async Task CopyUrlToClipboard()
        {
            // The copied state is set only after the clipboard write has finished. If the write
            // throws, the flag stays false and the button keeps showing Copy.
            await ClipboardService.SetTextAsync(_activationUrl);
            _urlCopied = true;
            StateHasChanged();

            // Reset the copied state after 5 seconds
            _ = Task.Delay(5000).ContinueWith(_ => InvokeAsync(() =>
            {
                // The 5000 ms delay continues on a thread-pool thread, so the reset is marshalled
                // back through `InvokeAsync` before touching state and re-rendering. The delay
                // task is discarded, so the click handler returns at once.
                _urlCopied = false;
                StateHasChanged();
            }));
        }

        private void SelectAll(MouseEventArgs e)
        {
        }

        private async Task HandleKeyDown(KeyboardEventArgs e)
        {
            // All keys other than Enter are ignored here. Typed text reaches `_licenseKey` through
            // the `oninput` binder, not through this handler.
            if (e.Key == "Enter")
            {
                await ActivateLicense();
            }
        }

        private async Task ActivateLicense()
        {
            // This repeats the button's disabled check because the Enter path never passes through
            // the disabled button.
            if (string.IsNullOrWhiteSpace(_licenseKey))
                return;

            await TryActivateLicense(_licenseKey);
        }


        private async Task TryActivateLicense(string key)
        {
            // The old error is cleared first, so a message from an earlier failure does not remain
            // after a later attempt.
            _errorMessage = "";

            (bool success, string errorKey, bool needsRestart) = OfflineActivationService.ActivateLicense(key);

            // On success the main dialog is hidden before the 3000 ms notification is awaited.
            // Only afterwards, and only when the service reports `needsRestart`, is the upgrade
            // dialog shown.
            if (success)
            {
                _baseDialog?.Hide();

                var notification = new VenusNotification(NotificationType.Success)
                {
                    Title = Localizer["Dialog.ActivateOffline.Success"]
                };
                await ClientInfo.ShowNotificationAndAutoHideAsync(notification, 3000);

                // If a restart is needed (upgrade detected), show the restart dialog
                if (needsRestart)
                {
                    _restartDialog?.Show();
                }
            }
            else
            {
                // Display generic error message based on error key
                if (!string.IsNullOrEmpty(errorKey))
                {
                    // The service's `errorKey` becomes part of the resource name, so a key `K`
                    // looks up `Dialog.ActivateOffline.K`. A failure with an empty `errorKey`
                    // leaves `_errorMessage` empty, and no error block appears.
                    _errorMessage = Localizer[$"Dialog.ActivateOffline.{errorKey}"];
                }
            }

            // Re-renders through `InvokeAsync` so that the new error text, or the cleared one,
            // appears. This runs on both the success and failure paths.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// No restart is done here. The method hides the upgrade dialog itself and reports false to
        /// `BaseDialog`'s `OnSubmitAsync`.
        /// </summary>
        private async Task<bool> RestartApplication()
        {
            // Close the dialog
            _restartDialog?.Hide();

            // Don't automatically restart - just show the message
            // The user will need to manually restart when ready
            return false;
        }
    }
}
