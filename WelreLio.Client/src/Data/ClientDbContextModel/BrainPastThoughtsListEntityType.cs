/*
 * Builds Entity Framework Core runtime metadata for the BrainPastThoughtsList entity on a SQLite
 * store. Create adds the entity type to the given RuntimeModel, defines its four properties and
 * makes Id the primary key, then returns the new entity type. CreateAnnotations takes that
 * returned entity type and maps it to a table. Create must therefore run first. The three Guid
 * properties are stored as 36-character text, converted with the "D" format on write and parsed
 * back with the Guid constructor on read.
 */
namespace WelreLio.Client.Data.ClientDbContextModel
{
    /// <summary>
    /// Holds only static builders, so no instance state is shared between calls.
    /// </summary>
    internal class BrainPastThoughtsListEntityType
    {
        /// <summary>
        /// When baseEntityType is null the entity is registered with no base entity type in the
        /// model. Properties are added one by one and the key is added last, because AddKey needs
        /// the Id property to exist already.
        /// </summary>
        public static Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            // The name string and the CLR type passed here must both refer to the same entity
            // class in the model.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.BrainPastThoughtsList",
                typeof(global::WelreLio.Client.Model.BrainPastThoughtsList),
                baseEntityType);

            // Id is looked up on ClientEntityBase rather than on BrainPastThoughtsList, because
            // DeclaredOnly only finds members declared on that exact type. The backing field is
            // found by the auto-property field name. With OnAdd the value is generated when the
            // row is added, and with afterSaveBehavior Throw any change to Id after saving raises
            // an exception.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                maxLength: default(int?),
                unicode: default(bool?),
                precision: default(int?),
                scale: default(int?),
                providerPropertyType: typeof(string));
            // This default SQLite string mapping is only a template. It is cloned below into the
            // Guid-to-text mapping and is not assigned as is.
            var iDSentinel = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;

            // Equality uses Guid ==, hashing uses GetHashCode, and the snapshot returns the value
            // itself, since a Guid is a value type and needs no deep copy.
            var iDComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                (global::System.Guid v) => v.GetHashCode(),
                (global::System.Guid v) => v);

            // Same logic as the comparer above, used when Id values are compared as keys.
            var iDKeyComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                (global::System.Guid v) => v.GetHashCode(),
                (global::System.Guid v) => v);

            // Compares the stored text form with string ==, which is an ordinal comparison. Two
            // texts that differ only in letter case therefore count as different.
            var iDProviderComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>(
                (string v1, string v2) => v1 == v2,
                (string v) => v.GetHashCode(),
                (string v) => v);

            // Size 36 matches the "D" format, 32 hex digits plus 4 hyphens in 8-4-4-4-12 groups.
            // Reading uses new Guid(string), which throws a FormatException on malformed column
            // text. The JSON reader and writer wrap an identical converter, so JSON values take
            // the same text form as the column.
            id.TypeMapping = iDSentinel.Clone(new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), comparer: iDComparer, keyComparer: iDKeyComparer, providerValueComparer: iDProviderComparer, converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v)), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v))));
            // The provider text converts to Guid.Empty, which becomes the sentinel. Because Id is
            // generated on add, an Id equal to Guid.Empty is treated as not set, and a value is
            // generated for it.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            id.AddAnnotation("Relational:ColumnName", "Id");

            // Unlike Id, BrainId is never generated and may be changed after saving. It is a plain
            // column here and takes part in no key.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainPastThoughtsList).GetProperty("BrainId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainPastThoughtsList).GetField("<BrainId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                maxLength: default(int?),
                unicode: default(bool?),
                precision: default(int?),
                scale: default(int?),
                providerPropertyType: typeof(string));
            var brainIdSentinel = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;

            // Same value-based comparers as Id, since BrainId uses the same Guid-to-text storage.
            var brainIdComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                (global::System.Guid v) => v.GetHashCode(),
                (global::System.Guid v) => v);

            var brainIdKeyComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                (global::System.Guid v) => v.GetHashCode(),
                (global::System.Guid v) => v);

            var brainIdProviderComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>(
                (string v1, string v2) => v1 == v2,
                (string v) => v.GetHashCode(),
                (string v) => v);

            // Uses the same 36-character "D" text format as Id, so the stored texts are directly
            // comparable.
            brainId.TypeMapping = brainIdSentinel.Clone(new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), comparer: brainIdComparer, keyComparer: brainIdKeyComparer, providerValueComparer: brainIdProviderComparer, converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v)), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v))));
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // SerializedPastThoughtsList is nullable text with no value generation. Unlike the
            // Guid properties, no backing field is passed here.
            var serializedPastThoughtsList = runtimeEntityType.AddProperty(
                "SerializedPastThoughtsList",
                typeof(global::System.String),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainPastThoughtsList).GetProperty("SerializedPastThoughtsList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: true,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                maxLength: default(int?),
                unicode: default(bool?),
                precision: default(int?),
                scale: default(int?));
            // Assigns the default string mapping directly, with no converter and no size, because
            // the property is already a string.
            serializedPastThoughtsList.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            // The column name differs from the property name. Raw SQL must use PastThoughtsList,
            // while LINQ queries use SerializedPastThoughtsList.
            serializedPastThoughtsList.AddAnnotation("Relational:ColumnName", "PastThoughtsList");

            // UserId is configured like BrainId: required, never generated, editable after save,
            // and stored as 36-character text.
            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.BrainPastThoughtsList).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.BrainPastThoughtsList).GetField("<UserId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                maxLength: default(int?),
                unicode: default(bool?),
                precision: default(int?),
                scale: default(int?),
                providerPropertyType: typeof(string));
            var userIdSentinel = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;

            // Same Guid comparers as the other two Guid properties.
            var userIdComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                (global::System.Guid v) => v.GetHashCode(),
                (global::System.Guid v) => v);

            var userIdKeyComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>(
                (global::System.Guid v1, global::System.Guid v2) => v1 == v2,
                (global::System.Guid v) => v.GetHashCode(),
                (global::System.Guid v) => v);

            var userIdProviderComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>(
                (string v1, string v2) => v1 == v2,
                (string v) => v.GetHashCode(),
                (string v) => v);

            // Applies the same Guid-to-"D"-text converter and JSON handling as Id and BrainId.
            userId.TypeMapping = userIdSentinel.Clone(new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), comparer: userIdComparer, keyComparer: userIdKeyComparer, providerValueComparer: userIdProviderComparer, converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v)), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v))));
            // As with BrainId, the provider text is converted through the converter to Guid.Empty,
            // which becomes this property's sentinel.
            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            userId.AddAnnotation("Relational:ColumnName", "UserId");

            // The key holds only Id, so the primary key has a single column. BrainId and UserId
            // are not part of it.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // The returned entity type is the value that CreateAnnotations expects as its
            // argument.
            return runtimeEntityType;
        }

        /// <summary>
        /// The null annotations state that there is no function, schema, SQL query, view or view
        /// schema mapping. The entity maps only to the table named below, with no schema set.
        /// </summary>
        public static void CreateAnnotations(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // The table name is plural while the entity name is singular, so SQL written by hand
            // must use BrainPastThoughtsLists.
            runtimeEntityType.AddAnnotation("Relational:TableName", "BrainPastThoughtsLists");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
