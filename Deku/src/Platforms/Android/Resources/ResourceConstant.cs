// Stands in for the resource designer assembly (_Microsoft.Android.Resource.Designer) that the
// Android build generates from Platforms/Android/Resources; this build is for net10.0, so the ids of
// the resources the code names are written here.
namespace _Microsoft.Android.Resource.Designer;

public partial class ResourceConstant
{
    public partial class Drawable
    {
        public const int notification_icon = 0x7F080000;
    }
}
