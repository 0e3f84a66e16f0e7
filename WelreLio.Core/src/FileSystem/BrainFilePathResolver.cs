/*
 * Turns an attachment's type and stored location into a path, either relative to a source's
 * attachments folder or absolute. The folder for each source id comes from the delegate given to
 * the constructor, so every instance method depends on it, while the static relative methods need
 * no instance. ResolveFullAttachmentLocation joins that folder with the relative path for internal
 * types and returns other locations as stored. The per-purpose Resolve methods build the same
 * subfolders (.data, Notes, md-images, attachments-text) as the static relative helpers, so full
 * and relative paths agree.
 */
namespace WelreLio.Core.FileSystem
{
    using System;
    using System.IO;
	using Core.Model;

    /// <summary>
    /// File path resolver that handles multiple agent path data conventions
    /// </summary>
    public sealed class BrainFilePathResolver
    {
        /// <summary>
        /// Maps a source id to its attachments folder, and every instance path method starts from
        /// its result; if it is null, the first call to ResolveAttachmentsDirectory throws.
        /// </summary>
        private readonly Func<Guid, string> attachmentsDirectoryResolutionDelegate;

        /// <summary>
        /// Constructor
        /// </summary>
        public BrainFilePathResolver(Func<Guid, string> attachmentsDirectoryResolutionDelegate)
        {
            this.attachmentsDirectoryResolutionDelegate = attachmentsDirectoryResolutionDelegate;
        }

		#region Attachments

		/// <summary>
		/// Passes in a relative path
		/// </summary>
		public static string ResolveRelativeAttachmentLocation(Attachment attachment)
        {
            return ResolveRelativeAttachmentLocation(attachment.Type, attachment.Location);
        }

        /// <summary>
        /// Resolves to an absolute path
        /// </summary>
        public string ResolveFullAttachmentLocation(Attachment attachment)
        {
            return ResolveFullAttachmentLocation(attachment.SourceId, attachment.Type, attachment.Location);
        }

        /// <summary>
        /// Resolves to an absolute path
        /// </summary>
        public string ResolveFullAttachmentLocation(Guid attachmentSourceId, AttachmentType attachmentType, string attachmentLocation)
        {
            // Only types that Attachment marks as internal get a base folder; any other location
            // is returned exactly as stored. Path.Combine returns its second part unchanged when
            // that part is rooted, so a rooted relative result also ends up as-is.
            if (Attachment.IsInternalAttachmentType(attachmentType))
            {
                var baseDir = ResolveAttachmentsDirectory(attachmentSourceId);
                var relativePath = ResolveRelativeAttachmentLocation(attachmentType, attachmentLocation);
                return Path.Combine(baseDir, relativePath);
            }
            return attachmentLocation;
        }

        public static string ResolveRelativeAttachmentLocation(AttachmentType attachmentType, string attachmentLocation)
        {
            // These types already store their path relative to the attachments folder, so the
            // location is passed through without change.
            if (attachmentType == AttachmentType.InternalFile ||
                attachmentType == AttachmentType.InternalDirectory ||
                attachmentType == AttachmentType.SavedReport ||
                attachmentType == AttachmentType.VulcanSavedReport)
            {
                return attachmentLocation;
            }
            
            if (attachmentType == AttachmentType.SubDirectory || attachmentType == AttachmentType.SubFile)
            {
                var cleanAttachment = attachmentLocation;
                // Stored sub-paths may use forward slashes, and they are converted only where the
                // separator is a backslash. On such a platform a null location throws at Replace.
                if (System.IO.Path.DirectorySeparatorChar == '\\')
                {
                    cleanAttachment = cleanAttachment.Replace('/', '\\');
                }

                return cleanAttachment;
            }
            if (attachmentType == AttachmentType.NotesV9 || attachmentType == AttachmentType.NotesAsset)
            {
                return GetRelativeNotesFilePath(attachmentLocation);
            }
            // For example, "a.png" becomes .data/md-images/a.png with the platform separator,
            // which is the same path as ResolveMarkdownImagesDirectory plus the file name.
            if (attachmentType == AttachmentType.MarkdownImage)
            {
                return Path.Combine(GetRelativeMarkdownImagesDirectory(), attachmentLocation);
            }
            if (attachmentType == AttachmentType.DynamicWallpaperImage)
            {
                return Path.Combine(GetRelativeDataDirectory(), attachmentLocation);
            }
            if (attachmentType == AttachmentType.Icon)
            {
                // The icon path is fixed at .data/Icon.png and the stored location is ignored.
                // This matches ResolveThoughtIconFilePath when the source id is the thought id.
                return GetRelativeThoughtIconFilePath();
            }
            if (attachmentType == AttachmentType.HiddenAttachmentsText)
            {
                return Path.Combine(GetRelativeHiddenAttachmentsTextDirectory(), attachmentLocation);
            }
            // Any type not listed above falls back to the stored location unchanged.
            return attachmentLocation;
        }

		#endregion

		/// <summary>
		/// Resolves an attachment path
		/// </summary>
		public string ResolveAttachmentsDirectory(Guid sourceId)
        {
            return attachmentsDirectoryResolutionDelegate.Invoke(sourceId);
        }

        /// <summary>
        /// Resolves a richer file path.
        /// </summary>
        public string ResolveDataDirectory(Guid sourceId)
        {
            return Path.Combine(ResolveAttachmentsDirectory(sourceId), GetRelativeDataDirectory());
        }

        static string GetRelativeDataDirectory()
        {
            return ".data";
        }

        /// <summary>
        /// Calculates a thought icon file path
        /// </summary>
        public string ResolveThoughtIconFilePath(Guid thoughtId)
        {
            // The thought id is used directly as the source id for the attachments folder, giving
            // <folder>/.data/Icon.png.
            return Path.Combine(ResolveDataDirectory(thoughtId), "Icon.png");
        }

        static string GetRelativeThoughtIconFilePath()
        {
            return Path.Combine(GetRelativeDataDirectory(), "Icon.png");
        }

		public string ResolveNotesDirectory(Guid sourceId)
		{
			return Path.Combine(ResolveAttachmentsDirectory(sourceId), "Notes");
		}

		public string ResolveMarkdownImagesDirectory(Guid sourceId)
		{
			return Path.Combine(ResolveAttachmentsDirectory(sourceId), GetRelativeMarkdownImagesDirectory());
		}

        static string GetRelativeMarkdownImagesDirectory()
        {
            return Path.Combine(".data", "md-images");
        }

		public string ResolveHiddenAttachmentsTextDirectory(Guid sourceId)
		{
			return Path.Combine(ResolveAttachmentsDirectory(sourceId), GetRelativeHiddenAttachmentsTextDirectory());
		}

		static string GetRelativeHiddenAttachmentsTextDirectory()
		{
			return Path.Combine(".data", "attachments-text");
		}

		public string ResolveNotesFilePath(Guid sourceId, string location)
		{
			return Path.Combine(ResolveNotesDirectory(sourceId), location);
		}

		static string GetRelativeNotesFilePath(string location)
		{
			return Path.Combine("Notes", location);
		}
	}
}
