/*
 * Registers the Tombstone entity in an Entity Framework Core runtime model for SQLite and
 * describes how each of its properties maps to a column in the Tombstones table. Create adds the
 * entity type, then adds its properties one at a time: the key and timestamp fields inherited from
 * the shared base types, the sync bookkeeping fields, and the Tombstone's own Type enum. Each
 * property gets a type mapping with converters and comparers, a primary key on Id is set, and the
 * entity type is returned. CreateAnnotations takes that returned entity type and attaches the
 * table-level names, so it can only run after Create.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Numerics;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage.Json;

#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.BrainDbContextModel
{
    internal class TombstoneEntityType
    {
        /// <summary>
        /// Order matters: each property must exist on runtimeEntityType before AddKey can refer to
        /// it, which is why the key is built last from the id variable.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.Tombstone",
                typeof(WelreLio.Core.Model.Tombstone),
                baseEntityType);

            // Because of BindingFlags.DeclaredOnly, reflection must name the class that declares
            // the member (EntityBase here, SyncEntityBase below); if the property moves to another
            // base class, GetProperty and GetField return null. PreferField makes EF read and
            // write the compiler backing field directly, bypassing any setter logic. OnAdd asks EF
            // to supply a value on insert, and Throw makes changing Id after it has been saved an
            // error.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(WelreLio.Core.Model.EntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.EntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // Guids are stored as text in "D" format, for example 32 hex digits plus 4 hyphens,
            // which gives the 36-character size given here; new Guid(v) parses it back. Guids are
            // value types, so the snapshot comparer can return the value itself as its copy.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, null, null, false, null, 36, null, null, null, null), null, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null), new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), null, new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null)), null);
            // The sentinel is the value EF treats as "not set". It is given in provider (string)
            // form and converted back to a Guid, so that on insert an Id still equal to it gets a
            // generated value.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            id.AddAnnotation("Relational:ColumnName", "Id");

            // BrainId uses the same Guid-to-text mapping as Id but has no value generation, so the
            // caller must set it before saving.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("BrainId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                providerPropertyType: typeof(string));
            brainId.TypeMapping = SqliteStringTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, null, null, false, null, 36, null, null, null, null), null, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null), new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), null, new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null)), null);
            // With no value generation, this sentinel only tells EF what counts as the property's
            // default value.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // Declared without providerPropertyType, so the provider type comes from the
            // long-based mapping assigned below.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField);
            // DateTime is stored as an INTEGER holding Ticks, for example one second after
            // DateTime.MinValue is stored as 10,000,000. Reading back with new DateTime(ticks)
            // gives DateTimeKind.Unspecified, so the Utc or Local kind of the saved value is not
            // kept.
            creationDateTime.TypeMapping = LongTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, "INTEGER", null, false, null, null, null, null, null, null), null, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v), null), new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), null, new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v), null)), null);
            // A stored 0 converts to DateTime.MinValue, which is default(DateTime).
            creationDateTime.SetSentinelFromProviderValue(0L);
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // Uses the same ticks-to-INTEGER mapping and sentinel as CreationDateTime.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField);
            modificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, "INTEGER", null, false, null, null, null, null, null, null), null, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v), null), new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), null, new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v), null)), null);
            modificationDateTime.SetSentinelFromProviderValue(0L);
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // Nullable Guid stored as nullable text. No sentinel is set for this property or the
            // other nullable sync properties, because null already means "not set".
            var syncUpdateId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                providerPropertyType: typeof(string));
            // The nullable comparers treat two nulls as equal and a null against a value as
            // unequal. A null hashes to 0. The converter is written for Guid, not Guid?, and is
            // applied only to non-null values.
            syncUpdateId.TypeMapping = SqliteStringTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, null, null, false, null, 36, null, null, null, null), null, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null), new ValueComparer<Guid?>((v1, v2) => v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault() || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((Guid)v).GetHashCode() : 0, v => v.HasValue ? (Guid?)v.GetValueOrDefault() : (Guid?)null), new ValueComparer<Guid?>((v1, v2) => v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault() || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((Guid)v).GetHashCode() : 0, v => v.HasValue ? (Guid?)v.GetValueOrDefault() : (Guid?)null), new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), null, new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null)), null);
            // The column name differs from the property name, so raw SQL against the table must
            // use SyncUpdateId, while LINQ queries use SyncReceivedId.
            syncUpdateId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // Same nullable Guid-to-text mapping as SyncReceivedId. Unlike that property, this one
            // is stored in a column of its own name.
            var syncFullId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncSentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                providerPropertyType: typeof(string));
            syncFullId.TypeMapping = SqliteStringTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, null, null, false, null, 36, null, null, null, null), null, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null), new ValueComparer<Guid?>((v1, v2) => v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault() || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((Guid)v).GetHashCode() : 0, v => v.HasValue ? (Guid?)v.GetValueOrDefault() : (Guid?)null), new ValueComparer<Guid?>((v1, v2) => v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault() || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((Guid)v).GetHashCode() : 0, v => v.HasValue ? (Guid?)v.GetValueOrDefault() : (Guid?)null), new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), null, new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null)), null);
            syncFullId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // Nullable DateTime stored as nullable INTEGER ticks. As with the other DateTime
            // columns, the DateTimeKind is lost on the round trip.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true);
            // Null compares equal to null, and a null DateTime? hashes to 0. The JSON
            // reader/writer handles the value when it is written or read as JSON, using the same
            // ticks form as the column.
            syncUpdateDateTime.TypeMapping = LongTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, "INTEGER", null, false, null, null, null, null, null, null), null, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v), null), new ValueComparer<DateTime?>((v1, v2) => v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault() || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((DateTime)v).GetHashCode() : 0, v => v.HasValue ? (DateTime?)v.GetValueOrDefault() : (DateTime?)null), new ValueComparer<DateTime?>((v1, v2) => v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault() || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((DateTime)v).GetHashCode() : 0, v => v.HasValue ? (DateTime?)v.GetValueOrDefault() : (DateTime?)null), new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), null, new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v), null)), null);
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // The only property declared on Tombstone itself rather than on a base class, so
            // reflection here targets the Tombstone type.
            var type = runtimeEntityType.AddProperty(
                "Type",
                typeof(WelreLio.Core.Model.Tombstone.EntityType),
                propertyInfo: typeof(WelreLio.Core.Model.Tombstone).GetProperty("Type", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.Tombstone).GetField("<Type>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField);
            // The enum is stored as its underlying int in an INTEGER column by a plain cast, so
            // renumbering enum members changes how existing rows read back. Reading an int that no
            // member defines still succeeds and yields an unnamed enum value.
            type.TypeMapping = IntTypeMapping.Default.Clone(new RelationalTypeMappingInfo(null, null, "INTEGER", null, false, null, null, null, null, null, null), null, new ValueConverter<WelreLio.Core.Model.Tombstone.EntityType, int>(v => (int)v, v => (WelreLio.Core.Model.Tombstone.EntityType)v, null), new ValueComparer<WelreLio.Core.Model.Tombstone.EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v), new ValueComparer<WelreLio.Core.Model.Tombstone.EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v), new ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v), null, new JsonConvertedValueReaderWriter<WelreLio.Core.Model.Tombstone.EntityType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<WelreLio.Core.Model.Tombstone.EntityType, int>(v => (int)v, v => (WelreLio.Core.Model.Tombstone.EntityType)v, null)), null);
            // Provider value 0 converts to default(EntityType), the member (if any) whose value is
            // zero.
            type.SetSentinelFromProviderValue(0);
            type.AddAnnotation("Relational:ColumnName", "Type");

            // The key has a single column, Id. BrainId and the sync fields are not part of it, so
            // two tombstones may share every other value as long as their Ids differ.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // The returned entity type is what CreateAnnotations expects as its argument.
            return runtimeEntityType;
        }

        /// <summary>
        /// Null function, schema, SQL query, view and view schema annotations mean the entity is
        /// mapped only to a table, in the connection's default schema.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Table name used in SQL. It is independent of the CLR type name registered in Create.
            runtimeEntityType.AddAnnotation("Relational:TableName", "Tombstones");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
