/*
 * Models a link between two thoughts, identified by their Guids and mapped to the Links table
 * through Entity Framework and DataContract serialization. BuildModel adds this entity's mapping
 * on top of the shared sync-entity setup. Stored columns hold relation, direction flags, meaning,
 * name, color, thickness and a position for each end, while NotMapped cached values hold display
 * data that is copied but mostly not persisted. Equality and hashing share one field list,
 * comparing names case-insensitively. Position accessors pick the stored position by checking
 * which end is the active thought.
 */
#pragma warning disable IDE0005 // Using directive is unnecessary.

using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WelreLio.Core.Data;
using IndexAttribute = WelreLio.Core.Data.IndexAttribute;
using WelreLio.Graphics;
using WelreLio.Sys;
using static System.Net.Mime.MediaTypeNames;

namespace WelreLio.Core.Model;

[DataContract]
[Table("Links")]
public class Link : SyncEntityBase, IKeyedItem<Guid>, IAttachmentSource, ITypedEntity, ISearchableEntity, IEquatable<Link>
{
    /// <summary>
    /// Used by PixelThickness whenever CachedThickness is zero or negative.
    /// </summary>
    public const float DEFAULT_PIXEL_THICKNESS = 1.5f;

    /// <summary>
    /// CachedThickness is divided by this to get pixels, so 250 becomes 2.5f.
    /// </summary>
    public const int PIXEL_THICKNESS_FACTOR = 100;
    
    #region Constructors

    /// <summary>
    /// The base sync configuration runs first, and the string conversion of both thought ids is
    /// applied only for SQLite; other providers keep the default Guid mapping.
    /// </summary>
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entityBuilder = modelBuilder.Entity<Link>();
        SyncEntityBase.BuildModel(isSqlite, entityBuilder);
        if (isSqlite == true)
        {
            entityBuilder.Property(m => m.ThoughtIdA).HasConversion<string>();
            entityBuilder.Property(m => m.ThoughtIdB).HasConversion<string>();
        }
    }


    /// <summary>
    /// Thickness and Direction start at -1; a Direction of -1 makes IsOneWay, IsDirected and
    /// IsDirectionBA return false, since they reject negatives.
    /// </summary>
    public Link()
    {
        Name = null;
        Thickness = -1;
        Direction = -1;
    }

    /// <summary>
    /// The copy keeps the same Id as the source, so it refers to the same stored link.
    /// </summary>
    public Link(Link other)
    {
        CopyProperties(other, this);
    }

    public Link CreateCopy()
    {
        Link lnk = new Link();
        CopyProperties(this, lnk);
        return lnk;
    }


    public override string ToString()
    {
        return $"[Link {ThoughtIdA} -- {Relation} -- {ThoughtIdB}]";
    }

    /// <summary>
    /// Copies identity, sync and timestamp fields as well as the NotMapped cached values; a
    /// property added to Link must also be added here or copies will drop it.
    /// </summary>
    private void CopyProperties(Link src, Link dst)
    {
        dst.Id = src.Id;
        dst.BrainId = src.BrainId;
        dst.ThoughtIdA = src.ThoughtIdA;
        dst.ThoughtIdB = src.ThoughtIdB;
        dst.CreationDateTime = src.CreationDateTime;
        dst.ModificationDateTime = src.ModificationDateTime;
        dst.SyncUpdateDateTime = src.SyncUpdateDateTime;
        dst.SyncReceivedId = src.SyncReceivedId;
        dst.SyncSentId = src.SyncSentId;
        dst.Kind = src.Kind;
        dst.Relation = src.Relation;
        dst.Direction = src.Direction;
        dst.Meaning = src.Meaning;
        dst.TypeId = src.TypeId;
        dst.Name = src.Name;
        dst.ColorInt = src.ColorInt;
        dst.Thickness = src.Thickness;
        dst.CachedLabel = src.CachedLabel;
        dst.CachedColor = src.CachedColor;
        dst.CachedThickness = src.CachedThickness;
        dst.CachedDir = src.CachedDir;
        dst.PositionAToB = src.PositionAToB;
        dst.PositionBToA = src.PositionBToA;
    }

    /// <summary>
    /// Both timestamps come from separate DateTime.UtcNow calls, so they may differ by a tick;
    /// Thickness and Direction stay at -1 from the default constructor.
    /// </summary>
    public static Link CreateNew()
    {
        return new Link()
        {
            Id = Guid.NewGuid(),
            CreationDateTime = DateTime.UtcNow,
            ModificationDateTime = DateTime.UtcNow,
            Kind = LinkKind.Normal
        };
    }

    #endregion

    #region Properties and methods

    [Index]
    [Column("ThoughtIdA")]
    [DataMember(Name = "ThoughtIdA")]
    public Guid ThoughtIdA { get; set; }

    [Index]
    [Column("ThoughtIdB")]
    [DataMember(Name = "ThoughtIdB")]
    public Guid ThoughtIdB { get; set; }

    [Column("Kind")]
    [DataMember(Name = "Kind")]
    public LinkKind Kind { get; set; }

    [Column("Relation")]
    [DataMember(Name = "Relation")]
    public LinkRelation Relation { get; set; }

    /// <summary>
    /// Read as bit flags by the helpers below: 1 is tested by IsDirected, 2 by IsDirectionBA and 4
    /// by IsOneWay.
    /// </summary>
    [Column("Direction")]
    [DataMember(Name = "Direction")]
    public int Direction { get; set; }

    [Index]
    [Column("Meaning")]
    [DataMember(Name = "Meaning")]
    public LinkMeaning Meaning { get; set; }

    [Column("TypeId")]
    [DataMember(Name = "TypeId")]
    public Guid? TypeId { get; set; }

    [Index(IsNoCase = true)]
    [Column("Name")]
    [DataMember(Name = "Name")]
    public string? Name { get; set; }

    [Column("Color")]
    [DataMember(Name = "Color")]
    public int? ColorInt { get; set; }

    [NotMapped]
    public Color? Color
    {
        // ColorInt is treated as an ARGB value; a null ColorInt gives a null Color and setting
        // null clears it.
        get => ColorInt != null ? WelreLio.Graphics.Color.FromArgb(ColorInt.Value) : null;
        set
        {
            if (value != null)
                ColorInt = value.Value.ToArgb();
            else
                ColorInt = null;
        }
    }

    /// <summary>
    /// For example CachedThickness 150 gives 1.5f, and 0 or -1 falls back to
    /// DEFAULT_PIXEL_THICKNESS.
    /// </summary>
    [NotMapped]
    public float PixelThickness => CachedThickness > 0 ? CachedThickness * 1.0f / PIXEL_THICKNESS_FACTOR : Link.DEFAULT_PIXEL_THICKNESS;

    [Column("Thickness")]
    [DataMember(Name = "Thickness")]
    public int Thickness { get; set; }

    [Column("PositionAToB")]
    [DataMember(Name = "PositionAToB")]
    public double PositionAToB { get; set; }

    [Column("PositionBToA")]
    [DataMember(Name = "PositionBToA")]
    public double PositionBToA { get; set; }

    [NotMapped]
    public string CachedLabel { get; set; }

    [NotMapped]
    public Color? CachedColor { get; set; }

    [NotMapped]
    public int CachedThickness { get; set; }

    [NotMapped]
    public int CachedDir { get; set; }

    /// <summary>
    /// Keys the link by its Id for IKeyedItem lookups.
    /// </summary>
    public Guid Key => Id;

    /// <summary>
    /// Returns Name unchanged, so NameForSearch and NameForSearchSort both resolve to Name.
    /// </summary>
    public string CleanedUpName => Name;

    /// <summary>
    /// Parent and Child swap, Jump and Sibling map to themselves, and any other value yields
    /// NoValue.
    /// </summary>
    public static LinkRelation GetOpposite(LinkRelation dir) =>
        dir switch
        {
            LinkRelation.Child => LinkRelation.Parent,
            LinkRelation.Parent => LinkRelation.Child,
            LinkRelation.Jump => LinkRelation.Jump,
            LinkRelation.Sibling => LinkRelation.Sibling,
            _ => LinkRelation.NoValue
        };

    public static LinkMeaning ParseMeaning(int meaning)
    {
        // Only 0 to 7 are cast. Anything else, including negatives, becomes Undefined.
        if (meaning >= 0 && meaning <= 7)
            return (LinkMeaning)meaning;

        return LinkMeaning.Undefined;
    }

    /// <summary>
    /// For dir 5 (bits 4 and 1) this returns true, IsDirected is true and IsDirectionBA is false.
    /// </summary>
    public static bool IsOneWay(int dir)
    {
        if (dir < 0)
            return false;

        return ((dir & 4) > 0);
    }

    public static bool IsDirected(int dir)
    {
        if (dir < 0)
            return false;

        return ((dir & 1) > 0);
    }

    /// <summary>
    /// For dir 3 (bits 1 and 2) both IsDirected and this return true, while IsOneWay is false.
    /// </summary>
    public static bool IsDirectionBA(int dir)
    {
        if (dir < 0)
            return false;

        return ((dir & 2) > 0);
    }

    [NotMapped]
    public Attachment.EntityType SourceType => Attachment.EntityType.Link;

    [NotMapped]
    public EntityType SearchableEntityType => EntityType.Link;

    [NotMapped]
    public string NameForSearch => CleanedUpName;

    [NotMapped]
    public string NameForSearchSort => Name;

    #endregion

    #region Equality methods

    /// <summary>
    /// CachedColor, CachedThickness and CachedDir are not compared, but CachedLabel is; Name and
    /// CachedLabel use invariant case-insensitive comparison, so "Foo" and "foo" match.
    /// </summary>
    public bool Equals(Link other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        return base.Equals(other) &&
               Id.Equals(other.Id) &&
               ThoughtIdA.Equals(other.ThoughtIdA) &&
               ThoughtIdB.Equals(other.ThoughtIdB) &&
               Kind == other.Kind &&
               Relation == other.Relation &&
               Direction == other.Direction &&
               Meaning == other.Meaning &&
               Nullable.Equals(TypeId, other.TypeId) &&
               string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase) &&
               ColorInt == other.ColorInt &&
               Thickness == other.Thickness &&
               PositionAToB == other.PositionAToB &&
               PositionBToA == other.PositionBToA &&
               string.Equals(CachedLabel, other.CachedLabel, StringComparison.InvariantCultureIgnoreCase);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        // The exact type check means an instance of a derived type is never equal to a plain Link
        // through this overload.
        return obj.GetType() == GetType() && Equals((Link)obj);
    }

    /// <summary>
    /// Adds the same fields with the same case-insensitive comparers as Equals, so links that
    /// compare equal also hash equally.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(base.GetHashCode());
        hashCode.Add(Id);
        hashCode.Add(ThoughtIdA);
        hashCode.Add(ThoughtIdB);
        hashCode.Add(Kind);
        hashCode.Add(Relation);
        hashCode.Add(Direction);
        hashCode.Add(Meaning);
        hashCode.Add(TypeId);
        hashCode.Add(Name, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(ColorInt);
        hashCode.Add(Thickness);
        hashCode.Add(PositionAToB);
        hashCode.Add(PositionBToA);
        hashCode.Add(CachedLabel, StringComparer.InvariantCultureIgnoreCase);
        return hashCode.ToHashCode();
    }

    #endregion

    #region Other methods

    /// <summary>
    /// Any id other than ThoughtIdA, including one that matches neither end, gets PositionBToA.
    /// </summary>
    public double GetPositionForActiveThought(Guid activeThoughtId)
    {
        if (ThoughtIdA == activeThoughtId)
            return PositionAToB;

        return PositionBToA;
    }

    /// <summary>
    /// As with the getter, any id other than ThoughtIdA writes PositionBToA.
    /// </summary>
    public void SetPositionForActiveThought(Guid activeThoughtId, double position)
    {
        if (ThoughtIdA == activeThoughtId)
            PositionAToB = position;
        else
            PositionBToA = position;
    }

    #endregion

    #region Comparison operators

    /// <summary>
    /// object.Equals returns true when both are null, false when only one is, and otherwise calls
    /// the overridden Equals.
    /// </summary>
    public static bool operator ==(Link left, Link right) => Equals(left, right);

    public static bool operator !=(Link left, Link right) => !Equals(left, right);

    #endregion
}
