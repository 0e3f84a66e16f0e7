using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Attachment = WelreLio.Core.Model.Attachment;

namespace WelreLio.Client.AI.Tooling
{
    /// <summary>
    /// Interface for providing Brain Box functionality to AI tools.
    /// Implementations should delegate to the application's DataStorePool and FileSystemEventProcessor.
    /// </summary>
    public interface IBrainBoxProvider
    {
        /// <summary>
        /// Gets Brain Box items for a user.
        /// </summary>
        Task<IReadOnlyList<Attachment>> GetBrainBoxItemsAsync(Guid userId, int limit = 50);

        /// <summary>
        /// Gets a specific Brain Box item by ID.
        /// </summary>
        Task<Attachment?> GetBrainBoxItemAsync(Guid userId, Guid itemId);

        /// <summary>
        /// Removes an item from welreLio Box.
        /// </summary>
        Task<bool> RemoveBrainBoxItemAsync(Guid userId, Guid itemId);

        /// <summary>
        /// Gets the full file path for a Brain Box item.
        /// </summary>
        Task<string?> GetBrainBoxItemFilePathAsync(Guid userId, Attachment attachment);

        /// <summary>
        /// Attaches a Brain Box item to a thought in a specified brain, optionally removing it from Brain Box.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="brainBoxItemId">WelreLio Box item ID to attach.</param>
        /// <param name="targetContext">The target brain context (may be same or different from thought's brain).</param>
        /// <param name="thoughtId">The thought ID to attach to.</param>
        /// <param name="removeFromBrainBox">Whether to remove from Brain Box after copying.</param>
        /// <returns>Attachment result with the new attachment's info.</returns>
        Task<BrainBoxAttachResult> AttachBrainBoxItemToThoughtAsync(
            Guid userId,
            Guid brainBoxItemId,
            BrainContext targetContext,
            Guid thoughtId,
            bool removeFromBrainBox = true);
    }
}
