/*
 * Defines exception types that carry the value behind the failure, such as a thought id, link id,
 * path or byte count, so catch blocks can read it directly instead of parsing the message text.
 */
namespace WelreLio.Core
{
    public class PrivateThoughtException: Exception
    {
        public Guid ThoughtId { get; private set; }

        /// <summary>
        /// The message text is fixed, so the offending id is available only through ThoughtId.
        /// </summary>
        public PrivateThoughtException(Guid thoughtId)
            : base("Graph requested for a private thought while filtering private thoughts.")
        {
            ThoughtId = thoughtId;
        }
    }

    public class NonExistantThoughtException : Exception
    {
        public Guid ThoughtId { get; private set; }

        /// <summary>
        /// The id is appended to the message using the Guid's default string form.
        /// </summary>
        public NonExistantThoughtException(Guid thoughtId)
            : base("Attempted to activate a thought that does not exist: " + thoughtId.ToString())
        {
            ThoughtId = thoughtId;
        }
    }

    public class NonExistantLinkException : Exception
    {
        public Guid LinkId { get; private set; }

        public NonExistantLinkException(Guid linkId)
            : base("Attempted to activate a link that does not exist: " + linkId.ToString())
        {
            LinkId = linkId;
        }
    }

    public class NotEnoughStorageAvailableException : Exception
    {
        /// <summary>
        /// These values are public readonly fields, set once in the constructor.
        /// </summary>
        public readonly string path;
        public readonly long bytesNeeded;

        public NotEnoughStorageAvailableException(string path, long bytesNeeded) : base($"Not enough space available at: {path}. {bytesNeeded} bytes needed.")
        {
            this.path = path;
            this.bytesNeeded = bytesNeeded;
        }
    }

}
