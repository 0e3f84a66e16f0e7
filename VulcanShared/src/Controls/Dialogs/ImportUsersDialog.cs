/*
 * Lets an account with admin rights upload one CSV file and queue it as a user import, while
 * anyone else sees only a localized notice. Initialize copies the configured upload temp directory
 * into the field that the upload control receives as its target. When the upload finishes,
 * HandleUploadsCompletedAsync copies the file into a "UserImport" temp folder, queues the import
 * and closes the dialog. ShowAsync and the handler both go through the BaseDialog reference
 * captured during rendering, so they rely on the component having rendered once.
 */
using WelreLio.Sys;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using Venus;
using Venus.Controls;
using VulcanShared.Model;
using Venus.Controls.Dialogs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace VulcanShared.Controls.Dialogs;

public class ImportUsersDialog : VenusComponentBase
{
    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it stays null until the first render and
    /// ShowAsync would throw if called before then.
    /// </summary>
    BaseDialog _baseDialog;
    string _uploadPath;

    [Inject] VulcanConfiguration VulcanConfiguration { get; set; }
    [Inject] Importer Importer { get; set; }
    [Inject] CoreFilePathResolver CoreFilePathResolver { get; set; }
    [Inject] IAllowProProvider AllowProProvider { get; set; }
    [Inject] ILocalizer Localizer { get; set; }
    [Inject] VulcanClientInfo ClientInfo { get; set; }

    /// <summary>
    /// Passed as FileTypeExtensions, so the upload control only offers .csv files.
    /// </summary>
    string[] _fileTypes = [".csv"];
    bool _isSubmitDisabled = true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(0);
        __builder.AddComponentParameter(1, "Title", (object)Localizer["ImportUsersDialog.Title"]);
        __builder.AddComponentParameter(2, "ShowCancelButton", (object)true);
        // No submit button is shown: the import starts as soon as the upload completes, and Cancel
        // is the only other way out.
        __builder.AddComponentParameter(3, "ShowSubmitButton", (object)false);
        __builder.AddComponentParameter(4, "Settings", (object)new Venus.Controls.Dialogs.BaseDialog.DialogSettings
        {
            IsFullPageWidthWhenNarrow = true,
            IsDraggable = true,
        });
        __builder.AddAttribute(5, "ChildContent", (RenderFragment)((__builder2) => {
        // A missing account is treated like a non-admin account. In that branch the upload control
        // is never rendered, so HandleUploadsCompletedAsync cannot run.
        if ((ClientInfo.Account is null || !(AllowProProvider.GetAllowAdmin(ClientInfo.Account.UserId))))
        {
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "mb-6");
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class");
            __builder2.AddContent(10, Localizer["ImportUsersDialog.AdminstratorsOnly"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        else
        {
            __builder2.OpenElement(11, "div");
            __builder2.AddContent(12, Localizer["ImportUsersDialog.Description"]);
            __builder2.CloseElement();
            __builder2.OpenComponent<Venus.Controls.FileUploadControl>(13);
            __builder2.AddComponentParameter(14, "UploadPath", (object)_uploadPath);
            // Re-renders the dialog when an upload starts, so the control's progress state is
            // drawn.
            __builder2.AddComponentParameter(15, "UploadsStarted", (object)(Action)StateHasChanged);
            __builder2.AddComponentParameter(16, "UploadsCompletedAsync", (object)(Func<List<string>, bool, Task>)HandleUploadsCompletedAsync);
            // Single-file mode is why the completion handler reads only the first path.
            __builder2.AddComponentParameter(17, "AllowMultiple", (object)false);
            __builder2.AddComponentParameter(18, "DisableDragDrop", (object)false);
            __builder2.AddComponentParameter(19, "FileTypeExtensions", (object)_fileTypes);
            __builder2.CloseComponent();
        }
        }));
        __builder.AddComponentReferenceCapture(20, (__value) => {
        _baseDialog = (Venus.Controls.Dialogs.BaseDialog)__value;
        });
        __builder.CloseComponent();
    }

    protected override void Initialize()
    {
        _uploadPath = VulcanConfiguration.UploadTempDirectory;
    }

    public Task ShowAsync()
    {
        _baseDialog.Show();
        return Task.CompletedTask;
    }

    Task HandleUploadsCompletedAsync(List<string> paths, bool isFolderUpload)
    {
        // Only the first path is used, matching the single-file upload setting.
        string path = paths[0];

        if (!string.IsNullOrEmpty(path))
        {
            // Resolves a fixed "UserImport" temp folder. CreateDirectory does nothing if the
            // folder already exists.
            string filePath = CoreFilePathResolver.ResolveTempFilePath("UserImport");

            Directory.CreateDirectory(filePath);

            // Keeps the uploaded file name, so an upload at ".../users.csv" becomes "<UserImport
            // folder>/users.csv". File.Copy without the overwrite flag throws IOException if that
            // name is already there.
            var filePathFixed = Path.Combine(filePath, Path.GetFileName(path));

            System.IO.File.Copy(path, filePathFixed);

            List<string> importFilePaths = [filePathFixed];

            // The importer receives the copied path, not the upload path, along with the client
            // and user ids from ClientInfo.
            Importer.QueueImports(ClientInfo.ClientId, ClientInfo.UserId, ImportType.UsersCsv, null, null, importFilePaths, Localizer);
        }

        // Runs whether or not a path was present, so an empty path simply closes the dialog.
        _baseDialog.Hide();
        return Task.CompletedTask;
    }
}
