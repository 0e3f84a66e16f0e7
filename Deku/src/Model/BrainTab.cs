/*
 * Holds the state of one tab, which shows either a single brain or the brains list, with a partial
 * Update that changes only the values it is given.
 */
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace Deku.Model
{
    public class BrainTab : Deku.Services.IBrainTab
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public Guid BrainId { get; set; }

        public string BrainIconSrc { get; set; }

        public string BrainName { get; set; }
        public bool IsRemoteBrain { get; set; }

        /// <summary>
        /// Computed on each read from BrainId and UserId, so it follows any change made through
        /// Update.
        /// </summary>
        public bool IsBrainBox => UserMetaBrainHelper.IsUserMetaBrainId(BrainId, UserId);

        /// <summary>
        /// A tab with no brain set, meaning Guid.Empty, is the brains list page rather than a
        /// brain.
        /// </summary>
        public bool IsBrainsListPageTab { get => BrainId == Guid.Empty; }

        public string CustomRoute { get; set; }

        public TabState TabState { get; init; }

        public bool IsPhoneContentView { get; set; }

        /// <summary>
        /// A null argument means "leave unchanged", so Update cannot clear a string back to null;
        /// for example, Update(brainName: "X") changes only BrainName.
        /// </summary>
        public void Update(Guid? brainId = null, string brainIconSrc = null, string brainName = null, bool? isRemoteBrain = null, string customRoute = null)
        {
            if (brainId != null)
                BrainId = brainId.Value;
            if (brainIconSrc != null)
                BrainIconSrc = brainIconSrc;
            if (brainName != null)
                BrainName = brainName;
            if (isRemoteBrain != null)
                IsRemoteBrain = isRemoteBrain.Value;
            if (customRoute != null)
                CustomRoute = customRoute;
        }
    }
}
