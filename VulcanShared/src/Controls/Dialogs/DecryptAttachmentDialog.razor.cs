/*
 * Shows a password dialog that decrypts an encrypted attachment file, either to a separate path
 * for previewing or in place with the encrypted file removed, and hands the resulting path back to
 * an awaiting caller. A caller awaits ShowForPreviewAsync or ShowForPermanentAsync. These resolve
 * the attachment's full path through a freshly initialised BrainContext, load the password hint,
 * show the BaseDialog and wait on a TaskCompletionSource. Submit, by button or Enter key, runs the
 * Vault decryption: success completes that task with the decrypted path and closes the dialog,
 * while a wrong password or other failure leaves it open with a message. Cancel or Escape
 * completes the task with null. The markup is built by hand in BuildRenderTree and
 * BuildDialogContent from the fields those methods change.
 */
#nullable enable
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
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public class DecryptAttachmentDialog : ComponentBase
{
    /// <summary>
    /// Brain passed to BrainContext.InitAsync each time the attachment path is resolved, so it must
    /// be set before either Show method is called.
    /// </summary>
    [Parameter]
    public ExtendedBrainInfo ActionBrain { get; set; } = null!;

    [Inject]
    private CoreFilePathResolver CoreFilePathResolver { get; set; } = null!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Inject]
    private IDependencyResolver DependencyResolver { get; set; } = null!;

    [Inject]
    private VulcanConfiguration VulcanConfiguration { get; set; } = null!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Inject]
    private ILocalizer Localizer { get; set; } = null!;


    private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.DecryptAttachmentDialog");

    // Dialog state
    private Attachment? _attachment;
    private string Password { get; set; } = string.Empty;
    private string StatusMessage { get; set; } = string.Empty;
    private string ResponseMessage { get; set; } = string.Empty;
    private string _passwordHint = string.Empty;
    private BaseDialog? _baseDialog;
    private bool _focusPending = true;
    private ElementReference _passwordField;
    private bool _previewMode = true;
    private bool _showPassword;
    private bool _ackChecked;

    // The preview warning has to be acknowledged at most once per session: once the box has been
    // ticked and a preview decryption succeeds, the checkbox is no longer shown or required.
    private static bool _acknowledgedThisSession;
    /// <summary>
    /// Filled only by a successful decryption and handed to the awaiting caller by
    /// HandleSubmitAsync.
    /// </summary>
    private string? _resultPath;
    /// <summary>
    /// Completed with the decrypted path on success or with null by Hide; ResetState sets it to
    /// null.
    /// </summary>
    private TaskCompletionSource<string?>? _completionSource;

    /// <summary>
    /// In permanent mode only a non-blank password is needed. In preview mode the warning must also
    /// be acknowledged, this session or by the checkbox now: for example, password "x" with the box
    /// unticked and no earlier acknowledgement gives false and disables submit.
    /// </summary>
    private bool IsInputValid =>
        !string.IsNullOrWhiteSpace(Password)
        && (!_previewMode || _acknowledgedThisSession || _ackChecked);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", Localizer["DecryptAttachmentDialog.Title"]);
        // The submit label switches between plain and permanent decryption to match the mode
        // chosen by the Show method.
        builder.AddComponentParameter(2, "CustomSubmitButtonLabel", _previewMode
            ? Localizer["DecryptAttachmentDialog.Decrypt"]
            : Localizer["DecryptAttachmentDialog.DecryptPermanently"]);
        // Recomputed on every render, and the password input re-renders on each keystroke, so the
        // button enables as soon as the input becomes valid.
        builder.AddComponentParameter(3, "DisableSubmitButton", !IsInputValid);
        // Once a failure sets ResponseMessage the submit button is hidden, leaving only cancel.
        builder.AddComponentParameter(4, "ShowSubmitButton", string.IsNullOrWhiteSpace(ResponseMessage));
        builder.AddComponentParameter(5, "ShowCancelButton", true);
        builder.AddComponentParameter(6, "OnSubmitAsync", new Func<Task<bool>>(HandleSubmitAsync));
        builder.AddComponentParameter(7, "OnCancel", new Action(Hide));
        builder.AddComponentParameter(8, "Settings", new BaseDialog.DialogSettings
        {
            IsDraggable = true,
            IsFullPageWidthWhenNarrow = true
        });
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildDialogContent);
        // The captured reference is what EnsureDialogReady checks, so the Show methods only work
        // after this component has rendered once.
        builder.AddComponentReferenceCapture(80, component => _baseDialog = (BaseDialog)component);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "max-w-[450px]");

        // A non-empty ResponseMessage, set only when decryption throws, replaces the whole form
        // with that message until the next Show call resets it.
        if (string.IsNullOrEmpty(ResponseMessage))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex-grow text-center text-sm py-2");
            // Cast to MarkupString, so the localised description is inserted as HTML rather than
            // escaped text.
            builder.AddContent(14, (MarkupString)Localizer[_previewMode
                ? "DecryptAttachmentDialog.Description"
                : "DecryptAttachmentDialog.PermanentDescription"]);
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "flex flex-col p-2 gap-4");

            // Password field with visibility toggle
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "relative");

            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "class", "text-input w-full pr-9");
            // Switching the input type between text and password is all the visibility toggle
            // does; the value itself is unchanged.
            builder.AddAttribute(21, "type", _showPassword ? "text" : "password");
            builder.AddAttribute(22, "placeholder", Localizer["DecryptAttachmentDialog.PasswordFieldPlaceholder"]);
            builder.AddAttribute(23, "spellcheck", "false");
            builder.AddAttribute(24, "autocapitalize", "false");
            builder.AddAttribute(25, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandlePasswordKeyDownAsync));
            builder.AddAttribute(26, "value", BindConverter.FormatValue(Password));
            // Binds on oninput rather than onchange, so Password and IsInputValid follow every
            // keystroke instead of waiting for the field to lose focus.
            builder.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this, value => Password = value!, Password));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(28, element => _passwordField = element);
            builder.CloseElement();

            builder.AddMarkupContent(29, "\n");

            var toggleLabel = _showPassword
                ? Localizer["DecryptAttachmentDialog.HidePassword"]
                : Localizer["DecryptAttachmentDialog.ShowPassword"];

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "absolute inset-y-0 right-0 flex items-center px-2.5 text-vapp-text-dim hover:text-vapp-text-primary");
            builder.AddAttribute(33, "title", toggleLabel);
            builder.AddAttribute(34, "aria-label", toggleLabel);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePasswordVisibility));
            builder.OpenElement(36, "i");
            builder.AddAttribute(37, "class", "fa-solid " + (_showPassword ? "fa-eye-slash" : "fa-eye"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(38, "\n");

            // Password hint
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "bg-vapp-elevated-3 rounded-lg border border-vapp-border-subtle px-3 py-1.5");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "text-vapp-text-primary/50 text-xs");
            builder.AddContent(43, Localizer["DecryptAttachmentDialog.Hint"]);
            builder.CloseElement();

            // A blank hint shows the localised placeholder text in italics instead of an empty
            // box.
            if (!string.IsNullOrWhiteSpace(_passwordHint))
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "text-vapp-text-primary/90 text-sm whitespace-pre-wrap");
                builder.AddContent(46, _passwordHint);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "text-vapp-text-primary/50 text-sm italic");
                builder.AddContent(49, Localizer["DecryptAttachmentDialog.PasswordHintFieldPlaceholder"]);
                builder.CloseElement();
            }

            builder.CloseElement();

            if (_previewMode)
            {
                // Preview warning
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "flex items-start gap-2 rounded-lg border-2 border-vapp-accent-warning bg-vapp-accent-warning/15 px-3 py-2");
                builder.AddMarkupContent(52, "<i class=\"fa-solid fa-triangle-exclamation text-vapp-accent-warning mt-0.5\"></i>\n");
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "flex flex-col gap-0.5");
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "text-vapp-text-primary text-sm font-semibold");
                builder.AddContent(57, Localizer["DecryptAttachmentDialog.PreviewWarningTitle"]);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n");
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "text-vapp-text-primary/90 text-sm");
                builder.AddContent(61, Localizer["DecryptAttachmentDialog.PreviewWarning"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Once a preview decryption has succeeded with the box ticked, the static flag
                // hides the checkbox for every later preview.
                if (!_acknowledgedThisSession)
                {
                    builder.OpenElement(62, "label");
                    builder.AddAttribute(63, "class", "radio-check-label gap-4");
                    builder.OpenElement(64, "input");
                    builder.AddAttribute(65, "type", "checkbox");
                    builder.AddAttribute(66, "class", "checkbox");
                    builder.AddAttribute(67, "checked", BindConverter.FormatValue(_ackChecked));
                    builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, value => _ackChecked = value, _ackChecked));
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddMarkupContent(69, "\n");
                    builder.AddContent(70, Localizer["DecryptAttachmentDialog.PreviewWarningAck"]);
                    builder.CloseElement();
                }

                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "text-vapp-text-primary/60 text-xs");
                builder.AddContent(73, Localizer["DecryptAttachmentDialog.PreviewCleanupHint"]);
                builder.CloseElement();
            }

            // StatusMessage holds recoverable errors such as a wrong password; it is only cleared
            // by ResetState, so it stays visible across retries in the same dialog.
            if (!string.IsNullOrEmpty(StatusMessage))
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "text-vapp-accent-danger text-center");
                builder.AddContent(76, StatusMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "mx-auto mt-4 text-center text-sm");
            builder.AddContent(79, ResponseMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs after every render; firstRender is not used because the field can only be focused after
    /// a Show call has made the dialog visible, which may be many renders later.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Automatically focus password field when the dialog opens
        if (_baseDialog?.IsShowing == true && _focusPending)
        {
            try
            {
                await _passwordField.FocusAsync();
                _focusPending = false;
            }
            catch (InvalidOperationException)
            {
                // Element not rendered yet; will retry next render
            }
        }
    }

    /// <summary>
    /// Preview mode: the caller just needs the path to open. The encrypted source is never deleted
    /// in this mode and the decrypted file is placed at a temporary path.
    /// </summary>
    public Task<string?> ShowForPreviewAsync(Attachment attachment) =>
        ShowInternalAsync(attachment, previewMode: true);

    /// <summary>
    /// Permanent mode: strips the encrypted file's extension in place, deleting the encrypted file.
    /// </summary>
    public Task<string?> ShowForPermanentAsync(Attachment attachment) =>
        ShowInternalAsync(attachment, previewMode: false);

    private async Task<string?> ShowInternalAsync(Attachment attachment, bool previewMode)
    {
        // The mode and the attachment are stored before anything else because the path resolution
        // in LoadPasswordHintAsync reads _attachment.
        _attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
        EnsureDialogReady();

        _previewMode = previewMode;
        // ResetState clears _completionSource, so the new completion source has to be created
        // after this call or it would be dropped.
        ResetState();

        _completionSource = new TaskCompletionSource<string?>();

        // If the attachment file does not exist, the FileNotFoundException propagates to the
        // caller of the Show method and the dialog is never shown.
        await LoadPasswordHintAsync();

        _baseDialog!.Show();
        // Set after Show so the render triggered next finds the dialog showing and focuses the
        // password field.
        _focusPending = true;
        await InvokeAsync(StateHasChanged);

        // Wait until user presses a button on dialog to hide it
        return await _completionSource.Task;
    }

    public void Hide()
    {
        // Taken before ResetState because ResetState nulls the field; TrySetResult does not throw
        // if the task was already completed.
        var completionSource = _completionSource;
        ResetState();
        completionSource?.TrySetResult(null);
        _baseDialog?.Hide();
    }

    private void TogglePasswordVisibility()
    {
        _showPassword = !_showPassword;
    }

    private async Task HandlePasswordKeyDownAsync(KeyboardEventArgs args)
    {
        // Enter calls HandleSubmitAsync directly and ignores its result; with invalid input this
        // does nothing and the dialog stays open.
        switch (args.Key)
        {
            case "Enter":
                await HandleSubmitAsync();
                break;

            case "Escape":
                Hide();
                break;
        }
    }

    /// <summary>
    /// Called when Submit button is pressed on dialog.
    /// </summary>
    private async Task<bool> HandleSubmitAsync()
    {
        if (!IsInputValid)
        {
            // Form was submitted with empty inputs - keep dialog open
            return true;
        }

        // Hide dialog if and only if action succeeds
        if (!await DecryptAttachmentAsync())
        {
            // The acknowledgement is remembered only when a preview decryption actually succeeded,
            // so ticking the box and entering a wrong password does not count.
            if (_previewMode && _ackChecked)
            {
                _acknowledgedThisSession = true;
            }

            _completionSource?.TrySetResult(_resultPath);
            _baseDialog?.Hide();
            return false;
        }

        return true;
    }

    private async Task LoadPasswordHintAsync()
    {
        // The path is resolved again for each use; the same resolution runs later in
        // DecryptAttachmentAsync.
        var attachmentPath = await ResolveAttachmentPathAsync();

        Logger.Info($"Loading hint for: {attachmentPath}");

        if (!File.Exists(attachmentPath))
        {
            throw new FileNotFoundException("Attachment path does not exist", attachmentPath);
        }

        // Whatever text Vault.GetMessage returns for the encrypted file is shown as the password
        // hint.
        _passwordHint = Vault.GetMessage(attachmentPath);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns false on success and true on any failure, the reverse of the usual convention.
    /// Recognised Vault failures set StatusMessage and keep the form, while an exception sets
    /// ResponseMessage and replaces it.
    /// </summary>
    private async Task<bool> DecryptAttachmentAsync()
    {
        try
        {
            var encryptedPath = await ResolveAttachmentPathAsync();

            // In permanent mode the last extension is removed in the same folder: for example,
            // C:\docs\report.pdf.enc becomes C:\docs\report.pdf.
            var targetPath = _previewMode
                ? EncryptedAttachmentCache.GetDecryptedTempPath(CoreFilePathResolver, encryptedPath)
                : Path.ChangeExtension(encryptedPath, null);

            // An empty target is turned into an exception so it takes the logged failure path
            // below instead of reaching Vault.
            if (string.IsNullOrEmpty(targetPath))
            {
                throw new InvalidOperationException("Could not resolve a decryption target for: " + encryptedPath);
            }

            var targetDir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(targetDir))
            {
                // Creates any missing folders on the way to the target, which the temporary
                // preview location may need; it does nothing if the folder already exists.
                Directory.CreateDirectory(targetDir);
            }

            // Password is passed as typed, with no trimming, although validity only checks that it
            // is not blank.
            switch (Vault.CreateDecryptedFile(encryptedPath, targetPath, Password))
            {
                case Vault.DecryptStatus.Success:
                    // Verify the target actually exists before we consider the decryption successful
                    // (e.g. disk full, AV interference).
                    if (File.Exists(targetPath))
                    {
                        if (!_previewMode)
                        {
                            // Permanent mode: remove the encrypted source now that the plaintext is
                            // on disk. Preview mode leaves the encrypted file alone.
                            File.Delete(encryptedPath);
                        }

                        _resultPath = targetPath;

                        return false; // Success.
                    }
                    // CreateDecryptedFile returned Success but no target got written.
                    StatusMessage = Localizer["DecryptAttachmentDialog.UnknownError"];
                    // Breaking out of the switch leads to the re-render and a return of true, so
                    // the dialog stays open showing the message.
                    break;

                case Vault.DecryptStatus.UnsupportedVersion:
                    StatusMessage = Localizer["DecryptAttachmentDialog.UnsupportedEncryptionVersion"];
                    break;

                case Vault.DecryptStatus.WrongPassword:
                    StatusMessage = Localizer["DecryptAttachmentDialog.IncorrectPassword"];
                    break;

                default:
                    StatusMessage = Localizer["DecryptAttachmentDialog.UnknownError"];
                    break;
            }
        }
        catch (Exception e)
        {
            // Any exception, including a failure in path resolution or file access, is logged and
            // shown as a generic failure response.
            Logger.Error("Failed to decrypt attachment: " + e);
            ResponseMessage = Localizer["DecryptAttachmentDialog.FailedResponseMessage"];
        }

        await InvokeAsync(StateHasChanged);
        return true;
    }

    private async Task<string> ResolveAttachmentPathAsync()
    {
        if (_attachment == null)
        {
            throw new InvalidOperationException("Attachment has not been set—call ShowForPreviewAsync/ShowForPermanentAsync first.");
        }

        // Disposed at the end of this method, so each path resolution initialises and releases its
        // own brain context.
        using var brainContext = DependencyResolver.Resolve<BrainContext>();
        await brainContext.InitAsync(ClientInfo.ClientId, ActionBrain, VulcanConfiguration.PastedNotesImagesDirectory, false);
        // The resolver is created from the brain's access context so that the attachment location
        // is resolved for that brain.
        var pathResolver = InteractionManager.ServiceProvider.GetRequiredService<IBrainFilePathResolverFactory>()
            .CreateWithAccessContext(brainContext.Brain.AccessContext);
        return pathResolver.ResolveFullAttachmentLocation(_attachment!);
    }

    private void EnsureDialogReady()
    {
        if (_baseDialog == null)
        {
            throw new InvalidOperationException("Dialog reference has not been captured yet.");
        }
    }

    /// <summary>
    /// _previewMode and _attachment are left untouched here; callers set them separately.
    /// </summary>
    private void ResetState()
    {
        Password = string.Empty;
        StatusMessage = string.Empty;
        ResponseMessage = string.Empty;
        _passwordHint = string.Empty;
        _resultPath = null;
        _ackChecked = false;
        _showPassword = false;
        _completionSource = null;
    }
}
