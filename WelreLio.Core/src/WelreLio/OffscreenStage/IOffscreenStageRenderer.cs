using System.IO;
using System.Threading.Tasks;

namespace WelreLio.OffscreenStage
{
    /// <summary>
    /// Renders a stage into a stream, as WebP when useWebp is true.
    /// </summary>
    public interface IOffscreenStageRenderer
    {
        Task RenderToStreamAsync(Stream stream, bool useWebp);
    }
}
