/*
 * Builds the Entity Framework Core runtime metadata for the BrainAutoSync entity in a SQLite
 * database. Create registers the entity type on the given RuntimeModel, adds its properties with
 * reflection accessors, save rules and type mappings, and then makes Id the primary key. Every
 * Guid property follows one pattern: it is stored as 36-character text through a Guid-to-string
 * converter, and the all-zero text serves as its sentinel. CreateAnnotations separately attaches
 * the table-level relational annotations to an entity type such as the one Create returns.
 */
namespace WelreLio.Client.Data.ClientDbContextModel
{
    /// <summary>
    /// Holds no state of its own; both static methods act only on the metadata objects passed to
    /// them.
    /// </summary>
    internal class BrainAutoSyncEntityType
    {
        /// <summary>
        /// The order of steps matters: each property must exist before AddKey can reference it, and
        /// the key must exist before SetPrimaryKey. Because baseEntityType defaults to null, the
        /// entity has no base type in the model unless a caller passes one, so Id reaches it
        /// through reflection on ClientEntityBase rather than through model inheritance.
        /// </summary>
        public static Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            // AddEntityType registers the type on the model itself, so every property and key
            // added below goes straight into that model.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.BrainAutoSync",
                typeof(global::WelreLio.Client.Model.BrainAutoSync),
                baseEntityType);

            // Id is declared on ClientEntityBase, so the lookup uses that type. With DeclaredOnly,
            // asking BrainAutoSync for Id would return null and fail at the null-forgiving
            // operator.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));

            // Ids are stored as "D" text: 32 hex digits plus 4 hyphens gives the 36-character
            // size. Rows are matched on this text, so changing the format would stop existing rows
            // from matching.
            id.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The sentinel is the default Guid in its stored text form. An Id equal to it counts
            // as unset, so OnAdd generates a new value when the entity is added.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Id accepts an explicit value on insert, but throws if it is changed after the row
            // has been saved, which keeps the key stable for tracked rows.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // AutoSync is never generated, and it is written both on insert and on later updates.
            // Its sentinel, false, is the default value of bool.
            var autoSync = runtimeEntityType.AddProperty(
                "AutoSync",
                typeof(bool),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainAutoSync).GetProperty("AutoSync", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainAutoSync).GetField("<AutoSync>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                sentinel: false);

            // The flag is stored as an INTEGER column without a converter, so store and model
            // values are compared as bool directly.
            autoSync.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.BoolTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: null, comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<bool>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<bool>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<bool>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v));
            // Column names match the property names here and for every other property, so renaming
            // a property alone leaves the column name unchanged.
            autoSync.AddAnnotation("Relational:ColumnName", "AutoSync");

            // BrainId is never generated, so the caller must set it. If it is left unset, the
            // default Guid is written as the all-zero text. Unlike Id, it may be changed after the
            // row has been saved. Create declares no foreign key or navigation for it.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainAutoSync).GetProperty("BrainId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainAutoSync).GetField("<BrainId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));

            // This is the same text mapping as Id. For example, a Guid is written in its
            // 8-4-4-4-12 hyphenated groups, in lowercase hex. Reading goes through new Guid(v),
            // which throws FormatException when a stored text is not a valid Guid.
            brainId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The sentinel must match the text form written by the converter above, or the default
            // value would not be recognised.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The column is named BrainId, the same as the property.
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // UserId mirrors BrainId: it has no value generation, it is saved on insert and on
            // update, and it is stored as text through a string provider type.
            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainAutoSync).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainAutoSync).GetField("<UserId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));

            // Each property builds its own converter and comparer instances. The JSON
            // reader-writer wraps the same "D" converter, so a value read or written as JSON uses
            // the same text as the column. The comparers compare Guids with ==, and because Guid
            // is a value type, the snapshot lambda v => v copies it.
            userId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The sentinel is set from the provider text, so it has to match the converter output
            // exactly.
            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The column is named UserId, the same as the property.
            userId.AddAnnotation("Relational:ColumnName", "UserId");
            // Only Id forms the key. Nothing in this mapping makes the user and base pair unique.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // AddKey on its own only declares a key. SetPrimaryKey makes it the primary key, which
            // change tracking uses to identify each row, comparing values with the keyComparer
            // given to Id.
            runtimeEntityType.SetPrimaryKey(key);


            // The entity type is already held by the model. Returning it lets the caller keep
            // working with it, for example by passing it to CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// The null function, query and view annotations leave the entity mapped only to the
        /// BrainAutoSync table.
        /// </summary>
        public static void CreateAnnotations(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // A null function name means the entity is not mapped to a database function.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            // With a null schema, the table name is used without a schema qualifier.
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            // A null SQL query means rows are not read through a custom query.
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // This names the table that every column added in Create belongs to.
            runtimeEntityType.AddAnnotation("Relational:TableName", "BrainAutoSync");
            // A null view name keeps the entity off any view.
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            // The view schema is null as well, matching the absence of a view.
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
