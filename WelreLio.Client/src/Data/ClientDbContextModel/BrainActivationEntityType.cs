/*
 * Describes the BrainActivation entity to Entity Framework Core for a SQLite store, as a
 * ready-built runtime model rather than one built by conventions. Create registers the entity type
 * on a RuntimeModel, adds its four properties (Id, Accessed, BrainId, UserId), each with a type
 * mapping, comparers and a value converter, and then makes Id the primary key. CreateAnnotations
 * takes that same entity type and attaches the relational annotations that place it in the
 * BrainActivations table. Guid properties are stored as 36-character text, and the DateTime is
 * stored as an integer tick count.
 */
namespace WelreLio.Client.Data.ClientDbContextModel
{
    internal class BrainActivationEntityType
    {
        /// <summary>
        /// Returns the entity type with its properties and key filled in but with no table
        /// annotations yet. baseEntityType defaults to null, which registers BrainActivation with
        /// no parent entity type in the model.
        /// </summary>
        public static Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.BrainActivation",
                typeof(global::WelreLio.Client.Model.BrainActivation),
                baseEntityType);

            // Id is declared on ClientEntityBase, so both reflection lookups use that type; with
            // DeclaredOnly, the same lookups on BrainActivation would return null. PreferField
            // makes EF read and write the auto-property backing field directly, so renaming Id or
            // giving it a hand-written body breaks the lookup. OnAdd lets EF supply a value when
            // an entity is added with Id unset, and Throw makes any change to Id after saving
            // raise an exception.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // The converter writes Guid.ToString("D"), which is 32 hex digits plus 4 hyphens, so
            // 36 characters, matching size 36. It reads the text back with the Guid(string)
            // constructor. Both comparers use Guid equality and return the value itself as the
            // snapshot, because Guid is a struct. The JSON reader/writer applies the same string
            // conversion wherever the value appears in JSON.
            id.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string?>(
                    (v1, v2) => v1 == v2,
                    v => v!.GetHashCode(),
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    size: 36),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string?>(
                    v => v.ToString("D"),
                    v => new global::System.Guid(v!),
                    null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(
                    global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance,
                    new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(
                        v => v.ToString("D"),
                        v => new global::System.Guid(v),
                        null)));

            // The sentinel is given in provider (string) form, so it goes through the converter
            // above. EF compares Id against it to decide whether the key is still unset and needs
            // a generated value.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            id.AddAnnotation("Relational:ColumnName", "Id");
            // Unlike the Guid properties, Accessed gets no nullable, value-generation or
            // providerPropertyType argument. Its stored type comes only from the long converter in
            // its mapping below.
            var accessed = runtimeEntityType.AddProperty(
                "Accessed",
                typeof(global::System.DateTime),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainActivation).GetProperty("Accessed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainActivation).GetField("<Accessed>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField);
            // Stored as a SQLite INTEGER holding DateTime.Ticks, which count 100-nanosecond units,
            // so one second stores as 10,000,000. new DateTime(long) rebuilds values with
            // DateTimeKind.Unspecified, so the Kind of a saved value does not survive a round
            // trip. The comparers use DateTime.Equals, which compares ticks and ignores Kind.
            accessed.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(
                    v => v.Ticks,
                    v => new global::System.DateTime(v),
                    null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.DateTime, long>(
                    global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt64ReaderWriter.Instance,
                    new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(
                        v => v.Ticks,
                        v => new global::System.DateTime(v),
                        null)));

            // 0L converts through the constructor above to a DateTime of zero ticks, the same
            // value as default(DateTime).
            accessed.SetSentinelFromProviderValue(0L);
            accessed.AddAnnotation("Relational:ColumnName", "Accessed");
            // BrainId has no valueGenerated argument, so EF never supplies it, and callers must
            // set it before saving. No foreign key or navigation is added for it in this method,
            // so nothing here ties it to another entity type.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainActivation).GetProperty("BrainId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainActivation).GetField("<BrainId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                providerPropertyType: typeof(string));
            // This mapping matches the one for Id: 36-character "D" text, Guid-equality comparers
            // and the same JSON conversion.
            brainId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string?>(
                    (v1, v2) => v1 == v2,
                    v => v!.GetHashCode(),
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    size: 36),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string?>(
                    v => v.ToString("D"),
                    v => new global::System.Guid(v!),
                    null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(
                    global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance,
                    new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(
                        v => v.ToString("D"),
                        v => new global::System.Guid(v),
                        null)));

            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");
            // UserId is configured like BrainId: a required Guid backed by its auto-property
            // field, with no value generation and no relationship added here.
            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainActivation).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainActivation).GetField("<UserId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                providerPropertyType: typeof(string));
            userId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string?>(
                    (v1, v2) => v1 == v2,
                    v => v!.GetHashCode(),
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    size: 36),
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string?>(
                    v => v.ToString("D"),
                    v => new global::System.Guid(v!),
                    null),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(
                    global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance,
                    new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(
                        v => v.ToString("D"),
                        v => new global::System.Guid(v),
                        null)));

            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            userId.AddAnnotation("Relational:ColumnName", "UserId");
            // The key has exactly one part, Id. SetPrimaryKey makes it the identity EF uses to
            // track entities and to find rows when updating or deleting.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            return runtimeEntityType;
        }

        /// <summary>
        /// Takes the entity type returned by Create and adds only the relational annotations. It
        /// changes no properties or keys.
        /// </summary>
        public static void CreateAnnotations(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // The null function, schema, SQL query and view annotations mean the entity is read
            // from no function, raw query or view. Its table is left in the database's default
            // schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows for this entity live in the BrainActivations table, with columns named after
            // the annotations added in Create.
            runtimeEntityType.AddAnnotation("Relational:TableName", "BrainActivations");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
