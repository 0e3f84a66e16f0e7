using WelreLio.Core.Model;

namespace WelreLio.Core
{
    /// <summary>
    /// Event args for the brains list updated event handler.
    /// </summary>
    public class UpdatedBrainsListEventArgs
    {
        /// <summary>
        /// Id of the user who's list has been updated.
        /// </summary>
        public Guid UserId { get; private set; }

        /// <summary>
        /// Id of brain. Can be an existing or a new brain.
        /// </summary>
        public Guid BrainId { get; private set; }

        /// <summary>
        /// If this brain was deleted.
        /// </summary>
        public bool IsDeleted => ChangeType == BrainChangeType.Deleted;

        /// <summary>
        /// If welrelio is currently being deleted.
        /// </summary>
        public bool IsDeleting => State == BrainState.Deleting;

        /// <summary>
        /// Welrelio state, which can be considered an extension of the ChangedType.
        /// </summary>
        public BrainState State { get; private set; }

        /// <summary>
        /// Type of change in the brains list for an update.
        /// Can be <see cref="BrainChangeType.Created"/> or <see cref="BrainChangeType.Updated"/>.
        /// </summary>
        public BrainChangeType ChangeType { get; private set; }

        /// <summary>
        /// Constructs a new UpdatedBrainsListEventArgs object.
        /// </summary>
        public UpdatedBrainsListEventArgs(Guid userId, Guid brainId, BrainChangeType changeType, BrainState state = BrainState.Unknown)
        {
            // IsDeleted and IsDeleting are derived from ChangeType and State, so only these two
            // values are stored.
            UserId = userId;
            BrainId = brainId;
            ChangeType = changeType;
            // State defaults to Unknown, so IsDeleting is false unless a caller passes Deleting.
            State = state;
        }
    }
}
