/*
 * Reads the third-party notices text, embedded in the assembly that holds VulcanCommandManager,
 * once during component initialization and shows it in a dialog on request. A missing resource or
 * a read failure puts an error text in the same field instead of throwing.
 */
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Commands;

namespace VulcanShared.Controls.Dialogs;

public partial class ThirdPartyNoticesDialog : VenusComponentBase
{
    [Inject]
    private ILocalizer Localizer { get; set; }

    private BaseDialog _baseDialog;
    private string _thirdPartyNoticesText;

    protected override async Task InitializeAsync()
    {
        await LoadThirdPartyNoticesAsync();
    }

    private async Task LoadThirdPartyNoticesAsync()
    {
        try
        {
            // Load the embedded text file
            using Stream stream = typeof(VulcanCommandManager).Assembly.GetManifestResourceStream("VulcanShared.Resources.ThirdPartyNotices.txt");
            // GetManifestResourceStream returns null when no resource has that name.
            if (stream != null)
            {
                using StreamReader reader = new(stream);
                _thirdPartyNoticesText = await reader.ReadToEndAsync();
            }
            else
            {
                _thirdPartyNoticesText = "Error: Could not find the embedded resource.";
            }
        }
        catch (Exception ex)
        {
            _thirdPartyNoticesText = $"Error loading resource: {ex.Message}";
        }
    }

    public void Show()
    {
        // Because of the null-conditional call, Show does nothing if the dialog reference has not
        // been set yet.
        _baseDialog?.Show();
    }
}
