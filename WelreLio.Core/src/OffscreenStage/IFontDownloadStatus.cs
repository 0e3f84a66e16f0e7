/*
 * Returns a task for any pending download of the named font family.
 */
using System.Threading.Tasks;
using WelreLio.Core.Model;

namespace WelreLio.Core.OffscreenStage;

public interface IFontDownloadStatus
{
    Task GetPendingDownloadAsync(string fontFamily);
}
