// Stand-in for the phone's device services (see DeviceStandIn.cs): plain implementations on this
// machine. No other apps, camera or gallery are here, so launching, sharing and picking do nothing
// (a picker returns nothing, as when the user cancels). The mail app is a drafts folder: each
// message composed is written, with its attachments, as an .eml file to the folder MAIL_FOLDER
// names, else "Mail" under the local application data folder.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Deku.DeviceStandIn;

/// <summary>App data under the user's local application data folder; package files beside the program.</summary>
internal sealed class StandInFileSystem : IFileSystem
{
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create)).FullName;
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>Preferences kept in one JSON file, one object per shared name.</summary>
internal sealed class FilePreferences(string path) : IPreferences
{
    private readonly object _lock = new();

    private JsonObject Load() => File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new() : new();
    private static string Group(string? sharedName) => sharedName ?? "";

    private void Change(string? sharedName, Action<JsonObject> change)
    {
        lock (_lock)
        {
            var all = Load();
            if (all[Group(sharedName)] is not JsonObject group) all[Group(sharedName)] = group = new JsonObject();
            change(group);
            File.WriteAllText(path, all.ToJsonString());
        }
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_lock) return Load()[Group(sharedName)]?[key] != null;
    }

    public void Remove(string key, string? sharedName = null) => Change(sharedName, g => g.Remove(key));
    public void Clear(string? sharedName = null) => Change(sharedName, g => g.Clear());
    public void Set<T>(string key, T value, string? sharedName = null) => Change(sharedName, g => g[key] = JsonSerializer.SerializeToNode(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_lock)
        {
            var node = Load()[Group(sharedName)]?[key];
            return node == null ? defaultValue : node.Deserialize<T>()!;
        }
    }
}

internal sealed class StandInAppInfo : IAppInfo
{
    private static readonly System.Reflection.AssemblyName Entry = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(StandInAppInfo).Assembly).GetName();
    public string PackageName => "com.deku.app";
    public string Name => "Deku";
    public string VersionString => Version.ToString();
    public Version Version => Entry.Version ?? new Version(1, 0);
    public string BuildString => Version.Build.ToString();
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal sealed class StandInDeviceInfo : IDeviceInfo
{
    public string Model => "Stand-in";
    public string Manufacturer => "Stand-in";
    public string Name => Environment.MachineName;
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

internal sealed class StandInDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; } = new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

internal sealed class NoAppLauncher : ILauncher, IBrowser
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(false);
    public Task<bool> OpenAsync(Uri uri) => Task.FromResult(false);
    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
    public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(false);
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Task.FromResult(false);
}

internal sealed class MemoryClipboard : IClipboard
{
    private string? _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task<string?> GetTextAsync() => Task.FromResult(_text);
    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

internal sealed class NoShare : IShare
{
    public Task RequestAsync(ShareTextRequest request) => Task.CompletedTask;
    public Task RequestAsync(ShareFileRequest request) => Task.CompletedTask;
    public Task RequestAsync(ShareMultipleFilesRequest request) => Task.CompletedTask;
}

/// <summary>The mail app: writes each composed message to the drafts folder as an .eml file.</summary>
internal sealed class DraftsFolderEmail : IEmail
{
    public bool IsComposeSupported => true;

    public Task ComposeAsync(EmailMessage? message)
    {
        message ??= new EmailMessage();
        var folder = Directory.CreateDirectory(Environment.GetEnvironmentVariable("MAIL_FOLDER")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mail")).FullName;
        using var mail = new System.Net.Mail.MailMessage("device@localhost", "device@localhost")
        {
            Subject = message.Subject, Body = message.Body, IsBodyHtml = message.BodyFormat == EmailBodyFormat.Html,
        };
        mail.To.Clear();
        message.To?.ForEach(mail.To.Add);
        message.Cc?.ForEach(mail.CC.Add);
        message.Bcc?.ForEach(mail.Bcc.Add);
        message.Attachments?.ForEach(a => mail.Attachments.Add(new System.Net.Mail.Attachment(
            new MemoryStream(File.ReadAllBytes(a.FullPath)), Path.GetFileName(a.FullPath))));
        // Written in a subfolder first, so that a message shows in the folder only once whole.
        var composing = Directory.CreateDirectory(Path.Combine(folder, ".composing")).FullName;
        using var drafts = new System.Net.Mail.SmtpClient
        {
            DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = composing,
        };
        drafts.Send(mail);
        foreach (var file in Directory.GetFiles(composing))
            File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
        return Task.CompletedTask;
    }
}

internal sealed class NoHaptics : IHapticFeedback
{
    public bool IsSupported => false;
    public void Perform(HapticFeedbackType type) { }
}

internal sealed class NoFilePicker : IFilePicker, Microsoft.Maui.Media.IMediaPicker
{
    public bool IsCaptureSupported => false;
    public Task<FileResult?> PickPhotoAsync(Microsoft.Maui.Media.MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickPhotosAsync(Microsoft.Maui.Media.MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CapturePhotoAsync(Microsoft.Maui.Media.MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<FileResult?> PickVideoAsync(Microsoft.Maui.Media.MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(Microsoft.Maui.Media.MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(Microsoft.Maui.Media.MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);

    public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) => Task.FromResult(Enumerable.Empty<FileResult?>());
}
