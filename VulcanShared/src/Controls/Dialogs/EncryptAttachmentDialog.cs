/*
 * A Blazor dialog that encrypts one attachment file with a password and optional hint the user
 * types. A caller holding this component calls Show with an attachment. Submitting, by button or
 * Enter, resolves the file's absolute path through a BrainContext, writes an encrypted copy beside
 * it and then deletes the original. ResponseMessage doubles as the mode switch: empty shows the
 * form, and non-empty replaces it with the failure text and hides the submit button. Show and Hide
 * both reset the form, and Show needs the BaseDialog reference that the first render captures.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs;

public class EncryptAttachmentDialog : ComponentBase
{
    /// <summary>
    /// Passed unchanged to BrainContext.InitAsync when the attachment path is resolved; may be
    /// null.
    /// </summary>
    [Parameter]
    public ExtendedBrainInfo? ActionBrain { get; set; }

    private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.EncryptAttachmentDialog");
    [Inject] private CoreFilePathResolver CoreFilePathResolver { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private IDependencyResolver DependencyResolver { get; set; } = null!;
    [Inject] private VulcanConfiguration VulcanConfiguration { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it stays null until the first
    /// render; Show throws through EnsureDialogReady if it runs earlier.
    /// </summary>
    private BaseDialog? _baseDialog;
    private ElementReference _passwordHintField;
    private ElementReference _passwordField;
    private string PasswordHint { get; set; } = string.Empty;
    private string Password { get; set; } = string.Empty;
    /// <summary>
    /// Empty means the form is shown; the catch block in EncryptAttachmentAsync sets it, and only
    /// ResetState clears it.
    /// </summary>
    private string ResponseMessage { get; set; } = string.Empty;
    private Attachment? _attachment;
    private bool _confirmChecked = false;
    /// <summary>
    /// Starts true so the password field gets focus the first time the dialog is shown; Show sets
    /// it again for each later opening.
    /// </summary>
    private bool _focusPending = true;
    private bool _showPassword;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers are fixed per source position so the renderer can diff renders;
        // keep each one constant and unique when editing.
        __builder.OpenComponent<BaseDialog>(0);
        __builder.AddComponentParameter(1, "Title", Localizer["EncryptAttachmentDialog.Title"]);
        // Recomputed on every render; the oninput binders below re-render on each keystroke, so
        // the button enables as soon as the rules in IsInputValid hold.
        __builder.AddComponentParameter(2, "DisableSubmitButton", !IsInputValid);
        __builder.AddComponentParameter(3, "CustomSubmitButtonLabel", Localizer["EncryptAttachmentDialog.Encrypt"]);
        // Hidden once a failure message is set, leaving only Cancel, so a failed attempt must be
        // dismissed rather than retried.
        __builder.AddComponentParameter(4, "ShowSubmitButton", string.IsNullOrWhiteSpace(ResponseMessage));
        __builder.AddComponentParameter(5, "ShowCancelButton", true);
        __builder.AddComponentParameter(6, "OnSubmitAsync", new Func<Task<bool>>(SubmitAsync));
        __builder.AddComponentParameter(7, "OnCancel", new Action(Hide));
        __builder.AddComponentParameter(8, "Settings", new BaseDialog.DialogSettings
        {
            IsDraggable = true,
            IsFullPageWidthWhenNarrow = true
        });
        __builder.AddAttribute(9, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "class", "max-w-[450px]");

            if (string.IsNullOrEmpty(ResponseMessage))
            {
                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "flex-grow text-center text-sm py-2");
                // The localized description is cast to MarkupString, so it is rendered as HTML
                // rather than escaped text.
                __builder2.AddContent(14, (MarkupString)Localizer["EncryptAttachmentDialog.Description"]);
                __builder2.CloseElement();

                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "class", "flex flex-col p-2 gap-4");

                __builder2.OpenElement(17, "input");
                __builder2.AddAttribute(18, "class", "text-input");
                __builder2.AddAttribute(19, "type", "text");
                __builder2.AddAttribute(20, "placeholder", Localizer["EncryptAttachmentDialog.PasswordHintFieldPlaceholder"]);
                __builder2.AddAttribute(21, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
                __builder2.AddAttribute(22, "autocapitalize", "false");
                // Both text inputs share this handler, so Enter submits and Escape closes from
                // either field.
                __builder2.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
                __builder2.AddAttribute(24, "value", BindConverter.FormatValue(PasswordHint));
                // Binding on oninput rather than onchange updates PasswordHint per keystroke,
                // which keeps the submit button state current while typing.
                __builder2.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, __value => PasswordHint = __value, PasswordHint));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.AddElementReferenceCapture(26, __value => _passwordHintField = __value);
                __builder2.CloseElement(); // input

                __builder2.AddMarkupContent(27, "\n\n                ");

                __builder2.OpenElement(28, "div");
                __builder2.AddAttribute(29, "class", "relative");

                __builder2.OpenElement(30, "input");
                __builder2.AddAttribute(31, "class", "text-input w-full pr-9");
                // Only the input type changes when visibility is toggled; the bound Password value
                // is kept.
                __builder2.AddAttribute(32, "type", _showPassword ? "text" : "password");
                __builder2.AddAttribute(33, "placeholder", Localizer["EncryptAttachmentDialog.PasswordFieldPlaceholder"]);
                __builder2.AddAttribute(34, "spellcheck", "false");
                __builder2.AddAttribute(35, "autocapitalize", "false");
                __builder2.AddAttribute(36, "autocomplete", "new-password");
                __builder2.AddAttribute(37, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
                __builder2.AddAttribute(38, "value", BindConverter.FormatValue(Password));
                __builder2.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, __value => Password = __value, Password));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.AddElementReferenceCapture(40, __value => _passwordField = __value);
                __builder2.CloseElement(); // input

                __builder2.AddMarkupContent(41, "\n                    ");

                __builder2.OpenElement(42, "button");
                __builder2.AddAttribute(43, "type", "button");
                __builder2.AddAttribute(44, "class", "absolute inset-y-0 right-0 flex items-center px-2.5 text-vapp-text-dim hover:text-vapp-text-primary");
                __builder2.AddAttribute(45, "title", _showPassword ? Localizer["EncryptAttachmentDialog.HidePassword"] : Localizer["EncryptAttachmentDialog.ShowPassword"]);
                __builder2.AddAttribute(46, "aria-label", _showPassword ? Localizer["EncryptAttachmentDialog.HidePassword"] : Localizer["EncryptAttachmentDialog.ShowPassword"]);
                __builder2.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePasswordVisibility));
                __builder2.OpenElement(48, "i");
                __builder2.AddAttribute(49, "class", "fa-solid " + (_showPassword ? "fa-eye-slash" : "fa-eye"));
                __builder2.CloseElement(); // i
                __builder2.CloseElement(); // button

                __builder2.CloseElement(); // div.relative

                __builder2.AddMarkupContent(50, "\n\n                ");

                __builder2.OpenElement(51, "label");
                __builder2.AddAttribute(52, "class", "radio-check-label gap-4");
                __builder2.OpenElement(53, "input");
                __builder2.AddAttribute(54, "type", "checkbox");
                __builder2.AddAttribute(55, "class", "checkbox");
                __builder2.AddAttribute(56, "checked", BindConverter.FormatValue(_confirmChecked));
                // The checkbox binds on onchange, the browser's event for checkbox toggles, and
                // feeds IsInputValid.
                __builder2.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, __value => _confirmChecked = __value, _confirmChecked));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement(); // input

                __builder2.AddMarkupContent(58, "\n                    ");
                __builder2.AddContent(59, Localizer["EncryptAttachmentDialog.ConfirmCheckbox"]);
                __builder2.CloseElement(); // label

                __builder2.CloseElement(); // div.flex
            }
            else
            {
                __builder2.OpenElement(60, "div");
                __builder2.AddAttribute(61, "class", "mx-auto mt-4 text-center text-sm");
                __builder2.AddContent(62, ResponseMessage);
                __builder2.CloseElement();
            }

            __builder2.CloseElement(); // inner div
        }));

        __builder.AddComponentReferenceCapture(63, __value => _baseDialog = (BaseDialog)__value);
        __builder.CloseComponent();
    }

    /// <summary>
    /// The hint may be empty; for example a password of three spaces is rejected by
    /// IsNullOrWhiteSpace even with the box ticked.
    /// </summary>
    private bool IsInputValid => !string.IsNullOrWhiteSpace(Password) && _confirmChecked;

    /// <summary>
    /// Runs after every render, not just the first, so focus is retried until it succeeds while the
    /// dialog is visible.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_baseDialog?.IsShowing == true && _focusPending)
        {
            try
            {
                await _passwordField.FocusAsync();
                // Cleared only after FocusAsync succeeds, so an exception leaves the retry armed
                // for the next render.
                _focusPending = false;
            }
            catch (InvalidOperationException)
            {
                // The field is not mounted yet; try again on the next render.
            }
        }
    }

    public void Show(Attachment attachment)
    {
        // The attachment is stored before EnsureDialogReady, so it is set even when that check
        // throws.
        _attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));

        EnsureDialogReady();
        ResetState();
        _baseDialog!.Show();
        // Set after showing so the render queued by StateHasChanged sees IsShowing true and
        // focuses the password field in OnAfterRenderAsync.
        _focusPending = true;
        StateHasChanged();
    }

    public void Hide()
    {
        // Clearing state here as well as in Show means a closed dialog keeps no password in its
        // fields.
        ResetState();
        _baseDialog?.Hide();
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            case "Enter":
                // SubmitAsync returns false only after a successful encryption, so Enter closes
                // the dialog on success; invalid input or a failure returns true and leaves it
                // open.
                if (!await SubmitAsync())
                    Hide();
                break;
            case "Escape":
                Hide();
                break;
        }
    }

    private async Task<bool> SubmitAsync()
    {
        // The submit button is disabled while input is invalid, but Enter still reaches here, so
        // this guard stops encryption with an empty password or unticked box.
        if (!IsInputValid) return true;
        return await EncryptAttachmentAsync();
    }

    private async Task<bool> EncryptAttachmentAsync()
    {
        try
        {
            // Throws if Show has not set an attachment; the catch block below turns that into the
            // failure message.
            var absolutePath = await ResolveAttachmentPathAsync();
            Logger.Info(LogMessage.Create("Attempting to encrypt: " + absolutePath));

            // Checked before encrypting so a missing source surfaces as FileNotFoundException with
            // the path in the log.
            if (!File.Exists(absolutePath))
                throw new FileNotFoundException("Attachment path does not exist", absolutePath);

            // The encrypted file sits beside the original with the extension appended, e.g.
            // C:\notes\scan.pdf becomes C:\notes\scan.pdf.brenc.
            var encryptedPath = absolutePath + ".brenc";
            if (!Vault.CreateEncryptedFile(
                    absolutePath,
                    encryptedPath,
                    PasswordHint,
                    Password,
                    1048576) || !File.Exists(encryptedPath))
            {
                throw new InvalidOperationException("Failed to encrypt file: " + absolutePath);
            }

            // The original is deleted only after Vault reported success and the encrypted file was
            // found on disk, so every failure path above leaves it in place.
            File.Delete(absolutePath);
            EncryptedAttachmentCache.ClearDecryptionCache(CoreFilePathResolver, encryptedPath);
            Logger.Info(LogMessage.Create("Successfully encrypted: " + absolutePath));
            // False is the success value; the Enter handler treats it as the signal to hide.
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(
                LogMessage.Create($"Failed to encrypt attachment: {ex}"));
            // Setting the message switches the dialog body to the message view and hides the
            // submit button on the render requested next.
            ResponseMessage = Localizer["EncryptAttachmentDialog.FailedResponseMessage"];
            StateHasChanged();
            // Returning true keeps the dialog open so the user can read the failure message.
            return true;
        }
    }

    /// <summary>
    /// Throws if Show has not supplied an attachment. Welrelio context is disposed when this method
    /// returns, so only the resolved path string is kept.
    /// </summary>
    private async Task<string> ResolveAttachmentPathAsync()
    {
        if (_attachment is null)
            throw new InvalidOperationException("Attachment has not been set—call Show first.");

        // The context is resolved and initialised on each call and disposed when the method
        // returns.
        using var brainContext = DependencyResolver.Resolve<BrainContext>();
        await brainContext.InitAsync(
            ClientInfo.ClientId,
            ActionBrain,
            VulcanConfiguration.PastedNotesImagesDirectory,
            false);

        // The resolver is built from this context's access context, so the path depends on the
        // brain selected by ActionBrain and the client id.
        return InteractionManager.ServiceProvider
            .GetRequiredService<IBrainFilePathResolverFactory>()
            .CreateWithAccessContext(brainContext.Brain.AccessContext)
            .ResolveFullAttachmentLocation(_attachment);
    }

    /// <summary>
    /// Clears every form field plus the failure message, which also returns the dialog body to the
    /// form view.
    /// </summary>
    private void ResetState()
    {
        PasswordHint = string.Empty;
        Password = string.Empty;
        ResponseMessage = string.Empty;
        _confirmChecked = false;
        _showPassword = false;
    }

    /// <summary>
    /// Called from the eye button; the re-render after the click swaps the input type and the icon.
    /// </summary>
    private void TogglePasswordVisibility() => _showPassword = !_showPassword;

    /// <summary>
    /// Fails fast when Show is called before the first render has captured the BaseDialog
    /// reference.
    /// </summary>
    private void EnsureDialogReady()
    {
        if (_baseDialog is null)
            throw new InvalidOperationException("Dialog reference has not been captured yet.");
    }
}
