/*
 * Attachment is a record, stored in the database and serializable to JSON, of something attached
 * to a brain, thought or link: a file, a folder, a notes document, a URL or a bundle of calendar
 * events. Entity Framework maps its columns through attributes plus BuildModel, which adds
 * SQLite-only conversions on top of the shared base mapping. Classification comes from Type and
 * SourceType: static type-set predicates back the Is…Type properties, brain-level special files
 * are recognised by fixed Location keys, and IsLightTransferrableFile adds size and extension
 * checks to pick what a reduced transfer carries. Copies are made by a JSON round trip, and
 * equality compares a fixed subset of fields.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using System.Text;
using WelreLio.Core.Data;
using IndexAttribute = WelreLio.Core.Data.IndexAttribute;
using WelreLio.Core.FileSystem;
using WelreLio.Sys;

namespace WelreLio.Core.Model;

/// <summary>
/// Because the class carries DataContract, Newtonsoft.Json serializes only members marked
/// DataMember, so unmarked members such as CalendarEvents, IsNote or IsTransferrableFile never
/// appear in the bytes from GetSerializedBytes.
/// </summary>
[DataContract]
[Table("Attachments")]
public class Attachment : SyncEntityBase, IEquatable<Attachment>
{
    public const string NOTES_VERSION_HEADER = "<!--WelreLioNotes-09-->";
    public const string NOTES_THOUGHT_BASE_URL = "<!--BrainNotesBase-->";

    // when changing attachments, these filenames must stay the same.

    public const string BRAIN_ICON_FILE_KEY = "brainIcon.png";
    public const string WALLPAPER_FILE_KEY = "wallpaper.png";
    public const string SETTINGS_FILE_KEY = "settings.json";
    public const string KEYBOARD_SHORTCUTS_FILE_KEY = "customInputBindings.txt";
    public const string TOOLBAR_CONFIG_FILE_KEY = "customToolbarConfig.json";
    public const string AI_SCRIPTS_FILE_KEY = "aiScripts.json";

    public static Version ExcludeImagesFromLightExportVersion => new(14, 9);
    public static Version IncludeHiddenAttachmentsTextVersion => new(14, 9, 56);
    public static Version IncludeCustomInputBindingsAttachment => new(15, 0, 0);
    public static long LargeImageSize => 50000; // 50KB

    /// <summary>
    /// Builds the model.
    /// </summary>
    /// <param name="modelBuilder">The model builder.</param>
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        // The shared SyncEntityBase mapping is applied first, and the SQLite conversions below are
        // layered on the same entity builder.
        var modelShared = modelBuilder.Entity<Attachment>();
        SyncEntityBase.BuildModel(isSqlite, modelShared);

        if (isSqlite)
        {
            // Under SQLite the Guid is stored as its string form and the modification time as a
            // tick count through EF Core's DateTimeToTicksConverter, so stored values round-trip
            // as those types rather than as provider defaults.
            modelShared.Property(a => a.SourceId).HasConversion<string>();
            modelShared.Property(a => a.FileModificationDateTime).HasConversion(new DateTimeToTicksConverter());
        }
    }

    [Index]
    [Column("SourceId")]
    [DataMember(Name = "SourceId")]
    public Guid SourceId { get; set; }

    [Column("Name")]
    [DataMember(Name = "Name")]
    public string? Name { get; set; }

    /// <summary>
    /// The sort order among attachments
    /// </summary>
    [Column("Position")]
    [DataMember(Name = "Position")]
    public double Position { get; set; }

    [Index]
    [Column("FileModificationDateTime")]
    [DataMember(Name = "FileModificationDateTime")]
    public DateTime? FileModificationDateTime { get; set; }

    [Column("Type")]
    [DataMember(Name = "Type")]
    public AttachmentType Type { get; set; }

    /// <summary>
    /// Notes are either the NotesV9 type or an InternalFile whose Name exactly matches the markdown
    /// notes file name from FileManager; that name test is case-sensitive, unlike the comparison in
    /// Equals.
    /// </summary>
    [NotMapped]
    public bool IsNote
    {
        get
        {
            return this.Type == AttachmentType.NotesV9 ||
            (this.Type == AttachmentType.InternalFile && this.Name == FileManager.GetNotesFileName(NoteType.MarkdownText));
        }
    }

    [Column("DataLength")]
    [DataMember(Name = "DataLength")]
    public long DataLength { get; set; }

    [Index]
    [Column("Location")]
    [DataMember(Name = "Location")]
    public string? Location { get; set; } // depends on type of attachment

    [NotMapped]
    [DataMember(Name = "VideoHtml")]
    public string VideoHtml
    {
        // The property is a DataMember, so this HTML is built and written into JSON on each
        // serialization; for any type other than ExternalUrl it is null.
        get
        {
            if (this.Type == AttachmentType.ExternalUrl)
                return AttachmentPreviewHelper.GetHtmlForDisplayingVideo(Location);
            return null;
        }
    }

    [Column("Format")]
    [DataMember(Name = "Format")]
    public string? Format { get; set; } // depends on type of attachment

    [Column("IsIcon")]
    [DataMember(Name = "IsIcon")]
    public bool IsIcon { get; set; }

    [Column("SourceType")]
    [DataMember(Name = "SourceType")]
    public EntityType SourceType { get; set; }

    [Column("NoteType")]
    [DataMember(Name = "NoteType")]
    public NoteType NoteType { get; set; }

    [NotMapped]
    public string Icon => "";

    /// <summary>
    /// These brain-level flags need SourceType Brain and an exact, case-sensitive Location match
    /// against the key constants, so a wallpaper stored as "Wallpaper.png" would not be recognised.
    /// </summary>
    [NotMapped]
    [DataMember(Name = "IsWallpaper")]
    public bool IsWallpaper => IsBrainAttachment && Location == WALLPAPER_FILE_KEY;

    [NotMapped]
    [DataMember(Name = "IsBrainIcon")]
    public bool IsBrainIcon => IsBrainAttachment && Location == BRAIN_ICON_FILE_KEY;

    [NotMapped]
    [DataMember(Name = "IsKeyboardShortcutsFile")]
    public bool IsKeyboardShortcutsFile => IsBrainAttachment && Location == KEYBOARD_SHORTCUTS_FILE_KEY;

    [NotMapped]
    [DataMember(Name = "IsToolbarConfigFile")]
    public bool IsToolbarConfigFile => IsBrainAttachment && Location == TOOLBAR_CONFIG_FILE_KEY;

    [NotMapped]
    [DataMember(Name = "IsAiScriptsFile")]
    public bool IsAiScriptsFile => IsBrainAttachment && Location == AI_SCRIPTS_FILE_KEY;

    [NotMapped]
    [DataMember(Name = "IsBrainAttachment")]
    public bool IsBrainAttachment => SourceType == EntityType.Brain;

    /// <summary>
    /// All three conditions must hold, and the name test is exact, so "icon.png" on a thought does
    /// not count.
    /// </summary>
    [NotMapped]
    public bool IsThoughtIcon => SourceType == EntityType.Thought && Name == "Icon.png" && IsIcon;

    /// <summary>
    /// This set equals the internal types minus InternalDirectory and SubDirectory, so it accepts
    /// only the file-like internal kinds.
    /// </summary>
    [NotMapped]
    public bool IsTransferrableFile => Type == AttachmentType.InternalFile ||
                                       Type == AttachmentType.Icon ||
                                       Type == AttachmentType.NotesV9 ||
                                       Type == AttachmentType.NotesAsset ||
                                       Type == AttachmentType.MarkdownImage ||
                                       Type == AttachmentType.DynamicWallpaperImage ||
                                       Type == AttachmentType.SavedReport ||
                                       Type == AttachmentType.VulcanSavedReport ||
                                       Type == AttachmentType.SubFile ||
                                       Type == AttachmentType.HiddenAttachmentsText;

    /// <summary>
    /// HashSet uses the default case-sensitive string comparer, which is why callers lower-case the
    /// extension before looking it up.
    /// </summary>
    private static HashSet<string> LightTransferrableFileExtensions = new() { ".txt", ".md" };

    // Excludes .exe, .zip (all non-notes files), and large image files unless includeLargeImages = true
    public bool IsLightTransferrableFile(bool includeLargeImages, bool includeInternalFiles = true, bool includeHiddenAttachmentsText = true)
    {
        // An Icon under 50000 bytes, or any Icon when includeLargeImages is true, fails this test
        // and falls through to the final return true. Example: an Icon of 60000 bytes with
        // includeLargeImages false enters the block and ends as false unless its SourceType is
        // Brain.
        if (Type != AttachmentType.Icon ||  // include small icons, or all icons when includeLargeImages
            (!includeLargeImages && DataLength >= LargeImageSize))
        { 
            if (!IsNote) // always include notes
            {
                // NotesAsset and MarkdownImage below follow the same size gate as icons: a small
                // one, or any one with includeLargeImages, skips the remaining checks and is
                // included.
                if (Type != AttachmentType.NotesAsset ||  // include small notes images, or all when includeLargeImages
                    (!includeLargeImages && DataLength >= LargeImageSize))
                {
                    if (Type != AttachmentType.MarkdownImage || // include small markdown images, or all when includeLargeImages
                        (!includeLargeImages && DataLength >= LargeImageSize))
                    {
                        if (Type == AttachmentType.DynamicWallpaperImage ||
                            Type == AttachmentType.SavedReport ||
                            Type == AttachmentType.VulcanSavedReport)
                        {
                            return true;
                        }

                        // Path.GetExtension keeps the dot and the original case, so "readme.MD"
                        // yields ".MD", lower-cased to ".md" and accepted. A null Location gives a
                        // null extension, which the set does not contain.
                        if (Type == AttachmentType.InternalFile && // this intentionally excludes the "Notes.txt" file since it is a markdown type file and those are handled in IsNote above
                            includeInternalFiles &&
                            LightTransferrableFileExtensions.Contains(Path.GetExtension(Location)?.ToLower()) // we only want .txt and .md files, not .exe or .zip 
                           )
                        {
                            return true;
                        }

                        if (Type == AttachmentType.SubFile &&
                            includeInternalFiles &&
                            LightTransferrableFileExtensions.Contains(Path.GetExtension(Location)?.ToLower())) // we only want .txt and .md files, not .exe or .zip 
                        {
                            return true;
                        }

                        if (Type == AttachmentType.HiddenAttachmentsText &&
                            includeHiddenAttachmentsText) // we always want this .txt file, it never gets too big
                        {
                            return true;
                        }

                        // Any kind not accepted above is still included when it belongs to welrelio
                        // itself, such as welrelio icon or settings files.
                        if (SourceType == EntityType.Brain)
                            return true;

                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// client has the ability to create internal files and folders with ~ or ! or whatever in the name, which is invalid on Windows so this
    /// needs to catch those and change them
    /// </summary>
    public bool HasInvalidFilePath()
    {
        // Location is run through the filename filter and compared to the original; any change
        // means the stored path holds characters the filter removes. Root internal items and sub
        // items call the filter with different first flags, and types outside these four are never
        // checked.
        string validated;
        if (Type == AttachmentType.InternalFile || Type == AttachmentType.InternalDirectory)
        {
            validated = Utils.FilterIllegalFilenameCharacters(Location, false, true);
        }
        else if (Type == AttachmentType.SubFile || Type == AttachmentType.SubDirectory)
        {
            validated = Utils.FilterIllegalFilenameCharacters(Location, true, true);
        }
        else
        {
            return false;
        }

        return Location != validated;
    }

    [NotMapped]
    public bool IsInternalType { get { return IsInternalAttachmentType(Type); } }

    [NotMapped]
    public bool IsInternalNonRootType { get { return IsInternalNonRootAttachmentType(Type); } }

    [NotMapped]
    public bool IsAssetType { get { return IsAssetAttachmentType(Type); } }

    /// <summary>
    /// This leaves InternalFile, Icon, InternalDirectory, SavedReport and VulcanSavedReport as the
    /// root internal types.
    /// </summary>
    [NotMapped]
    public bool IsInternalRootType { get { return IsInternalType && !IsInternalNonRootType; } }

    public static bool IsInternalAttachmentType(AttachmentType type)
    {
        return type == AttachmentType.InternalFile ||
            type == AttachmentType.NotesV9 ||
            type == AttachmentType.Icon ||
            type == AttachmentType.NotesAsset ||
            type == AttachmentType.InternalDirectory ||
            type == AttachmentType.SubFile ||
            type == AttachmentType.SubDirectory ||
            type == AttachmentType.SavedReport ||
            type == AttachmentType.MarkdownImage ||
            type == AttachmentType.DynamicWallpaperImage ||
            type == AttachmentType.VulcanSavedReport ||
            type == AttachmentType.HiddenAttachmentsText;
    }

    public static bool IsInternalNonRootAttachmentType(AttachmentType type)
    {
        return type == AttachmentType.NotesV9 ||
               type == AttachmentType.NotesAsset ||
               type == AttachmentType.SubFile ||
               type == AttachmentType.SubDirectory ||
               type == AttachmentType.MarkdownImage ||
               type == AttachmentType.DynamicWallpaperImage ||
               type == AttachmentType.HiddenAttachmentsText;
    }

    public static bool IsAssetAttachmentType(AttachmentType type)
    {
        // SavedReport is listed here although it is a root type, so asset and non-root are not the
        // same set.
        return type == AttachmentType.NotesAsset || 
               type == AttachmentType.MarkdownImage ||
               type == AttachmentType.DynamicWallpaperImage ||
               type == AttachmentType.SavedReport ||
               type == AttachmentType.HiddenAttachmentsText;
    }

    #region Calendar Events

    /// <summary>
    /// The property has no setter, so only the constructors assign it, and it is neither mapped nor
    /// serialized.
    /// </summary>
    [NotMapped]
    public List<CalendarEvent> CalendarEvents { get; }

    #endregion

    public Attachment()
    {
    }

    /// <summary>
    /// The copy is a JSON round trip, so it holds only DataMember values; computed flags such as
    /// IsWallpaper are written out but, lacking setters, are recomputed from the copied fields when
    /// read.
    /// </summary>
    public static Attachment FromAttachment(Attachment src)
    {
        var result = Attachment.DeserializeFromBytes(src.GetSerializedBytes());
        return result;
    }

    public Attachment(List<CalendarEvent> calendarEvents)
    {
        Id = Guid.NewGuid();
        // The list must be non-empty and its first event must have a SourceId value; the first
        // event alone supplies the source for the whole bundle.
        SourceId = calendarEvents[0].SourceId.Value;
        SourceType = (EntityType)calendarEvents[0].SourceType;
        // One event gives "1 " plus the singular text; otherwise the count is formatted with group
        // separators under the current culture, such as "1,234 " plus the plural text for 1234
        // events.
        Name = calendarEvents.Count == 1 ? "1 " + Localization.GetText("Timeline.Event") : $"{calendarEvents.Count:N0} " + Localization.GetText("Timeline.Events");
        Type = AttachmentType.CalendarEvents;
        Position = 0.5;

        CalendarEvents = calendarEvents;
    }

    public Attachment(Guid brainId, Guid sourceId, EntityType sourceType, string name, string location, long dataLength, DateTime? fileModificationDateTime, AttachmentType attachmentType, double position = 0)
    {
        // Creation and modification stamps come from two separate UtcNow reads, so they can differ
        // by a few ticks.
        Id = Guid.NewGuid();
        BrainId = brainId;
        CreationDateTime = DateTime.UtcNow;
        ModificationDateTime = DateTime.UtcNow;

        SourceId = sourceId;
        SourceType = sourceType;
        Name = name;
        Location = location;
        DataLength = dataLength;
        FileModificationDateTime = fileModificationDateTime;
        Type = attachmentType;

        CalendarEvents = null;

        Position = position;
    }

    /// <summary>
    /// GetSerializedBytes and DeserializeFromBytes both use UTF-8 with default Newtonsoft settings,
    /// so bytes from one are readable by the other.
    /// </summary>
    public byte[] GetSerializedBytes()
    {
        string st = JsonConvert.SerializeObject(this);
        return Encoding.UTF8.GetBytes(st);
    }

    public static Attachment DeserializeFromBytes(byte[] bytes)
    {
        string st = Encoding.UTF8.GetString(bytes);
        return JsonConvert.DeserializeObject<Attachment>(st);
    }

    public bool DoesLocalFileExist(BrainFilePathResolver resolver, out FileInfo localFile, out string path)
    {
        // The out values are set whether or not the file exists, so callers can still use the
        // resolved path, for example to create the file. FileInfo.Exists is false when the path is
        // a directory.
        path = resolver.ResolveFullAttachmentLocation(this);
        localFile = new FileInfo(path);
        return localFile.Exists;
    }

    public bool DoesLocalFolderExist(BrainFilePathResolver resolver, out DirectoryInfo localFolder, out string path)
    {
        // DirectoryInfo.Exists is false when the path names a file, so this and DoesLocalFileExist
        // separate files from folders at the same resolved path.
        path = resolver.ResolveFullAttachmentLocation(this);
        localFolder = new DirectoryInfo(path);
        return localFolder.Exists;
    }

    #region Equality

    /// <summary>
    /// The values are explicit and there is no zero member; a parameterless Attachment leaves
    /// SourceType at 0, which matches none of them, so every brain and thought flag is false for
    /// it.
    /// </summary>
    public enum EntityType
    {
        Unknown = -1,
        Brain = 1,
        Thought = 2,
        Link = 3,
        /// <summary>A thought's notes as a source, in other editions (not made by this code base; declared so code that tests for it compiles).</summary>
        ThoughtNote = 4
    }

    public bool Equals(Attachment other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Name, Location and Format compare case-insensitively under the invariant culture;
        // FileModificationDateTime, SourceType and NoteType take no part in equality.
        return base.Equals(other) && Id.Equals(other.Id) 
            && SourceId.Equals(other.SourceId) && string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase)
            && Position.Equals(other.Position) && Type == other.Type 
            && DataLength == other.DataLength && string.Equals(Location, other.Location, StringComparison.InvariantCultureIgnoreCase)
            && string.Equals(Format, other.Format, StringComparison.InvariantCultureIgnoreCase)
            && IsIcon == other.IsIcon;
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // An exact runtime type match is required, so an instance of a subclass never equals a
        // plain Attachment with the same fields.
        return obj.GetType() == GetType() && Equals((Attachment)obj);
    }

    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(base.GetHashCode());
        hashCode.Add(Id);
        hashCode.Add(SourceId);
        // Each string is hashed with the same case-insensitive comparer that Equals uses, so
        // "A.png" and "a.png" give equal hashes, as the GetHashCode contract requires for objects
        // that compare equal.
        hashCode.Add(Name, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(Position);
        hashCode.Add((int)Type);
        hashCode.Add(DataLength);
        hashCode.Add(Location, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(Format, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(IsIcon);
        return hashCode.ToHashCode();
    }
    
    public static bool operator ==(Attachment left, Attachment right)
    {
        // object.Equals returns true when both sides are null and false when only one is, and
        // otherwise calls the virtual Equals(object).
        return object.Equals(left, right);
    }

    public static bool operator !=(Attachment left, Attachment right)
    {
        return !object.Equals(left, right);
    }

    #endregion
}
