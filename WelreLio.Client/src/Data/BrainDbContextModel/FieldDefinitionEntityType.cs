/*
 * Describes the FieldDefinition entity to Entity Framework Core as runtime metadata for a SQLite
 * store: its nine properties, how each converts to a column value, and its primary key. Create
 * adds the entity type to a RuntimeModel. It registers each property with its CLR accessors, save
 * behavior, value comparers and provider conversion, then makes Id the primary key.
 * CreateAnnotations takes the entity type that Create returns, so it can only run after Create; it
 * maps the type to the FieldDefinitions table and then hands it to the Customize hook. Guids are
 * stored as 36-character text, DateTimes as tick counts in INTEGER columns, and the data type enum
 * as its integer value.
 */
#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.BrainDbContextModel
{
    internal partial class FieldDefinitionEntityType
    {
        /// <summary>
        /// Builds and returns the FieldDefinition entity type inside the given model. When
        /// baseEntityType is null, FieldDefinition is registered with no base type in EF metadata,
        /// even though its CLR properties are declared on EntityBase and SyncEntityBase. Properties
        /// are added one by one in alphabetical order and the key last, because AddKey needs the Id
        /// property object that AddProperty returned.
        /// </summary>
        public static Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType baseEntityType = null)
        {
            // The first argument is the name EF uses to find this entity type in the model, and
            // the second is the CLR type whose instances are tracked. Both must agree with
            // FieldDefinition, or lookups by type and by name would diverge.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.FieldDefinition",
                typeof(global::WelreLio.Core.Model.FieldDefinition),
                baseEntityType);

            // Id is declared on EntityBase, so the property and its auto-property backing field
            // are looked up there with DeclaredOnly. Searching FieldDefinition with DeclaredOnly
            // would return null for inherited members. OnAdd means a value is generated when an
            // entity is added with an unset Id. Throw as the after-save behavior makes EF reject
            // any change to Id once the row has been saved. The provider type is string because
            // the Guid is written as text.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Core.Model.EntityBase).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.EntityBase).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // The mapping starts from the SQLite string mapping and adds Guid conversion. The
            // converter writes the "D" format: 32 hex digits in five groups joined by 4 hyphens,
            // which is 36 characters and matches size 36. Reading parses the text back with new
            // Guid(string). The comparers detect changes and key equality on the Guid side, and
            // compare stored strings on the provider side. The snapshot lambda returns the value
            // itself, which is enough because Guid is a value type.
            id.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                    (global::System.Guid v) => v.GetHashCode(),
                    (global::System.Guid v) => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                    (global::System.Guid v) => v.GetHashCode(),
                    (global::System.Guid v) => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(
                    (global::System.Guid v) => v.ToString("D"),
                    (string v) => new global::System.Guid(v)),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>((global::System.Guid v) => v.ToString("D"), (string v) => new global::System.Guid(v))));
            // The sentinel is given in provider form and converted back through the converter, so
            // it corresponds to the default Guid. EF treats an Id equal to it as unset, and that
            // is the case where OnAdd generation applies.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Column name matches the property name; renaming either side means changing this
            // annotation to keep the SQL in line with the table.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // BrainId lives on SyncEntityBase and is never generated by EF, so the caller must
            // assign it. Save for both before- and after-save behavior means it is written on
            // insert and may also be changed and written on later updates, unlike Id.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("BrainId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<BrainId>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // Same Guid-to-text mapping as Id: the "D" format gives a 36-character string, and
            // parsing reverses it on read. Because the mapping is repeated per property, a change
            // to the Guid storage format must be made in every one of these blocks, including the
            // JSON reader/writer.
            brainId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                    (global::System.Guid v) => v.GetHashCode(),
                    (global::System.Guid v) => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                    (global::System.Guid v) => v.GetHashCode(),
                    (global::System.Guid v) => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(
                    (global::System.Guid v) => v.ToString("D"),
                    (string v) => new global::System.Guid(v)),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>((global::System.Guid v) => v.ToString("D"), (string v) => new global::System.Guid(v))));
            // As with Id, the sentinel maps to the default Guid. Since BrainId is never generated,
            // the sentinel only tells EF whether the value looks unset; it does not trigger
            // generation.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // CreationDateTime has no providerPropertyType argument, unlike the Guid properties,
            // yet its mapping below still converts it to a long. It is saved on insert and on
            // updates alike, so EF does not protect it from later changes.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(global::System.DateTime),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("CreationDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<CreationDateTime>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // Stored as DateTime.Ticks in an INTEGER column and rebuilt with new DateTime(ticks).
            // One second is 10,000,000 ticks, so a value one day after DateTime.MinValue is stored
            // as 864,000,000,000. Only Ticks are written, so DateTimeKind is not kept, and a value
            // read back has Kind Unspecified. Equality uses DateTime.Equals, which compares ticks
            // only, so two values differing only in Kind compare equal.
            creationDateTime.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>(
                    (global::System.DateTime v1, global::System.DateTime v2) => v1.Equals(v2),
                    (global::System.DateTime v) => v.GetHashCode(),
                    (global::System.DateTime v) => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>(
                    (global::System.DateTime v1, global::System.DateTime v2) => v1.Equals(v2),
                    (global::System.DateTime v) => v.GetHashCode(),
                    (global::System.DateTime v) => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(
                    (global::System.DateTime v) => v.Ticks,
                    (long v) => new global::System.DateTime(v)),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.DateTime, long>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>((global::System.DateTime v) => v.Ticks, (long v) => new global::System.DateTime(v))));
            // A provider value of 0 ticks converts back to DateTime.MinValue, the default
            // DateTime, which EF treats as unset for this property.
            creationDateTime.SetSentinelFromProviderValue(0L);
            // Column name matches the property; keep both in step with the table schema.
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // DataType is declared on FieldDefinition itself, so reflection targets that type here
            // rather than a base class. It is never generated and is always written on insert and
            // update.
            var dataType = runtimeEntityType.AddProperty(
                "DataType",
                typeof(global::WelreLio.Core.Model.FieldDataType),
                propertyInfo: typeof(global::WelreLio.Core.Model.FieldDefinition).GetProperty("DataType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.FieldDefinition).GetField("<DataType>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // The enum is stored as its underlying integer through casts in both directions, in an
            // INTEGER column. A member with value 3 is written as 3, and a stored 3 is read back
            // as that member. A stored integer with no matching member is still cast without
            // error. The CLR comparer boxes both values and uses object.Equals. The provider hash
            // is the int itself.
            dataType.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::WelreLio.Core.Model.FieldDataType>(
                    (global::WelreLio.Core.Model.FieldDataType v1, global::WelreLio.Core.Model.FieldDataType v2) => object.Equals((object)v1, (object)v2),
                    (global::WelreLio.Core.Model.FieldDataType v) => v.GetHashCode(),
                    (global::WelreLio.Core.Model.FieldDataType v) => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::WelreLio.Core.Model.FieldDataType>(
                    (global::WelreLio.Core.Model.FieldDataType v1, global::WelreLio.Core.Model.FieldDataType v2) => object.Equals((object)v1, (object)v2),
                    (global::WelreLio.Core.Model.FieldDataType v) => v.GetHashCode(),
                    (global::WelreLio.Core.Model.FieldDataType v) => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    (int v) => v,
                    (int v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::WelreLio.Core.Model.FieldDataType, int>(
                    (global::WelreLio.Core.Model.FieldDataType v) => (int)v,
                    (int v) => (global::WelreLio.Core.Model.FieldDataType)v),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::WelreLio.Core.Model.FieldDataType, int>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt32ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::WelreLio.Core.Model.FieldDataType, int>((global::WelreLio.Core.Model.FieldDataType v) => (int)v, (int v) => (global::WelreLio.Core.Model.FieldDataType)v)));
            // A provider value of 0 casts to the enum member with value 0, or to the default enum
            // value if none is declared, and EF treats that as unset.
            dataType.SetSentinelFromProviderValue(0);
            // Column name matches the property name.
            dataType.AddAnnotation("Relational:ColumnName", "DataType");

            // Like CreationDateTime, this comes from SyncEntityBase, is never generated by EF, and
            // is written on every insert and update, so the caller must set it.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(global::System.DateTime),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("ModificationDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // Same ticks conversion as CreationDateTime: Ticks out, new DateTime(ticks) back,
            // INTEGER column. DateTimeKind is not kept across a round trip.
            modificationDateTime.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>(
                    (global::System.DateTime v1, global::System.DateTime v2) => v1.Equals(v2),
                    (global::System.DateTime v) => v.GetHashCode(),
                    (global::System.DateTime v) => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>(
                    (global::System.DateTime v1, global::System.DateTime v2) => v1.Equals(v2),
                    (global::System.DateTime v) => v.GetHashCode(),
                    (global::System.DateTime v) => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(
                    (global::System.DateTime v) => v.Ticks,
                    (long v) => new global::System.DateTime(v)),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.DateTime, long>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>((global::System.DateTime v) => v.Ticks, (long v) => new global::System.DateTime(v))));
            // Zero ticks maps back to DateTime.MinValue, the value EF treats as unset here.
            modificationDateTime.SetSentinelFromProviderValue(0L);
            // Column name matches the property name.
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // Name is the only property stored as plain text with no conversion. nullable: true
            // lets the column hold NULL and lets Name be null when saved.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Core.Model.FieldDefinition).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.FieldDefinition).GetField("<Name>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // The default SQLite string mapping is used unchanged. No converter, size limit or
            // custom comparers are set, so strings compare with the mapping's default comparer.
            name.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            // Column name matches the property name.
            name.AddAnnotation("Relational:ColumnName", "Name");

            // A nullable Guid declared on SyncEntityBase. It is stored as text like the other
            // Guids, but NULL is allowed and no sentinel is set.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(global::System.Guid?),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncReceivedId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // The comparers treat two values as equal when both are null, or when both have values
            // and the Guids are equal; a null value hashes to 0. The converter is typed Guid to
            // string, not Guid? to string, so it only handles non-null values, and a null stays
            // NULL in the column. A set value becomes the same 36-character "D" string used by Id.
            syncReceivedId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Nullable<global::System.Guid>>(
                    (global::System.Nullable<global::System.Guid> v1, global::System.Nullable<global::System.Guid> v2) => (v1.HasValue && v2.HasValue && ((global::System.Guid)v1 == (global::System.Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0,
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Nullable<global::System.Guid>>(
                    (global::System.Nullable<global::System.Guid> v1, global::System.Nullable<global::System.Guid> v2) => (v1.HasValue && v2.HasValue && ((global::System.Guid)v1 == (global::System.Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0,
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(
                    (global::System.Guid v) => v.ToString("D"),
                    (string v) => new global::System.Guid(v)),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>((global::System.Guid v) => v.ToString("D"), (string v) => new global::System.Guid(v))));
            // The column name differs from the property name: SyncReceivedId is read from and
            // written to the SyncUpdateId column. Queries on this property must use that column
            // name in SQL. Renaming the column or property requires updating this annotation.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // A second nullable Guid from SyncEntityBase, mapped the same way as SyncReceivedId
            // except for its column name.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(global::System.Guid?),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncSentId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<SyncSentId>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // Null-aware comparers and the non-null Guid-to-text converter behave exactly as for
            // SyncReceivedId. Null stays NULL, and a set value is stored as the 36-character "D"
            // string.
            syncSentId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Nullable<global::System.Guid>>(
                    (global::System.Nullable<global::System.Guid> v1, global::System.Nullable<global::System.Guid> v2) => (v1.HasValue && v2.HasValue && ((global::System.Guid)v1 == (global::System.Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0,
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Nullable<global::System.Guid>>(
                    (global::System.Nullable<global::System.Guid> v1, global::System.Nullable<global::System.Guid> v2) => (v1.HasValue && v2.HasValue && ((global::System.Guid)v1 == (global::System.Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0,
                    (global::System.Nullable<global::System.Guid> v) => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(
                    (global::System.Guid v) => v.ToString("D"),
                    (string v) => new global::System.Guid(v)),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>((global::System.Guid v) => v.ToString("D"), (string v) => new global::System.Guid(v))));
            // Here the column name matches the property name, unlike SyncReceivedId.
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // A nullable DateTime from SyncEntityBase stored as ticks. NULL is allowed, and no
            // sentinel is set for it.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(global::System.DateTime?),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncUpdateDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // Two values are equal if both are null or both hold equal DateTimes; a null value
            // hashes to 0. The converter is typed DateTime to long and handles only non-null
            // values, so a null stays NULL. A set value is stored as its Ticks, and the Kind is
            // dropped as with the other DateTime properties.
            syncUpdateDateTime.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Nullable<global::System.DateTime>>(
                    (global::System.Nullable<global::System.DateTime> v1, global::System.Nullable<global::System.DateTime> v2) => (v1.HasValue && v2.HasValue && ((global::System.DateTime)v1 == (global::System.DateTime)v2)) || (!v1.HasValue && !v2.HasValue),
                    (global::System.Nullable<global::System.DateTime> v) => v.HasValue ? ((global::System.DateTime)v).GetHashCode() : 0,
                    (global::System.Nullable<global::System.DateTime> v) => v.HasValue ? (global::System.DateTime?)(global::System.DateTime)v : null),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Nullable<global::System.DateTime>>(
                    (global::System.Nullable<global::System.DateTime> v1, global::System.Nullable<global::System.DateTime> v2) => (v1.HasValue && v2.HasValue && ((global::System.DateTime)v1 == (global::System.DateTime)v2)) || (!v1.HasValue && !v2.HasValue),
                    (global::System.Nullable<global::System.DateTime> v) => v.HasValue ? ((global::System.DateTime)v).GetHashCode() : 0,
                    (global::System.Nullable<global::System.DateTime> v) => v.HasValue ? (global::System.DateTime?)(global::System.DateTime)v : null),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(
                    (global::System.DateTime v) => v.Ticks,
                    (long v) => new global::System.DateTime(v)),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.DateTime, long>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>((global::System.DateTime v) => v.Ticks, (long v) => new global::System.DateTime(v))));
            // Column name matches the property name.
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // Only Id forms the key. A key must use a property object returned by AddProperty on
            // this same entity type, so it is added after all properties exist.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // Making this key primary gives EF its identity for tracking. With the Throw
            // after-save behavior set on Id, a saved entity's identity cannot be changed through
            // EF.
            runtimeEntityType.SetPrimaryKey(key);

            // The caller receives the populated entity type. Table mapping has not been applied
            // yet; that is the job of CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds relational annotations to the entity type built by Create, so it needs that
        /// instance and must run after Create. It ends by calling Customize on the same instance.
        /// </summary>
        public static void CreateAnnotations(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // Null function, schema and SQL-query annotations mean the entity is not mapped to a
            // table-valued function or raw SQL and uses no explicit schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // The only non-null mapping target: rows for FieldDefinition live in the
            // FieldDefinitions table. The column-name annotations in Create refer to columns of
            // this table.
            runtimeEntityType.AddAnnotation("Relational:TableName", "FieldDefinitions");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);

            // Customize runs last, so any adjustments it makes see every annotation above. If no
            // implementing part of this partial class defines it, the call does nothing.
            Customize(runtimeEntityType);
        }

        /// <summary>
        /// A partial method with no body and a void return. A second part of this partial class may
        /// implement it to adjust the entity type after the standard annotations have been added.
        /// </summary>
        static partial void Customize(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType);
    }
}
