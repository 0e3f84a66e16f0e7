using Android.App;
using Android.Content;
using Android.Content.PM;

namespace Deku.Platforms.Android;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    /// <summary>Hands the result of a "create document" request back to CreateDocumentSaver.</summary>
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        if (!CreateDocumentSaver.HandleActivityResult(requestCode, resultCode, data))
            base.OnActivityResult(requestCode, resultCode, data);
    }
}
