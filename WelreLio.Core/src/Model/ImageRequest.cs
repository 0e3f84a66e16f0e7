namespace WelreLio.Core.Model
{
    /// <summary>
    /// What an image is to be loaded from: its kind, the path or location, and the entity and brain
    /// it belongs to. The default value is the empty request.
    /// </summary>
    public readonly record struct ImageRequest
    {
        public ImageRequestType RequestType { get; init; }
        public string Path { get; init; }
        public Guid SourceId { get; init; }
        public Guid BrainId { get; init; }
        public Guid UserId { get; init; }
        public DateTime? ModificationDateTime { get; init; }

        /// <summary>
        /// For transparent images that would vanish on a dark background.
        /// </summary>
        public bool NeedsWhiteBackgroundIfDark { get; init; }

        public bool IsEmpty => RequestType == ImageRequestType.Empty;

        public static ImageRequest ForFile(string path) => new() { RequestType = ImageRequestType.File, Path = path };

        public static ImageRequest ForEmbeddedResource(string name) => new() { RequestType = ImageRequestType.EmbededResource, Path = name };

        public static ImageRequest ForAttachment(Attachment attachment, Guid userId) =>
            FromAttachment(ImageRequestType.Attachment, attachment, userId);

        public static ImageRequest ForDynamicWallpaperImage(Attachment attachment, Guid userId) =>
            FromAttachment(ImageRequestType.DynamicWallpaperImage, attachment, userId);

        public static ImageRequest ForThoughtIcon(Thought thought, Guid userId) => new()
        {
            RequestType = ImageRequestType.ThoughtIcon,
            SourceId = thought.Id,
            BrainId = thought.BrainId,
            UserId = userId,
            ModificationDateTime = thought.ModificationDateTime,
        };

        private static ImageRequest FromAttachment(ImageRequestType type, Attachment attachment, Guid userId) => new()
        {
            RequestType = type,
            Path = attachment.Location,
            SourceId = attachment.Id,
            BrainId = attachment.BrainId,
            UserId = userId,
            ModificationDateTime = attachment.ModificationDateTime,
        };

        public static ImageRequest IsPrivateIndicatorIcon { get; } = ForEmbeddedResource("IsPrivateIndicatorIcon.svg");
        public static ImageRequest HasNotesIndicatorIcon { get; } = ForEmbeddedResource("HasNotesIndicatorIcon.svg");
        public static ImageRequest HasEventIndicatorIcon { get; } = ForEmbeddedResource("HasEventIndicatorIcon.svg");
    }
}
