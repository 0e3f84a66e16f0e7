using Deku.Services.Deployment;

namespace Deku.Deployment
{
    /// <summary>
    /// A no-op impl of our update logic that disables the in-app platform update behavior.
    /// </summary>
    public class NoOpPlatformUpdateLogic : IPlatformUpdateLogic
    {
        /// <summary>
        /// An empty path means there is no local update file.
        /// </summary>
        public string GetLocalUpdateFilePath(Version version)
        {
            return string.Empty;
        }

        /// <summary>
        /// Always reports the update as not applied, whatever installSilently is.
        /// </summary>
        public Task<bool> ApplyUpdateAsync(Version version, bool installSilently = false)
        {
            return Task.FromResult(false);
        }
    }
}
