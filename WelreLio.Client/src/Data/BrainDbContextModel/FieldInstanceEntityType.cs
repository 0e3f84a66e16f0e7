/*
 * Tells EF Core how FieldInstance objects map to rows of a SQLite table, using the prebuilt
 * runtime-model API instead of building the model by convention. Create registers the entity type,
 * adds twelve properties taken from FieldInstance and from its base classes EntityBase and
 * SyncEntityBase, gives each one a type mapping and a column name, and ends by making Id the
 * primary key. Guids go to and from the database as 36-character text, DateTime values as 64-bit
 * tick counts, and the SourceType enum as an int, while DecimalValue and TextValue use the
 * provider's own mappings. CreateAnnotations takes the entity type that Create returned, adds the
 * table-level mapping and then passes it to the optional Customize hook. The two methods share
 * nothing except that entity type, so Create has to run before CreateAnnotations for this entity.
 */
namespace WelreLio.Client.Data.BrainDbContextModel
{
    internal partial class FieldInstanceEntityType
    {
        /// <summary>
        /// Builds the compiled runtime model for FieldInstance: each property is bound to its
        /// auto-property backing field and given the SQLite type mapping chosen at model build
        /// time, so no conventions run at startup and changes to the entity classes require
        /// regenerating this file.
        /// </summary>
        public static Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            // The entity is registered under the full name of the FieldInstance CLR type, together
            // with the type itself. baseEntityType defaults to null, so unless a caller passes one
            // this entity has no mapped base type. Every property added below belongs directly to
            // this entity type, even those declared on EntityBase or SyncEntityBase, and all of
            // them are stored in the one table named in CreateAnnotations.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.FieldInstance",
                typeof(global::WelreLio.Core.Model.FieldInstance),
                baseEntityType);

            // Id is generated when the entity is added and, because afterSaveBehavior is Throw,
            // changing it after the row is saved makes SaveChanges throw; assign a key before
            // adding or leave it to generation, never afterwards.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Core.Model.EntityBase).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.EntityBase).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // The key is stored as text in the 36-character "D" form, for example
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" (32 hex digits plus 4 hyphens), so rows
            // written by any other Guid format would not match this key on lookup and could fail
            // to parse on read.
            id.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36, storeTypeName: null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // A Guid equal to Guid.Empty counts as unset, so on add EF Core generates a new Id
            // instead of inserting the all-zero value; an entity explicitly given an empty Id gets
            // a generated one.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The key column keeps the property's name. Because of the text mapping above, raw SQL
            // that filters by Id has to compare against the lowercase hyphenated text that
            // Guid.ToString("D") writes, not against binary Guid bytes, or it will find no rows.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // BrainId is declared on SyncEntityBase, and both reflection lookups search only that
            // class because of DeclaredOnly, so moving the property to another class in the
            // hierarchy makes GetProperty return null here. With ValueGenerated.Never and
            // PropertySaveBehavior.Save, the application has to set the value itself, and a later
            // change is written on the next SaveChanges.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("BrainId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<BrainId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // The converter writes v.ToString("D") and reads the value back through new Guid(v).
            // The comparers use Guid equality and return the value itself as the snapshot, which
            // is enough for a value type such as Guid. The size of 36 is the exact length of the
            // "D" text, the same as on Id.
            brainId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36, storeTypeName: null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The sentinel is given as provider text and is turned back into a Guid through the
            // converter above. Since BrainId is never generated, a row added without a BrainId is
            // written with that same sentinel text rather than being refused, so nothing in this
            // mapping enforces that every row belongs to a real brain.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The column name matches the property name, and the GetProperty lookup above finds
            // the property by this same string, so renaming BrainId in the entity class has to be
            // matched in both places.
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // CreationDateTime is a non-nullable DateTime on SyncEntityBase. Unlike the Guid
            // properties, it passes no providerPropertyType, so the stored form comes only from
            // the long mapping assigned just below.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(global::System.DateTime),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("CreationDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<CreationDateTime>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // Timestamps are stored as DateTime.Ticks in an INTEGER column, so one second is
            // 10,000,000 ticks; the conversion back uses new DateTime(ticks), which yields Kind
            // Unspecified, so whether a value was UTC or local is lost on the round trip.
            creationDateTime.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(v => v.Ticks, v => new global::System.DateTime(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: default(int?), storeTypeName: "INTEGER"),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.DateTime, long>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(v => v.Ticks, v => new global::System.DateTime(v), null)));
            // A tick count of 0 (DateTime.MinValue) is the unset value; since the column is not
            // generated, an entity saved without setting CreationDateTime is written with 0 rather
            // than rejected.
            creationDateTime.SetSentinelFromProviderValue(0L);
            // Because the column holds tick counts, sorting by it in SQL follows the order of the
            // DateTime values as long as all of them use the same Kind. For example, a value one
            // hour later is stored as a number 36,000,000,000 higher.
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // A zero DecimalValue is the sentinel, so an unset number and an explicit 0 are
            // indistinguishable to EF Core; because the value is never generated both are simply
            // saved as 0.
            var decimalValue = runtimeEntityType.AddProperty(
                "DecimalValue",
                typeof(decimal),
                propertyInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetProperty("DecimalValue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetField("<DecimalValue>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                sentinel: 0m);
            // Decimal values use the SQLite provider's decimal mapping rather than a numeric
            // column; since SQLite has no native decimal type, ordering and arithmetic done inside
            // SQL may not match decimal semantics in .NET.
            decimalValue.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteDecimalTypeMapping.Default;
            // DecimalValue is non-nullable, so every row writes a number here, 0 when none was
            // set, even when the field instance carries its content in TextValue. Code that reads
            // the column cannot use NULL to tell that no number was given.
            decimalValue.AddAnnotation("Relational:ColumnName", "DecimalValue");

            // FieldDefinitionId and SourceId are required Guids stored as text, with Guid.Empty as
            // the unset value; no relationship is configured in this type, so the database does
            // not check that they point at existing rows.
            var fieldDefinitionId = runtimeEntityType.AddProperty(
                "FieldDefinitionId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetProperty("FieldDefinitionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetField("<FieldDefinitionId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // FieldDefinitionId uses the same Guid-as-text mapping as the other required Guids.
            // Change tracking compares old and new values with Guid ==, so assigning an equal Guid
            // leaves the property unmodified and no UPDATE is issued for it.
            fieldDefinitionId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36, storeTypeName: null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The sentinel string is turned back into a Guid through the converter. Since
            // FieldDefinitionId is never generated, the sentinel only affects how EF Core decides
            // whether the value was set; the current value is still written unchanged.
            fieldDefinitionId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Raw SQL that joins field instances to their definitions must use this column, which
            // stores text, so the value on the other side of the join has to be in the same
            // 36-character form for the join to match.
            fieldDefinitionId.AddAnnotation("Relational:ColumnName", "FieldDefinitionId");

            // ModificationDateTime is a non-nullable DateTime on SyncEntityBase and is never
            // generated. Code that edits a FieldInstance has to set it before SaveChanges, because
            // no rule in this model updates it when a row is saved.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(global::System.DateTime),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("ModificationDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // The comparer uses DateTime.Equals, which compares ticks and ignores Kind. For
            // example, a UTC value and a local value with the same tick count compare as equal, so
            // changing only Kind does not mark the property modified and is not saved. The stored
            // long itself carries no Kind either.
            modificationDateTime.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(v => v.Ticks, v => new global::System.DateTime(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: default(int?), storeTypeName: "INTEGER"),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.DateTime, long>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(v => v.Ticks, v => new global::System.DateTime(v), null)));
            // Same rule as CreationDateTime: 0 ticks marks an unset ModificationDateTime and is
            // saved as such, as nothing here fills it in.
            modificationDateTime.SetSentinelFromProviderValue(0L);
            // Sync code that compares this column with a remote timestamp reads raw ticks, so both
            // sides have to be in the same time zone convention for the comparison to mean
            // anything.
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // SourceId pairs with SourceType: the id alone does not say which table it refers to,
            // so both must be set together when a value is attached to a record.
            var sourceId = runtimeEntityType.AddProperty(
                "SourceId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetProperty("SourceId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetField("<SourceId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // SourceId uses the same Guid-as-text mapping. The provider comparer compares the
            // stored strings with ordinal ==, and because the converter always writes the same
            // lowercase "D" form, equal Guids always produce equal strings.
            sourceId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36, storeTypeName: null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // As with FieldDefinitionId, this sentinel is turned back into a Guid through the
            // converter. It only marks what EF Core treats as unset, because SourceId is never
            // generated.
            sourceId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // This column and SourceType together identify the record a value belongs to, so a raw
            // SQL lookup for a record's field values has to filter on both columns.
            sourceId.AddAnnotation("Relational:ColumnName", "SourceId");

            // SourceType has the type FieldInstance.EntityType, an enum nested in the entity
            // class. It is required and never generated, so every saved row carries the member the
            // application set, or the enum's zero value if none was set.
            var sourceType = runtimeEntityType.AddProperty(
                "SourceType",
                typeof(global::WelreLio.Core.Model.FieldInstance.EntityType),
                propertyInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetProperty("SourceType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetField("<SourceType>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // SourceType is saved as its underlying int, so reordering or renumbering the enum
            // members changes the meaning of rows already stored; only append new members with new
            // numbers.
            sourceType.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::WelreLio.Core.Model.FieldInstance.EntityType, int>(v => (int)v, v => (global::WelreLio.Core.Model.FieldInstance.EntityType)v, null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::WelreLio.Core.Model.FieldInstance.EntityType>((v1, v2) => object.Equals((object)v1, (object)v2), v => v.GetHashCode(), v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::WelreLio.Core.Model.FieldInstance.EntityType>((v1, v2) => object.Equals((object)v1, (object)v2), v => v.GetHashCode(), v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: default(int?), storeTypeName: "INTEGER"),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::WelreLio.Core.Model.FieldInstance.EntityType, int>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt32ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::WelreLio.Core.Model.FieldInstance.EntityType, int>(v => (int)v, v => (global::WelreLio.Core.Model.FieldInstance.EntityType)v, null)));
            // The enum member with value 0 is treated as unset; as nothing is generated it is
            // still written, so code reading rows cannot tell a deliberate 0 from a default.
            sourceType.SetSentinelFromProviderValue(0);
            // The column holds the enum's int value, not its name, so reading rows in SQL needs
            // the numeric values of FieldInstance.EntityType to interpret them.
            sourceType.AddAnnotation("Relational:ColumnName", "SourceType");

            // SyncReceivedId is a nullable Guid on SyncEntityBase. Its converter is declared for
            // Guid rather than Guid?, and it is applied only to values that are present, so a null
            // property and a NULL column always correspond.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(global::System.Guid?),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncReceivedId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // Sync ids are nullable text columns of up to 36 characters; a null Guid is stored as
            // NULL and never passes through the converter, so a Guid.Empty value and no value
            // remain distinct here.
            syncReceivedId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid?>((v1, v2) => ((v1.HasValue && v2.HasValue) && (global::System.Guid)v1 == (global::System.Guid)v2) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid?>((v1, v2) => ((v1.HasValue && v2.HasValue) && (global::System.Guid)v1 == (global::System.Guid)v2) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36, storeTypeName: null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The property is SyncReceivedId but its column is SyncUpdateId; queries, migrations
            // and raw SQL must use the column name, and renaming either side alone breaks the
            // mapping to existing databases.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // SyncSentId has the same shape as SyncReceivedId: a nullable Guid on SyncEntityBase
            // that is never generated and is written on save whenever it changes.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(global::System.Guid?),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncSentId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<SyncSentId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // The comparer treats two nulls as equal and a null and a value as unequal, and
            // compares two values with Guid ==. The hash of null is 0, and the snapshot either
            // copies the value or keeps null, so going from no value to any Guid counts as a
            // change.
            syncSentId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid?>((v1, v2) => ((v1.HasValue && v2.HasValue) && (global::System.Guid)v1 == (global::System.Guid)v2) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid?>((v1, v2) => ((v1.HasValue && v2.HasValue) && (global::System.Guid)v1 == (global::System.Guid)v2) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? ((global::System.Guid)v).GetHashCode() : 0, v => v.HasValue ? (global::System.Guid?)(global::System.Guid)v : null),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36, storeTypeName: null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // Here the column name matches the property name. No sentinel is set for either sync
            // id, so null is their unset value.
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // SyncUpdateDateTime is a nullable DateTime on SyncEntityBase. Like the two sync ids
            // it is never generated, so it changes only when application code assigns it.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(global::System.DateTime?),
                propertyInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetProperty("SyncUpdateDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // Null stays null in the column; only a present value goes through the ticks
            // conversion, so comparing sync times must treat a null column as never synced rather
            // than as 0.
            syncUpdateDateTime.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(v => v.Ticks, v => new global::System.DateTime(v), null),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime?>((v1, v2) => ((v1.HasValue && v2.HasValue) && (global::System.DateTime)v1 == (global::System.DateTime)v2) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? ((global::System.DateTime)v).GetHashCode() : 0, v => v.HasValue ? (global::System.DateTime?)(global::System.DateTime)v : null),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime?>((v1, v2) => ((v1.HasValue && v2.HasValue) && (global::System.DateTime)v1 == (global::System.DateTime)v2) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? ((global::System.DateTime)v).GetHashCode() : 0, v => v.HasValue ? (global::System.DateTime?)(global::System.DateTime)v : null),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: default(int?), storeTypeName: "INTEGER"),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.DateTime, long>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance, new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(v => v.Ticks, v => new global::System.DateTime(v), null)));
            // Unlike the required timestamps, this column can be NULL, so SQL comparisons against
            // it have to handle NULL explicitly; a plain less-than test leaves those rows out.
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // TextValue is optional and uses the plain SQLite text mapping with no length limit,
            // so an empty string and null are stored differently and both can occur.
            var textValue = runtimeEntityType.AddProperty(
                "TextValue",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetProperty("TextValue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Core.Model.FieldInstance).GetField("<TextValue>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true,
                concurrencyToken: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);
            // TextValue takes SqliteStringTypeMapping.Default unchanged: there is no converter and
            // no size, so the string is stored exactly as given in a TEXT column and compared with
            // the mapping's default string comparison.
            textValue.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            // This column and DecimalValue both sit on every row, so a reader has to decide from
            // elsewhere which of the two holds a row's actual value.
            textValue.AddAnnotation("Relational:ColumnName", "TextValue");

            // The primary key is Id alone; BrainId, FieldDefinitionId and SourceId carry no key or
            // uniqueness here, so duplicate values for the same field on the same record are not
            // prevented by this model.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // The key built from Id becomes the primary key, and key comparisons use the
            // keyComparer set on Id's mapping. Within one context, a second FieldInstance instance
            // with the same Id cannot be tracked alongside the first.
            runtimeEntityType.SetPrimaryKey(key);
            // CreateAnnotations expects this returned entity type, so callers must keep it and
            // pass it on instead of looking the type up again before the table mapping is in
            // place.
            return runtimeEntityType;
        }

        /// <summary>
        /// Sets table-level annotations: rows live in the FieldInstances table, with no schema,
        /// view, SQL query or function mapping; Customize runs last so its changes can override
        /// these values.
        /// </summary>
        public static void CreateAnnotations(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // A null function name means the entity is not mapped to a database function, so
            // queries read from the table named below.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            // No schema is given, so the table name is used without any schema prefix.
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            // A null SQL query means rows are not defined by a custom SQL statement; EF Core
            // queries the table directly.
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // All twelve columns added in Create live in this table. Its name is plural, unlike
            // the class name, so raw SQL and any schema tools have to use FieldInstances.
            runtimeEntityType.AddAnnotation("Relational:TableName", "FieldInstances");
            // With no view name, the entity is mapped only to the table and not to a database
            // view.
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            // The view schema is null as well, which is consistent with the null view name and
            // schema above.
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);

            // Customize receives the entity type only after Create and all six annotations above
            // have run, so an implementation can read or change both the property mappings and the
            // table settings.
            Customize(runtimeEntityType);
        }

        /// <summary>
        /// Optional hook with no body unless another part of this partial class supplies one; if
        /// none does, the call above compiles away.
        /// </summary>
        static partial void Customize(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType);
    }
}
