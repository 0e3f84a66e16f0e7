/*
 * Renders a StageImageMaker offscreen at a given pixel size and writes the result to a new
 * temporary file, returning its path.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Graphics;

namespace WelreLio.OffscreenStage
{
    public class StageDiskImageGenerator
    {
        readonly CoreFilePathResolver coreFilePathResolver;
        readonly IGraphicsManager graphicsManager;

        public StageDiskImageGenerator(IGraphicsManager graphicsManager, CoreFilePathResolver coreFilePathResolver)
        {
            this.coreFilePathResolver = coreFilePathResolver;
            this.graphicsManager = graphicsManager;
        }

        /// <summary>
        /// The layout is rebuilt after the renderer is created and before rendering. Nothing here
        /// deletes the returned file.
        /// </summary>
        public async Task<string> GetOnDiskIconFromTextAsync(StageImageMaker maker, string extWithDot, int width, int height)
        {
            var offscreenStage = graphicsManager.CreateOffscreenStageRenderer(maker, width, height);
            await maker.RelayoutAsync();
            // The extension, dot included, is appended to a fresh temp path. FileMode.CreateNew
            // throws IOException if that file already exists.
            var path = coreFilePathResolver.GetTempFilePath() + extWithDot;

            await using (var fs = new System.IO.FileStream(path, System.IO.FileMode.CreateNew))
            {
                // The WebP flag is set only when the extension is exactly ".webp", compared
                // case-sensitively; any other extension passes false.
                await offscreenStage.RenderToStreamAsync(fs, extWithDot == ".webp");
            }

            return path;
        }
    }
}
