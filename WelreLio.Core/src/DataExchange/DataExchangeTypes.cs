/*
 * Holds the shared constants and serializable types for brain data exchange: file names and
 * version numbers for the exchange folder, metadata that records a folder's format version and
 * attachment file states, and the query that bounds an export. DataExchangeMetaData uses its own
 * ExchangeFormatVersion to create empty entity files that older formats lacked, so the folder then
 * has every file current code reads. EntityQuery pairs an optional primary common sync point and
 * extra ones with a time window. ExportedEntity keeps one entity's id and timestamps.
 */
using System.Text;
using System.Collections;
using System.Runtime.Serialization;

using WelreLio.Core.Model;
using WelreLio.Sys;

namespace WelreLio.Core.DataExchange
{
	public static class DataExchangeConstants
	{
        public const int EXCHANGE_FORMAT_VERSION = 5;

        public const int SYNC_FRAMEWORK_VERSION = 12;

		public const string USER_META_DB_FILE = @"User.db";
		public const string BRAIN_DB_FILE = @"Brain.db";
		public const string META_JSON_FILE = @"meta.json";
		public const string THOUGHTS_JSON_FILE = @"thoughts.json";
		public const string LINKS_JSON_FILE = @"links.json";
		public const string ATTACHMENTS_JSON_FILE = @"attachments.json";
		public const string TOMBSTONES_JSON_FILE = @"tombstones.json";
        public const string MODIFICATIONLOGS_JSON_FILE = @"modificationlogs.json";
        public const string BRAINUSERS_JSON_FILE = @"brainusers.json";
        public const string CALENDAR_EVENTS_JSON_FILE = @"calendarevents.json";
		public const string SETTINGS_JSON_FILE = @"settings.json";
		public const string ACCESS_JSON_FILE = @"access.json";
		public const string SYNC_POINTS_JSON_FILE = @"syncpoints.json";
        public const string FIELD_DEFINITIONS_JSON_FILE = @"fielddefinitions.json";
        public const string FIELD_INSTANCES_JSON_FILE = @"fieldinstances.json";

        public const int NOTIFY_FREQUENCY = 100;

        public static readonly bool KEEP_MERGE_FILES = false;

	    /// <summary>
	    /// Invalid bytes on decode and characters that cannot be encoded both become "?" instead of
	    /// throwing.
	    /// </summary>
	    public static readonly Encoding ENCODING = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));

	    public static readonly Guid DestinationThoughtPlaceholderGuid = new Guid("00000000-0000-0000-0000-000000000003");
	}

	[DataContract]
	public class DataExchangeMetaData
	{
		[DataMember(Name = "BrainId", IsRequired = true)]
        public Guid BrainId { get; set; }

        /// <summary>
        /// When this member is absent from the serialized data it stays 0, so AddMissingEntityFiles
        /// treats the folder as the oldest format.
        /// </summary>
        [DataMember(Name = "ExchangeFormatVersion")]
        public int ExchangeFormatVersion { get; set; }

		[DataMember(Name = "AttachmentFileStates")]
		public Dictionary<Guid, AttachmentFileState> AttachmentFileStates { get; set; } = new Dictionary<Guid, AttachmentFileState>();

		/// <summary>
		/// The two checks are cumulative, not exclusive: version 0 gets all five files, version 3
		/// only the two field files, and version 5 none. Created files are zero bytes long.
		/// </summary>
		public void AddMissingEntityFiles(string directoryPath)
		{
			if (ExchangeFormatVersion < 1) {
				EnsureFileExists(Path.Combine(directoryPath, DataExchangeConstants.CALENDAR_EVENTS_JSON_FILE));
				EnsureFileExists(Path.Combine(directoryPath, DataExchangeConstants.BRAINUSERS_JSON_FILE));
				EnsureFileExists(Path.Combine(directoryPath, DataExchangeConstants.MODIFICATIONLOGS_JSON_FILE));
			}
			if (ExchangeFormatVersion < 5) {
				EnsureFileExists(Path.Combine(directoryPath, DataExchangeConstants.FIELD_DEFINITIONS_JSON_FILE));
				EnsureFileExists(Path.Combine(directoryPath, DataExchangeConstants.FIELD_INSTANCES_JSON_FILE));
			}
		}

		/// <summary>
		/// Existing files are left as they are; Close releases the handle that File.Create opens so
		/// the file can be opened again later.
		/// </summary>
		private void EnsureFileExists(string filePath)
		{
			if (!File.Exists(filePath))
			{
				File.Create(filePath).Close();
			}
		}
	}

    [DataContract]
    public class EntityQuery
    {
        [DataMember(Name = "BrainId")]
        public Guid BrainId { get; set; }

        [DataMember(Name = "CommonSyncPointId")]
        public Guid? CommonSyncPointId { get; set; }

        /// <summary>
        /// Not a DataMember, so it is never serialized and is rebuilt on each enumeration from the
        /// two serialized members: the primary id first if set, then the extras in list order.
        /// Duplicates are not removed, so primary A with extras [B, A] yields A, B, A.
        /// </summary>
        public IEnumerable<Guid> AllCommonSyncPointIds
        {
            get
            {
                if (CommonSyncPointId != null)
                    yield return (Guid)CommonSyncPointId;

                foreach(var x in AdditionalCommonSyncPointIds)
                    yield return x;
            }
        }
        
        [DataMember(Name = "AdditionalCommonSyncPointIds")]
        public List<Guid> AdditionalCommonSyncPointIds { get; set; } = new List<Guid>();

        [DataMember(Name = "WindowCloseDateTime")]
        public DateTime WindowCloseDateTime { get; set; }

        [DataMember(Name = "WindowOpenDateTime")]
        public DateTime WindowOpenDateTime { get; set; }

        [DataMember(Name = "NewSyncPointDateTime")]
        public DateTime NewSyncPointDateTime { get; set; }
    }

    /// <summary>
    /// Immutable per-entity record of its id, its modification time and its optional sync update
    /// time.
    /// </summary>
    internal sealed class ExportedEntity
    {
        public Guid EntityId { get; }

        public DateTime ModificationDateTime { get; }

        public DateTime? SyncUpdateDateTime { get; }

        public ExportedEntity(Guid entityId, DateTime modificationDateTime, DateTime? syncUpdateDateTime)
        {
            EntityId = entityId;
            ModificationDateTime = modificationDateTime;
            SyncUpdateDateTime = syncUpdateDateTime;
        }
    }
}
