using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text.Json;
using CoreFx.System.Drawing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WelreLio.Core.Data;
using WelreLio.Core.Model.Transient;
using WelreLio.Graphics;
using WelreLio.Graphics.Imaging;
using WelreLio.Sys;
using Color = WelreLio.Graphics.Color;
using IndexAttribute = WelreLio.Core.Data.IndexAttribute;
using SizeF = CoreFx.System.Drawing.SizeF;

namespace WelreLio.Core.Model;

/// <summary>
/// One individual thought (a.k.a. concept) in a thought graph.
/// </summary>
[DebuggerDisplay("Name = {Name}")]
[DataContract]
[Table("Thoughts")]
[CompositeIndex(nameof(Name))]
public class Thought : SyncEntityBase, IKeyedItem<Guid>, IAttachmentSource, ITypedEntity, ISearchableEntity,
    IEquatable<Thought>
{
    private ImageRequest iconImageRequest;

    /// <summary>
    /// Sentinel value for cached layout generations that have not been initialized yet.
    /// </summary>
    public const int UNITIALIZED_LAYOUT_GENERATION = -1337;

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var builder = modelBuilder.Entity<Thought>();

        // The shared configuration is applied first, and the provider-specific settings below are
        // layered on top of it.
        BuildModel(isSqlite, builder);

        if (isSqlite)
        {
            builder.Property(t => t.TypeId).HasConversion<string>();

            // On SQLite these dates are stored as tick counts, which do not carry the
            // DateTimeKind.
            builder.Property(t => t.ActivationDateTime).HasConversion(new DateTimeToTicksConverter());
            builder.Property(t => t.DisplayModificationDateTime).HasConversion(new DateTimeToTicksConverter());
            builder.Property(t => t.ForgottenDateTime).HasConversion(new DateTimeToTicksConverter());
            builder.Property(t => t.LinksModificationDateTime).HasConversion(new DateTimeToTicksConverter());

            // SQLite gets no computed prefix column, so NamePrefix stays null there.
            builder.Ignore(t => t.NamePrefix);
        }
        else
        {
            // The server fills this column itself. A 600-character name yields its first 450
            // characters.
            builder.Property(t => t.NamePrefix)
                .HasComputedColumnSql("LEFT([Name], 450)");
        }
    }

    public override string ToString()
    {
        return $"[Thought name={Name} ID={Id}]";
    }

    public Thought CreateCopy()
    {
        return new Thought(this);
    }

    /// <summary>
    /// Create an empty thought.
    /// </summary>
    public Thought()
    {
        TagIds = new List<Guid>();
        Fields = new Dictionary<Guid, FieldInstance>();
    }

    /// <summary>
    /// An empty thought with the given id, made now.
    /// </summary>
    public Thought(Guid id) : this()
    {
        Id = id;
        CreationDateTime = ModificationDateTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    /// <param name="source">the source object to copy from</param>
    public Thought(Thought source)
    {
        BrainId = source.BrainId;
        Id = source.Id;
        TypeId = source.TypeId;
        Name = source.Name;
        CreationDateTime = source.CreationDateTime;
        ModificationDateTime = source.ModificationDateTime;
        DisplayModificationDateTime = source.DisplayModificationDateTime;
        SyncUpdateDateTime = source.SyncUpdateDateTime;
        SyncReceivedId = source.SyncReceivedId;
        SyncSentId = source.SyncSentId;
        ForgottenDateTime = source.ForgottenDateTime;
        ActivationDateTime = source.ActivationDateTime;
        LinksModificationDateTime = source.LinksModificationDateTime;
        ACType = source.ACType;
        Kind = source.Kind;
        Label = source.Label;
        ForegroundColorInt = source.ForegroundColorInt;
        BackgroundColorInt = source.BackgroundColorInt;
        // Copying through the raw string re-parses it, so the copy gets its own ThoughtIconInfo
        // instance rather than sharing the source's.
        ThoughtIconInfoRaw = source.ThoughtIconInfoRaw;
        CachedNotesCount = source.CachedNotesCount;
        CachedLabel = source.CachedLabel;
        CachedForegroundColor = source.CachedForegroundColor;
        CachedBackgroundColor = source.CachedBackgroundColor;
        SmallIconImageKey = source.SmallIconImageKey;
        iconImageRequest = source.iconImageRequest;
        CachedDynamicWallpaperSourceId = source.CachedDynamicWallpaperSourceId;
        // A null tag list on the source becomes an empty list, and the new list keeps the copy's
        // tags apart from the source's.
        TagIds = source.TagIds != null ? new List<Guid>(source.TagIds) : new List<Guid>();
        // source.Fields must not be null. The new dictionary lets the copy add or remove entries
        // without touching the source.
        Fields = new Dictionary<Guid, FieldInstance>(source.Fields);
    }

    #region Serialized properties

    /// <summary>
    /// IKeyedItem implementation. Returns <see cref="EntityBase.Id"/>.
    /// </summary>
    public Guid Key => Id;

    /// <summary>
    /// Creates a new Thought with new <see cref="EntityBase.Id"/>, the
    /// <see cref="Name"/> set to the passed value and the various creation-related data
    /// set to default values.
    /// </summary>
    public static Thought CreateNew(string name)
    {
        Thought rc = new()
                         {
                             Id = Guid.NewGuid(), Name = name, CreationDateTime = DateTime.UtcNow,
                             ModificationDateTime = DateTime.UtcNow, DisplayModificationDateTime = DateTime.UtcNow
                         };

        return rc;
    }

    /// <summary>
    /// The guid of the <see cref="Type"/> of this thought. May be <c>null</c>.
    /// </summary>
    [DataMember(Name = "TypeId")]
    [Column("TypeId")]
    public Guid? TypeId { get; set; }

    /// <summary>
    /// The name of the thought. May be an empty string (no name).
    /// </summary>
    [DataMember(Name = "Name")]
    [Index(IsNoCase = true)]
    [Column("Name")]
    public string? Name { get; set; }

    /// <summary>
    /// Database computed column holding the first 450 characters of <see cref="Name"/>,
    /// used for fast indexing on very long names. NEVER set this value other than inside <see cref="BuildModel"/>.
    /// </summary>
    public string NamePrefix { get; private set; }

    [DataMember(Name = "DisplayModificationDateTime")]
    [Index]
    [Column("DisplayModificationDateTime")]
    public DateTime? DisplayModificationDateTime { get; set; }

    /// <summary>
    /// When this thought was forgotten (<c>null</c> if not forgotten).
    /// </summary>
    [DataMember(Name = "ForgottenDateTime")]
    [Column("ForgottenDateTime")]
    public DateTime? ForgottenDateTime { get; set; }

    /// <summary>
    /// Is this thought forgotten.
    /// </summary>
    [NotMapped]
    public bool IsForgotten => ForgottenDateTime != null;

    /// <summary>
    /// Last time this thought was activated. <c>null</c> if the thought has not yet been
    /// activated.
    /// </summary>
    [DataMember(Name = "ActivationDateTime")]
    [Column("ActivationDateTime")]
    public DateTime? ActivationDateTime { get; set; }

    /// <summary>
    /// Last time the links in this thought were changed.
    /// </summary>
    [DataMember(Name = "LinksModificationDateTime")]
    [Column("LinksModificationDateTime")]
    public DateTime? LinksModificationDateTime { get; set; }

    /// <summary>
    /// The access control type for this thought.
    /// </summary>
    [DataMember(Name = "ACType")]
    [Column("ACType")]
    public int ACType { get; set; }

    /// <summary>
    /// Is this thought private?
    /// </summary>
    [NotMapped]
    public bool IsPrivate => ACType == 1;

    /// <summary>
    /// Tag ids travel with sync payloads but have no column in the Thoughts table.
    /// </summary>
    [NotMapped]
    [DataMember(Name = "TagIds")]
    public List<Guid> TagIds { get; set; }

    [DataMember(Name = "Kind")]
    [Index]
    [Column("Kind")]
    public ThoughtKind Kind { get; set; }

    [DataMember(Name = "Label")]
    [Index(IsNoCase = true)]
    [Column("Label")]
    public string? Label { get; set; }

    /// <summary>
    /// The color is stored as a packed ARGB int; null means no color is set.
    /// </summary>
    [DataMember(Name = "ForegroundColor")]
    [Column("ForegroundColor")]
    public int? ForegroundColorInt { get; set; }

    [NotMapped]
    public Color? ForegroundColor
    {
        get => ForegroundColorInt is null ? null : Color.FromArgb(ForegroundColorInt.Value);
        set
        {
            if (value is not null)
                ForegroundColorInt = value.Value.ToArgb();
            else
                ForegroundColorInt = null;
        }
    }

    [DataMember(Name = "BackgroundColor")]
    [Column("BackgroundColor")]
    public int? BackgroundColorInt { get; set; }

    [NotMapped]
    public Color? BackgroundColor
    {
        get => BackgroundColorInt is null ? null : Color.FromArgb(BackgroundColorInt.Value);
        set
        {
            if (value is not null)
                BackgroundColorInt = value.Value.ToArgb();
            else
                BackgroundColorInt = null;
        }
    }

    /// <summary>
    /// Returns null when the wallpaper path is empty, has no slash, or its leading segment is not a
    /// guid.
    /// </summary>
    [NotMapped]
    public Guid? DynamicWallpaperSourceId
    {
        get
        {
            if (string.IsNullOrEmpty(thoughtIconInfo.DynamicWallpaperPath))
            {
                return null;
            }

            // Parse thought id from the part of the dynamic wallpaper path before the first separator.
            int firstSlash = thoughtIconInfo.DynamicWallpaperPath.IndexOf("/");
            if (firstSlash == -1)
            {
                return null;
            }

            // Remove keeps only the text before the first slash. For "<guid>/wall.png" that yields
            // the guid. A path starting with "/" leaves an empty string, which fails to parse and
            // returns null.
            if (Guid.TryParse(thoughtIconInfo.DynamicWallpaperPath.Remove(firstSlash),  out Guid thoughtId))
            {
                return thoughtId;
            }

            return null;
        }
    }

    [DataMember(Name = "ThoughtIconInfo")]
    [Column("ThoughtIconInfo")]
    public string? ThoughtIconInfoRaw
    {
        get
        {
            if (thoughtIconInfo != null) return thoughtIconInfo.Serialize();
            return null;
        }
        // Every assignment, including one from the database or a sync payload, replaces the info
        // object. References held to the old instance stop reflecting this thought.
        set { thoughtIconInfo = new ThoughtIconInfo(value); }
    }

    /// <summary>
    /// Starting with a non-null instance lets the wallpaper and icon getters dereference it before
    /// any raw value is loaded.
    /// </summary>
    private ThoughtIconInfo thoughtIconInfo = new("");

    [NotMapped]
    public ThoughtIconInfo ThoughtIconInfo
    {
        get => thoughtIconInfo;
        set => thoughtIconInfo = value;
    }

    /// <summary>
    /// <see cref="FieldInstance"/>s associated with this thought.
    /// </summary>
    [NotMapped]
    public Dictionary<Guid, FieldInstance> Fields { get; private set; }

    #endregion

    /// <summary>
    /// True if any of three sources is set: a small icon key, a pending image request, or an icon
    /// type other than NoIcon.
    /// </summary>
    public bool WillHaveIcon()
    {
        return !SmallIconImageKey.IsEmpty || !iconImageRequest.IsEmpty ||
               ThoughtIconInfo.ThoughtIconType != ThoughtIconType.NoIcon;
    }

    public bool HasHeroQualifyingIcon()
    {
        // Only file and web image requests qualify; SVG and favicon helper images are excluded.
        if (!WillHaveIcon()) 
            return false;

        // Some thoughts store an icon type but no concrete image request.
        if (iconImageRequest.IsEmpty)
            return false;

        // Only local-file and web requests can qualify; any other request type returns false.
        var requestType = iconImageRequest.RequestType;
        switch (requestType)
        {
            case ImageRequestType.File:
            case ImageRequestType.LocalFileOrWebIfMissing:
            case ImageRequestType.Web:
                break;
            default:
                return false;
        }

        // A null path is treated as empty so the suffix checks cannot throw. An accepted request
        // type with no path still qualifies.
        var path = iconImageRequest.Path ?? string.Empty;
        // Both checks ignore case, so "site-Favicon.PNG" and "logo.SVG" are rejected.
        if (path.EndsWith("-favicon.png", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The thought's name without its ordering prefix.
    /// </summary>
    [NotMapped]
    public string CleanedUpName => Utils.MaybeStripOrderingPrefix(Name);

    [NotMapped]
    public ImageRequest IconImageRequest
    {
        get { return iconImageRequest; }
        set
        {
            // The setter keeps SmallIconImageKey in step with the request and overwrites any key
            // assigned directly. BrainId is captured now, so set BrainId before assigning a
            // request.
            iconImageRequest = value;

            if (!iconImageRequest.IsEmpty)
            {
                // Small icon fitted inside MAX_ICON_SIZE.
                SmallIconImageKey = new ImageKey
                {
                    ImageRequest = iconImageRequest, MaxSize = MAX_ICON_SIZE, SourceId = BrainId,
                    ScaleStyle = ImageScaleStyle.FitInsideRectangle
                };
            }
            else
            {
                // An empty request also clears the small icon key, so WillHaveIcon then depends on
                // the icon type alone.
                SmallIconImageKey = ImageKey.Empty;
            }
        }
    }

    /// <summary>
    /// Cached information about the total number of associated notes for the ui.
    /// </summary>
    [NotMapped]
    public int CachedNotesCount { get; set; }

    /// <summary>
    /// Cached information about the display label for the ui.
    /// </summary>
    [NotMapped]
    public string CachedLabel { get; set; }

    /// <summary>
    /// Cached information about the foreground color for the ui.
    /// </summary>
    [NotMapped]
    public Color? CachedForegroundColor { get; set; }

    /// <summary>
    /// Cached information about the background color for the ui.
    /// </summary>
    [NotMapped]
    public Color? CachedBackgroundColor { get; set; }

    [NotMapped]
    public Guid? CachedDynamicWallpaperSourceId { get; set; }

    /// <summary>
    /// Indicates if the icon was actually inherited from a type.
    /// </summary>
    [NotMapped]
    public bool UseInheritedIcon { get; set; }

    /// <summary>
    /// Key of the image that may have been inherited from the type.
    /// </summary>
    [NotMapped]
    public ImageKey SmallIconImageKey { get; set; }

    #region IAttachmentSource Members

    [NotMapped]
    public Attachment.EntityType SourceType => Attachment.EntityType.Thought;

    #endregion

    #region ISearchableEntity Members

    /// <summary>
    /// ISearchableEntity implementation.
    /// </summary>
    [NotMapped]
    public EntityType SearchableEntityType => EntityType.Thought;

    [NotMapped]
    public string NameForSearch => CleanedUpName;

    /// <summary>
    /// Sorting uses the raw name with its ordering prefix, while matching uses the stripped name.
    /// This way the prefixes still decide order in results.
    /// </summary>
    [NotMapped]
    public string NameForSearchSort => Name; // use name for sorting

    #endregion

    /// <summary>
    /// Equality covers only identity, type, name, access, kind, label and colors. Names and labels
    /// compare case-insensitively, and tag lists compare by count alone, so tags {A} and {B} count
    /// as equal. Dates, icon data and cached values are ignored.
    /// </summary>
    public bool Equals(Thought other)
    {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;

        // Base entity equality must hold before any Thought member is compared.
        if (base.Equals(other))
        {
            if (Id.Equals(other.Id) &&
                TypeId.Equals(other.TypeId) &&
                string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase) &&
                ACType == other.ACType &&
                TagIds.Count == other.TagIds.Count &&
                Kind == other.Kind &&
                string.Equals(Label, other.Label, StringComparison.InvariantCultureIgnoreCase) &&
                ForegroundColorInt == other.ForegroundColorInt &&
                BackgroundColorInt == other.BackgroundColorInt)
                return true;
        }

        return false;
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // The exact-type check keeps a derived instance from ever equalling a plain Thought
        // through this overload.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((Thought)obj);
    }

    /// <summary>
    /// This must hash the same members with the same case-insensitive comparer as Equals, or equal
    /// thoughts could land in different buckets. Every member here is mutable, so a thought must
    /// not change while it is a hash set entry or dictionary key.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hashCode = new();
        hashCode.Add(base.GetHashCode());
        hashCode.Add(Id);
        hashCode.Add(TypeId);
        hashCode.Add(Name, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(ACType);
        hashCode.Add(TagIds.Count);
        hashCode.Add(Kind);
        hashCode.Add(Label, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(ForegroundColorInt);
        hashCode.Add(BackgroundColorInt);
        return hashCode.ToHashCode();
    }

    /// <summary>
    /// The static object.Equals treats two nulls as equal and one null as unequal before calling
    /// the override.
    /// </summary>
    public static bool operator ==(Thought left, Thought right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(Thought left, Thought right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Small icon keys are fitted inside this 100 by 100 bound.
    /// </summary>
    private static readonly SizeF MAX_ICON_SIZE = new(100f, 100f);
}
