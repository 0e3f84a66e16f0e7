/*
 * Describes the BrainSetting entity to Entity Framework Core as runtime metadata for a SQLite
 * store. Create registers the entity type on the RuntimeModel and adds eight scalar properties,
 * each bound to its auto-property backing field. It gives each property a type mapping that
 * converts the value to its stored form, then makes Id the primary key. Guid values are stored as
 * text and DateTime values as tick counts in INTEGER columns. CreateAnnotations then tags the same
 * entity type with its table mapping, so it needs the object Create returned.
 */
namespace WelreLio.Client.Data.BrainDbContextModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.Reflection;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Metadata.Internal;
    using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.Storage.Json;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using WelreLio.Core.Model;
    /// <summary>
    ///     Represents the entity type 'BrainSetting'.
    /// </summary>
    internal class BrainSettingEntityType
    {
        /// <summary>
        /// Adds BrainSetting to model, optionally under baseEntityType, and returns it with every
        /// property and the primary key in place. Properties are found by reflection with
        /// DeclaredOnly, so Id must be declared on EntityBase itself, the sync and date fields on
        /// SyncEntityBase, and Value on BrainSetting. If one is moved to another class in the
        /// hierarchy, that lookup returns null.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The name string and typeof(BrainSetting) identify the entity in the model.
            // baseEntityType stays null unless the caller places BrainSetting under another entity
            // type.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.BrainSetting",
                typeof(BrainSetting),
                baseEntityType);

            // ValueGenerated.OnAdd lets EF Core supply an Id when an added entity still holds the
            // sentinel. PropertySaveBehavior.Throw after save makes any change to the key of a
            // saved, tracked entity raise an exception. PreferField means EF reads and writes the
            // backing field directly rather than calling the property accessors.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(EntityBase).GetProperty("Id", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(EntityBase).GetField("<Id>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                valueGenerated: ValueGenerated.OnAdd,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // The converter writes the Guid with ToString("D"), which is 32 hex digits plus 4
            // hyphens, or 36 characters, matching size 36. It reads the Guid back with new
            // Guid(string). The comparers judge changes and key identity by Guid equality, and the
            // snapshot lambda returns the value itself, which is a full copy because Guid is a
            // struct.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                keyComparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    (Guid v) => v.ToString("D"),
                    (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        (Guid v) => v.ToString("D"),
                        (string v) => new Guid(v))));
            // The sentinel is given in provider form and converted back to a Guid. An Id equal to
            // it counts as unset, which is what triggers generation on add.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The column name equals the property name; relational queries and updates take it
            // from this annotation.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // Unlike Id, BrainId has no value generation and stays writable after save, so
            // reassigning it is tracked as an ordinary update.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                propertyInfo: typeof(SyncEntityBase).GetProperty("BrainId", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // Uses the same 36-character "D" text form as Id. A stored string that is not a valid
            // Guid makes new Guid throw FormatException when the row is read.
            brainId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                keyComparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    (Guid v) => v.ToString("D"),
                    (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        (Guid v) => v.ToString("D"),
                        (string v) => new Guid(v))));
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // No provider type is given because the converter targets long, which LongTypeMapping
            // already stores.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Stores DateTime.Ticks, counted in 100-nanosecond units, in an INTEGER column, so a
            // value one second later is stored 10,000,000 higher. new DateTime(long) returns Kind
            // Unspecified, so a Utc or Local kind set before saving is not restored on read. The
            // Equals-based comparer also ignores Kind, so changing only Kind is not seen as a
            // modification.
            creationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                keyComparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        (DateTime v) => v.Ticks,
                        (long v) => new DateTime(v))));
            // As with the Guid columns, the sentinel is given in provider form and passed back
            // through the converter.
            creationDateTime.SetSentinelFromProviderValue(0L);
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // Mapped exactly like CreationDateTime and writable after save, so updating it is
            // tracked like any other column change.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Stores ticks in an INTEGER column; Kind is lost on read and ignored by the comparer,
            // as for CreationDateTime.
            modificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                keyComparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        (DateTime v) => v.Ticks,
                        (long v) => new DateTime(v))));
            modificationDateTime.SetSentinelFromProviderValue(0L);
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // This is a nullable Guid, and unlike every other property its column name below
            // differs from the property name.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // The comparers treat two nulls as equal, a null and a value as unequal, and hash null
            // to 0. The converter is declared for non-nullable Guid; EF Core passes nulls through
            // as database NULL without calling it, so only present values become 36-character
            // strings.
            syncReceivedId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => ((((Guid?)v1).HasValue && ((Guid?)v2).HasValue) && (((Guid?)v1).GetValueOrDefault() == ((Guid?)v2).GetValueOrDefault())) || (!((Guid?)v1).HasValue && !((Guid?)v2).HasValue),
                    (Guid? v) => ((Guid?)v).HasValue ? ((Guid?)v).GetValueOrDefault().GetHashCode() : 0,
                    (Guid? v) => ((Guid?)v).HasValue ? (Guid?)((Guid?)v).GetValueOrDefault() : default(Guid?)),
                keyComparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => ((((Guid?)v1).HasValue && ((Guid?)v2).HasValue) && (((Guid?)v1).GetValueOrDefault() == ((Guid?)v2).GetValueOrDefault())) || (!((Guid?)v1).HasValue && !((Guid?)v2).HasValue),
                    (Guid? v) => ((Guid?)v).HasValue ? ((Guid?)v).GetValueOrDefault().GetHashCode() : 0,
                    (Guid? v) => ((Guid?)v).HasValue ? (Guid?)((Guid?)v).GetValueOrDefault() : default(Guid?)),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    (Guid v) => v.ToString("D"),
                    (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        (Guid v) => v.ToString("D"),
                        (string v) => new Guid(v))));
            // Raw SQL and migrations must use the column SyncUpdateId for this property, while
            // LINQ queries use the property name SyncReceivedId.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // Mapped like SyncReceivedId, but its column keeps the property's own name.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncSentId", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // The null-aware comparers and the "D" string converter are as for SyncReceivedId; a
            // null value is stored as NULL.
            syncSentId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => ((((Guid?)v1).HasValue && ((Guid?)v2).HasValue) && (((Guid?)v1).GetValueOrDefault() == ((Guid?)v2).GetValueOrDefault())) || (!((Guid?)v1).HasValue && !((Guid?)v2).HasValue),
                    (Guid? v) => ((Guid?)v).HasValue ? ((Guid?)v).GetValueOrDefault().GetHashCode() : 0,
                    (Guid? v) => ((Guid?)v).HasValue ? (Guid?)((Guid?)v).GetValueOrDefault() : default(Guid?)),
                keyComparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => ((((Guid?)v1).HasValue && ((Guid?)v2).HasValue) && (((Guid?)v1).GetValueOrDefault() == ((Guid?)v2).GetValueOrDefault())) || (!((Guid?)v1).HasValue && !((Guid?)v2).HasValue),
                    (Guid? v) => ((Guid?)v).HasValue ? ((Guid?)v).GetValueOrDefault().GetHashCode() : 0,
                    (Guid? v) => ((Guid?)v).HasValue ? (Guid?)((Guid?)v).GetValueOrDefault() : default(Guid?)),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    (Guid v) => v.ToString("D"),
                    (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        (Guid v) => v.ToString("D"),
                        (string v) => new Guid(v))));
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // This is the only nullable date. Unlike CreationDateTime and ModificationDateTime, no
            // sentinel is set for it here.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // The null-aware comparers wrap the same ticks mapping as the other dates. A present
            // value is stored as its tick count and read back with Kind Unspecified, and null
            // stays NULL in the INTEGER column.
            syncUpdateDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => ((((DateTime?)v1).HasValue && ((DateTime?)v2).HasValue) && (((DateTime?)v1).GetValueOrDefault() == ((DateTime?)v2).GetValueOrDefault())) || (!((DateTime?)v1).HasValue && !((DateTime?)v2).HasValue),
                    (DateTime? v) => ((DateTime?)v).HasValue ? ((DateTime?)v).GetValueOrDefault().GetHashCode() : 0,
                    (DateTime? v) => ((DateTime?)v).HasValue ? (DateTime?)((DateTime?)v).GetValueOrDefault() : default(DateTime?)),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => ((((DateTime?)v1).HasValue && ((DateTime?)v2).HasValue) && (((DateTime?)v1).GetValueOrDefault() == ((DateTime?)v2).GetValueOrDefault())) || (!((DateTime?)v1).HasValue && !((DateTime?)v2).HasValue),
                    (DateTime? v) => ((DateTime?)v).HasValue ? ((DateTime?)v).GetValueOrDefault().GetHashCode() : 0,
                    (DateTime? v) => ((DateTime?)v).HasValue ? (DateTime?)((DateTime?)v).GetValueOrDefault() : default(DateTime?)),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        (DateTime v) => v.Ticks,
                        (long v) => new DateTime(v))));
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // Value is declared on BrainSetting itself rather than a base class, and it is the
            // only property here without a value converter.
            var value = runtimeEntityType.AddProperty(
                "Value",
                typeof(string),
                propertyInfo: typeof(BrainSetting).GetProperty("Value", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public),
                fieldInfo: typeof(BrainSetting).GetField("<Value>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Uses the shared default SQLite string mapping unchanged, so the text is stored as-is
            // with no conversion step.
            value.TypeMapping = SqliteStringTypeMapping.Default;
            value.AddAnnotation("Relational:ColumnName", "Value");

            // The key is built from Id alone and must be added before SetPrimaryKey can refer to
            // it.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // Id becomes the identity EF Core uses to track BrainSetting instances, so two tracked
            // instances with the same Id conflict in one context.
            runtimeEntityType.SetPrimaryKey(key);

            // The caller passes this same object on to CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds the relational annotations that place BrainSetting in a table. Call it with the
        /// entity type Create returned, after its properties exist.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null function, schema, SQL query, view and view schema mean the entity is mapped to
            // none of those. With no schema, the table lives in the database's default schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Every BrainSetting row is read from and written to the BrainSettings table, so
            // renaming the table means changing this value together with the database schema.
            runtimeEntityType.AddAnnotation("Relational:TableName", "BrainSettings");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
