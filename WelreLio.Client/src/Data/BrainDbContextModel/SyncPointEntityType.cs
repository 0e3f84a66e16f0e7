/*
 * Builds the Entity Framework Core runtime metadata that maps the SyncPoint entity onto a SQLite
 * table, without building that model from conventions at startup. Create registers the CLR type,
 * then adds each mapped property with its backing field, value converter, comparers, JSON
 * reader/writer and column name, and finally makes Id the primary key. Guid values are stored as
 * 36-character text and DateTime values as tick counts in INTEGER columns. CreateAnnotations then
 * takes the entity type that Create returned and attaches the table-level relational settings, so
 * it depends on Create having run first.
 */
#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.BrainDbContextModel
{
    /// <summary>
    /// Holds only static members that describe one entity type; it keeps no state of its own
    /// between calls.
    /// </summary>
    internal class SyncPointEntityType
    {
        /// <summary>
        /// Adds SyncPoint to the given model and returns the new entity type so the caller can
        /// attach annotations and relationships to it. A null baseEntityType registers SyncPoint as
        /// a root type with no mapped base.
        /// </summary>
        public static Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType baseEntityType = null)
        {
            // The entity is registered under its full type name; the name string and the typeof
            // argument must keep naming the same class.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.SyncPoint",
                typeof(WelreLio.Core.Model.SyncPoint),
                baseEntityType);

            // Id is looked up on EntityBase with DeclaredOnly, so reflection finds it only while
            // EntityBase itself declares Id and its auto-property backing field. PreferField makes
            // EF read and write that field directly instead of going through the property. Throw
            // means changing Id on an entity that is already saved raises an exception, and OnAdd
            // lets EF supply a value when a new entity is added.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(System.Guid),
                propertyInfo: typeof(WelreLio.Core.Model.EntityBase).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.EntityBase).GetField("<Id>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                providerPropertyType: typeof(string));

            // A Guid is written as ToString("D"), which has 32 hex digits and 4 hyphens, so 36
            // characters, matching size 36, and is read back with new Guid(string). The comparers
            // use plain value equality and return the Guid itself as the snapshot, which is enough
            // because Guid is a value type. The JSON reader/writer wraps the string reader with
            // the same converter, so JSON output uses the same text form as the column.
            id.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.Guid, string>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<string>)Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v))));
            // The sentinel is given in provider form, the "D" text of Guid.Empty; an Id equal to
            // it counts as not yet set, which is the case where OnAdd generation applies.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Column name matches the property name.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // BrainId comes from SyncEntityBase, is a required Guid, and has no value generation
            // and no after-save rule, so EF never fills it in and allows it to change.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(System.Guid),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("BrainId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<BrainId>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                providerPropertyType: typeof(string));

            // Same 36-character "D" text mapping as Id, so both columns hold the same Guid format
            // and can be compared as text.
            brainId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.Guid, string>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<string>)Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v))));
            // Guid.Empty, given in its text form, is the sentinel for BrainId as well.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // CreationDateTime is a required DateTime declared on SyncEntityBase and accessed
            // through its backing field.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(System.DateTime),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("CreationDateTime", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<CreationDateTime>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField);

            // The DateTime is stored as its Ticks count in an INTEGER column, where one tick is
            // 100 nanoseconds, so one second adds 10,000,000. Only the tick count is written:
            // DateTimeKind is not stored, and a value read back with new DateTime(ticks) has Kind
            // Unspecified. DateTime.Equals compares ticks alone, so two values that differ only in
            // Kind count as equal during change tracking.
            creationDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.DateTime, long>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<long>)Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v))));
            // A stored 0 is tick zero, which is DateTime.MinValue, so a CreationDateTime left at
            // default(DateTime) matches the sentinel.
            creationDateTime.SetSentinelFromProviderValue(0L);
            // Column name matches the property name.
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // ModificationDateTime is mapped exactly like CreationDateTime: a required DateTime on
            // SyncEntityBase.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(System.DateTime),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("ModificationDateTime", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField);

            // Same ticks-to-INTEGER conversion as CreationDateTime, so both columns can be
            // compared numerically in SQL.
            modificationDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.DateTime, long>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<long>)Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v))));
            // Tick zero, that is DateTime.MinValue, is the sentinel, as for CreationDateTime.
            modificationDateTime.SetSentinelFromProviderValue(0L);
            // Column name matches the property name.
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // Unlike the other properties, this one is declared on SyncPoint itself rather than on
            // a base class, and it is nullable.
            var nullableSyncPointDateTime = runtimeEntityType.AddProperty(
                "NullableSyncPointDateTime",
                typeof(System.Nullable<System.DateTime>),
                propertyInfo: typeof(WelreLio.Core.Model.SyncPoint).GetProperty("NullableSyncPointDateTime", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncPoint).GetField("<NullableSyncPointDateTime>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true);

            // The converter is written for a non-nullable DateTime; EF applies it only to values
            // that are present and stores a missing value as NULL. The comparer treats two values
            // as equal when both are null, or when both are present with the same ticks; a null
            // value hashes to 0.
            nullableSyncPointDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.DateTime>>((v1, v2) => v1.HasValue && v2.HasValue && (System.DateTime)v1 == (System.DateTime)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.DateTime)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.DateTime>)(System.DateTime)v : null),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.DateTime>>((v1, v2) => v1.HasValue && v2.HasValue && (System.DateTime)v1 == (System.DateTime)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.DateTime)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.DateTime>)(System.DateTime)v : null),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.DateTime, long>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<long>)Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v))));
            // The column name differs from the property name: the property
            // NullableSyncPointDateTime is stored in column SyncPointDateTime, which raw SQL and
            // migrations must use. No sentinel is set here, as with the other nullable properties.
            nullableSyncPointDateTime.AddAnnotation("Relational:ColumnName", "SyncPointDateTime");

            // SyncReceivedId is an optional Guid from SyncEntityBase, stored as text when present.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(System.Nullable<System.Guid>),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncReceivedId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true,
                providerPropertyType: typeof(string));

            // A Guid that is present uses the same 36-character "D" text as Id; null stays NULL.
            // Equality holds when both values are null, or when both are present and equal.
            syncReceivedId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.Guid>>((v1, v2) => v1.HasValue && v2.HasValue && (System.Guid)v1 == (System.Guid)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.Guid>)(System.Guid)v : null),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.Guid>>((v1, v2) => v1.HasValue && v2.HasValue && (System.Guid)v1 == (System.Guid)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.Guid>)(System.Guid)v : null),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.Guid, string>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<string>)Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v))));
            // The column name differs from the property name: SyncReceivedId is stored in column
            // SyncUpdateId, and any SQL written against the table has to use that name.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // SyncSentId is another optional Guid from SyncEntityBase, mapped the same way as
            // SyncReceivedId.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(System.Nullable<System.Guid>),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncSentId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<SyncSentId>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true,
                providerPropertyType: typeof(string));

            // Same nullable Guid-to-text mapping, with both-null counting as equal and null
            // hashing to 0.
            syncSentId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.Guid>>((v1, v2) => v1.HasValue && v2.HasValue && (System.Guid)v1 == (System.Guid)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.Guid>)(System.Guid)v : null),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.Guid>>((v1, v2) => v1.HasValue && v2.HasValue && (System.Guid)v1 == (System.Guid)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.Guid>)(System.Guid)v : null),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.Guid, string>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<string>)Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.Guid, string>(v => v.ToString("D"), v => new System.Guid(v))));
            // Unlike SyncReceivedId, this column keeps the property's own name.
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // SyncUpdateDateTime is an optional DateTime from SyncEntityBase.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(System.Nullable<System.DateTime>),
                propertyInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncUpdateDateTime", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(WelreLio.Core.Model.SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true);

            // A value that is present is stored as its tick count in INTEGER, and null stays NULL,
            // as with NullableSyncPointDateTime.
            syncUpdateDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v)),
                comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.DateTime>>((v1, v2) => v1.HasValue && v2.HasValue && (System.DateTime)v1 == (System.DateTime)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.DateTime)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.DateTime>)(System.DateTime)v : null),
                keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<System.Nullable<System.DateTime>>((v1, v2) => v1.HasValue && v2.HasValue && (System.DateTime)v1 == (System.DateTime)v2 || !v1.HasValue && !v2.HasValue, v => v.HasValue ? ((System.DateTime)v).GetHashCode() : 0, v => v.HasValue ? (System.Nullable<System.DateTime>)(System.DateTime)v : null),
                providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<System.DateTime, long>((Microsoft.EntityFrameworkCore.Storage.Json.JsonValueReaderWriter<long>)Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<System.DateTime, long>(v => v.Ticks, v => new System.DateTime(v))));
            // Column name matches the property name.
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // The key has one column, Id, so each row is identified by its Guid text alone.
            var key__ = runtimeEntityType.AddKey(
                new[] { id });
            // Making this key primary is what lets EF track entity identity and build UPDATE and
            // DELETE statements by Id.
            runtimeEntityType.SetPrimaryKey(key__);

            // The entity type is returned with its properties and key but without table
            // annotations; CreateAnnotations adds those.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds relational annotations to the entity type that Create returned.
        /// </summary>
        public static void CreateAnnotations(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // A null function name means the entity is not mapped to a table-valued function.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            // A null schema leaves the table in the database's default schema.
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            // A null SQL query means rows come from the table and not from a defining query.
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows of this entity live in the SyncPoints table; changing this string changes the
            // table EF reads and writes.
            runtimeEntityType.AddAnnotation("Relational:TableName", "SyncPoints");
            // Null view name and view schema mean the entity is mapped to no view, only to the
            // table above.
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
