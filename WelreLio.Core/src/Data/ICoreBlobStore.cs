using WelreLio.Core.Model;
using WelreLio.Core.Response;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace WelreLio.Core.Data
{
	/// <summary>
	/// Abstracts blob storage for brain attachment files.
	/// All methods take an accessContext to determine welrelio's storage type.
	/// Core's BrainServiceHandler uses this instead of directly accessing the file system.
	/// </summary>
	public interface ICoreBlobStore
	{
		/// <summary>
		/// Whether this blob store uses the local file system directly
		/// </summary>
		bool UsesLocalFileSystem { get; }

		/// <summary>
		/// Read an attachment's file content and extract text from plaintext temp file
		/// </summary>
		Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Attachment attachment);

		/// <summary>
		/// Read an attachment's file content (for attachments without an Attachment object)
		/// </summary>
		Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Guid sourceId,
			AttachmentType attachmentType, string location);

		/// <summary>
		/// Write file content for an attachment
		/// </summary>
		Task<BlobWriteResponse> WriteAttachmentAsync(AccessContext accessContext, Attachment attachment,
			Stream sourceStream, bool overwrite);

		/// <summary>
		/// Write file content by copying from another attachment's location
		/// </summary>
		Task WriteAttachmentFromSourceAsync(AccessContext accessContext, Attachment attachment, Attachment srcAttachment);

		/// <summary>
		/// Delete attachment files
		/// </summary>
		BasicResponse DeleteAttachments(AccessContext accessContext, HashSet<Attachment> attachments);

		/// <summary>
		/// Get the byte length of a stored attachment file
		/// </summary>
		GenericResponse<long> GetAttachmentLength(AccessContext accessContext, Attachment attachment);

		/// <summary>
		/// Ensure the storage container/directory exists for an attachment.
		/// Called before downloads or writes that may not have a prior container (e.g., P2B with no notes yet).
		/// </summary>
		BasicResponse EnsureContainerExists(AccessContext accessContext, Attachment attachment);

		/// <summary>
		/// Delete all files/directories for a brain
		/// </summary>
		BasicResponse DeleteAllBrainFiles(AccessContext accessContext);

		/// <summary>
		/// Check content size and create a timestamped backup if significant change detected
		/// </summary>
		void CreateNoteBackupIfSignificantChange(AccessContext accessContext,
			Attachment attachment, string newNoteContent);

		/// <summary>
		/// Move attachment file to trash
		/// </summary>
		BasicResponse MoveAttachmentToTrash(AccessContext accessContext, Attachment attachment, Guid trashFileId);

		/// <summary>
		/// Restore attachment from trash
		/// </summary>
		BasicResponse RestoreAttachmentFromTrash(AccessContext accessContext, Attachment attachment, Guid trashFileId);

		/// <summary>
		/// Restore a missing attachment by searching the trash for a matching file
		/// and rematerialize Location, AttachmentTypeName, FileName, FileTypeAttributeType,
		/// and FileTypeType. Mutates the attachment in place and also returns it inside
		/// the response so JSON serialization of the response carries the restored state.
		/// </summary>
		GenericResponse<Attachment> RestoreAttachmentFromTrash(AccessContext accessContext,
			Guid sourceId, Attachment.EntityType sourceType, Guid attachmentId,
			AttachmentType attachmentType, string filePath);

		/// <summary>
		/// Move attachment file to a specific path
		/// </summary>
		Task<BasicResponse> MoveAttachmentToPathAsync(AccessContext accessContext, Attachment attachment, string path);

		/// <summary>
		/// Copy attachment file to a specific path
		/// </summary>
		BasicResponse CopyAttachmentToPath(AccessContext accessContext, Attachment attachment, string path);

		/// <summary>
		/// Restore attachment file from a specific path
		/// </summary>
		Task<BasicResponse> RestoreAttachmentFromPathAsync(AccessContext accessContext, Attachment attachment, string path);

		/// <summary>
		/// Check if an attachment file exists in storage
		/// </summary>
		bool AttachmentExists(AccessContext accessContext, Attachment attachment);

		/// <summary>
		/// Remove the attachments directory for an entity
		/// </summary>
		void RemoveAttachmentsDirectory(AccessContext accessContext, Guid sourceId);

		/// <summary>
		/// Rename attachment file to match a new filename
		/// </summary>
		Task RenameAttachmentFileAsync(AccessContext accessContext, Attachment attachment, string newName);

		/// <summary>
		/// Rename attachment directory for entity name change
		/// </summary>
		void RenameAttachmentDirectory(AccessContext accessContext, Attachment attachment, string newName);

		/// <summary>
		/// Migrate notes container files (ensure _time_md.md and _time_txt.txt exist)
		/// </summary>
		void MigrateNotesContainer(AccessContext accessContext, Attachment attachment);

		/// <summary>
		/// Read brain thumbnail image
		/// </summary>
		Task<BlobReadResponse> ReadBrainThumbnailAsync(Guid brainId, bool useWebp);

		/// <summary>
		/// Write brain thumbnail image
		/// </summary>
		Task<BlobWriteResponse> WriteBrainThumbnailAsync(Guid brainId, Stream sourceStream, bool useWebp);

		/// <summary>
		/// Get brain thumbnail modification date
		/// </summary>
		GenericResponse<DateTime> GetBrainThumbnailModificationDate(Guid brainId, bool useWebp);

		/// <summary>
		/// Delete brain thumbnail
		/// </summary>
		void DeleteBrainThumbnail(Guid brainId, bool useWebp);
	}
}
