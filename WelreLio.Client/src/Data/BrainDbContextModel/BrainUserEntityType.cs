/*
 * Describes to Entity Framework Core how a BrainUser object maps to rows of a SQLite table, as
 * part of a runtime model built in code rather than discovered by convention. Create registers the
 * entity type with the model, then adds one property at a time and attaches to each a type
 * mapping, converters and comparers, and finally makes Id the primary key. Guid values are kept as
 * 36-character text and DateTime values as tick counts in INTEGER columns. CreateAnnotations
 * attaches the table-level relational settings separately, so both methods must run on the same
 * entity type object for the mapping to be complete.
 */
namespace WelreLio.Client.Data.BrainDbContextModel
{
    using System;
    using System.Linq.Expressions;
    using System.Reflection;
    using WelreLio.Core.Model;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.Storage.Json;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using Microsoft.EntityFrameworkCore.ValueGeneration;

    /// <summary>
    /// Holds no state; both static methods work only on the RuntimeModel and RuntimeEntityType
    /// objects passed in.
    /// </summary>
    internal class BrainUserEntityType
    {
        /// <summary>
        /// Builds the BrainUser entity type and returns it with its primary key already set;
        /// baseEntityType defaults to null, so unless a caller passes one the type is registered
        /// without a mapped base type, even though some of its CLR members are declared on
        /// EntityBase and SyncEntityBase.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // Registers the type under its full CLR name; that name is the key EF uses to find
            // this entity type within the model.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.BrainUser",
                typeof(BrainUser),
                baseEntityType);

            // Id is looked up with DeclaredOnly on EntityBase, so the lookup only succeeds while
            // the auto-property and its backing field are declared on that class itself.
            // PreferField makes EF read and write the backing field directly, skipping any setter
            // logic. OnAdd lets EF supply a value for new rows, and afterSaveBehavior Throw makes
            // any change to Id on a saved row fail on SaveChanges.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                typeof(EntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(EntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: ValueGenerated.OnAdd,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string),
                sentinel: null);

            // Writes the Guid in "D" form, 32 hex digits plus 4 hyphens, which is exactly 36
            // characters and matches the size given to the column below. Reading uses new
            // Guid(string), so text in the column that does not parse as a Guid throws a
            // FormatException when the row is materialized.
            var id_Converter = new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v));

            // Used by change tracking: Guid is a value type, so the snapshot function can return
            // the value itself and plain == is enough to detect a change.
            var id_Comparer = new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            // Same comparison as above but used for key and identity-map lookups, so two tracked
            // instances with equal Guids are treated as the same entity.
            var id_KeyComparer = new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            // Compares the stored strings, so two Guids are equal in the store only if their "D"
            // texts match exactly.
            var id_ProviderComparer = new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            // Starts from the SQLite text mapping and layers on the converter, the three comparers
            // and a JSON reader/writer that routes through the same converter, so the value has
            // the same text form in a JSON document as in its column.
            id.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(size: 36), converter: id_Converter, comparer: id_Comparer, keyComparer: id_KeyComparer, providerValueComparer: id_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, id_Converter));
            // The sentinel is given in provider form and run back through the converter; EF
            // compares Id against the resulting Guid to decide whether the key is still unset and
            // a value must be generated on add.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            id.AddAnnotation("Relational:ColumnName", "Id");
            // BrainId uses the same text mapping as Id, but with ValueGenerated.Never and Save
            // after saving, so EF never fills it in and allows it to change on rows that are
            // already saved.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                typeof(SyncEntityBase).GetProperty("BrainId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string),
                sentinel: null);

            // Same "D" round trip as Id; see the Id converter for the 36-character width and the
            // parse failure case.
            var brainId_Converter = new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v));

            var brainId_Comparer = new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            var brainId_KeyComparer = new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            var brainId_ProviderComparer = new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            brainId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(size: 36), converter: brainId_Converter, comparer: brainId_Comparer, keyComparer: brainId_KeyComparer, providerValueComparer: brainId_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, brainId_Converter));
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");
            // No providerPropertyType is given here; the long store type comes from the converter
            // and the INTEGER mapping set below.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                typeof(SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: null);

            // Stores only the tick count, in 100-nanosecond units, so a value one second after
            // DateTime.MinValue is written as 10000000. DateTimeKind is not stored, and new
            // DateTime(long) reads every value back with Kind Unspecified.
            var creationDateTime_Converter = new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v));

            // object.Equals boxes both values and then uses DateTime equality, which compares
            // ticks only, so values that differ only in Kind are not seen as a change.
            var creationDateTime_Comparer = new ValueComparer<DateTime>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v);

            var creationDateTime_KeyComparer = new ValueComparer<DateTime>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v);

            var creationDateTime_ProviderComparer = new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            // Sets the store type name to INTEGER explicitly, so the column holds the converter's
            // long value rather than SQLite's usual text form for dates.
            creationDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: creationDateTime_Converter, comparer: creationDateTime_Comparer, keyComparer: creationDateTime_KeyComparer, providerValueComparer: creationDateTime_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, creationDateTime_Converter));
            // The provider sentinel 0 converts to new DateTime(0), which is DateTime.MinValue;
            // that is the value EF treats as unset for this non-nullable property.
            creationDateTime.SetSentinelFromProviderValue(0L);
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");
            // The string properties declared on BrainUser itself are nullable and need no
            // converter or comparer, so each takes the shared default SQLite text mapping without
            // a size limit.
            var emailAddress = runtimeEntityType.AddProperty(
                "EmailAddress",
                typeof(string),
                typeof(BrainUser).GetProperty("EmailAddress", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(BrainUser).GetField("<EmailAddress>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);

            // Assigns the shared Default instance unchanged; unlike the Guid columns, no length is
            // set.
            emailAddress.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            emailAddress.AddAnnotation("Relational:ColumnName", "EmailAddress");
            var firstName = runtimeEntityType.AddProperty(
                "FirstName",
                typeof(string),
                typeof(BrainUser).GetProperty("FirstName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(BrainUser).GetField("<FirstName>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);

            firstName.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            firstName.AddAnnotation("Relational:ColumnName", "FirstName");
            var lastName = runtimeEntityType.AddProperty(
                "LastName",
                typeof(string),
                typeof(BrainUser).GetProperty("LastName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(BrainUser).GetField("<LastName>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);

            lastName.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            lastName.AddAnnotation("Relational:ColumnName", "LastName");
            // ModificationDateTime is mapped in the same way as CreationDateTime: tick count in an
            // INTEGER column, with DateTime.MinValue as the sentinel.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                typeof(SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: null);

            // Same tick round trip as CreationDateTime; Kind comes back Unspecified.
            var modificationDateTime_Converter = new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v));

            var modificationDateTime_Comparer = new ValueComparer<DateTime>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v);

            var modificationDateTime_KeyComparer = new ValueComparer<DateTime>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v);

            var modificationDateTime_ProviderComparer = new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            modificationDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: modificationDateTime_Converter, comparer: modificationDateTime_Comparer, keyComparer: modificationDateTime_KeyComparer, providerValueComparer: modificationDateTime_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, modificationDateTime_Converter));
            modificationDateTime.SetSentinelFromProviderValue(0L);
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");
            // A nullable Guid stored as nullable text; there is no sentinel call afterwards,
            // because null already marks the unset state.
            var organizationId = runtimeEntityType.AddProperty(
                "OrganizationId",
                typeof(Guid?),
                typeof(BrainUser).GetProperty("OrganizationId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(BrainUser).GetField("<OrganizationId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));

            // The converter is typed on Guid, not Guid?; EF does not pass nulls to value
            // converters, so a null OrganizationId is written as SQL NULL and a NULL column reads
            // back as null.
            var organizationId_Converter = new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v));

            // Treats two nulls as equal and null against a value as unequal, and gives null the
            // hash 0, so change tracking and key lookups work for rows with no OrganizationId. The
            // snapshot unwraps and rewraps the value, which keeps null as null.
            var organizationId_Comparer = new ValueComparer<Guid?>((v1, v2) => (object)v1 != null && (object)v2 != null && (Guid?)v1 == (Guid?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((Guid?)v).GetHashCode() : 0, v => (object)v != null ? (Guid?)(Guid)v : (Guid?)null);

            var organizationId_KeyComparer = new ValueComparer<Guid?>((v1, v2) => (object)v1 != null && (object)v2 != null && (Guid?)v1 == (Guid?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((Guid?)v).GetHashCode() : 0, v => (object)v != null ? (Guid?)(Guid)v : (Guid?)null);

            var organizationId_ProviderComparer = new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            // The CLR side is Guid? while the converter and JSON reader/writer work on Guid; the
            // nullable wrapping is handled by the comparers above and by EF skipping conversion
            // for null.
            organizationId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(size: 36), converter: organizationId_Converter, comparer: organizationId_Comparer, keyComparer: organizationId_KeyComparer, providerValueComparer: organizationId_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, organizationId_Converter));
            organizationId.AddAnnotation("Relational:ColumnName", "OrganizationId");
            // Same nullable text mapping as OrganizationId, for a property declared on
            // SyncEntityBase.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                typeof(SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));

            // Same "D" round trip used for every Guid column in this type.
            var syncReceivedId_Converter = new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v));

            var syncReceivedId_Comparer = new ValueComparer<Guid?>((v1, v2) => (object)v1 != null && (object)v2 != null && (Guid?)v1 == (Guid?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((Guid?)v).GetHashCode() : 0, v => (object)v != null ? (Guid?)(Guid)v : (Guid?)null);

            var syncReceivedId_KeyComparer = new ValueComparer<Guid?>((v1, v2) => (object)v1 != null && (object)v2 != null && (Guid?)v1 == (Guid?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((Guid?)v).GetHashCode() : 0, v => (object)v != null ? (Guid?)(Guid)v : (Guid?)null);

            var syncReceivedId_ProviderComparer = new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            syncReceivedId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(size: 36), converter: syncReceivedId_Converter, comparer: syncReceivedId_Comparer, keyComparer: syncReceivedId_KeyComparer, providerValueComparer: syncReceivedId_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, syncReceivedId_Converter));
            // The column name differs from the property name: SyncReceivedId is read from and
            // written to a column named SyncUpdateId, so raw SQL must use SyncUpdateId.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");
            // Nullable text mapping like SyncReceivedId, but here the column name matches the
            // property name.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                typeof(SyncEntityBase).GetProperty("SyncSentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));

            var syncSentId_Converter = new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v));

            var syncSentId_Comparer = new ValueComparer<Guid?>((v1, v2) => (object)v1 != null && (object)v2 != null && (Guid?)v1 == (Guid?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((Guid?)v).GetHashCode() : 0, v => (object)v != null ? (Guid?)(Guid)v : (Guid?)null);

            var syncSentId_KeyComparer = new ValueComparer<Guid?>((v1, v2) => (object)v1 != null && (object)v2 != null && (Guid?)v1 == (Guid?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((Guid?)v).GetHashCode() : 0, v => (object)v != null ? (Guid?)(Guid)v : (Guid?)null);

            var syncSentId_ProviderComparer = new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            syncSentId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(size: 36), converter: syncSentId_Converter, comparer: syncSentId_Comparer, keyComparer: syncSentId_KeyComparer, providerValueComparer: syncSentId_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, syncSentId_Converter));
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");
            // A nullable DateTime with no providerPropertyType; the INTEGER mapping and the
            // converter below decide its long storage form.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                typeof(SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);

            // Converts only non-null values; a null SyncUpdateDateTime is stored as SQL NULL, and
            // Kind is lost on any value that is stored.
            var syncUpdateDateTime_Converter = new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v));

            // Null-aware form of the DateTime comparer: two nulls are equal, null hashes to 0, and
            // two values compare by ticks through DateTime equality.
            var syncUpdateDateTime_Comparer = new ValueComparer<DateTime?>((v1, v2) => (object)v1 != null && (object)v2 != null && (DateTime?)v1 == (DateTime?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((DateTime?)v).GetHashCode() : 0, v => (object)v != null ? (DateTime?)(DateTime)v : (DateTime?)null);

            var syncUpdateDateTime_KeyComparer = new ValueComparer<DateTime?>((v1, v2) => (object)v1 != null && (object)v2 != null && (DateTime?)v1 == (DateTime?)v2 || (object)v1 == null && (object)v2 == null, v => (object)v != null ? ((DateTime?)v).GetHashCode() : 0, v => (object)v != null ? (DateTime?)(DateTime)v : (DateTime?)null);

            var syncUpdateDateTime_ProviderComparer = new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            // Same INTEGER tick mapping as the other DateTime columns, but without a sentinel
            // call, because null is the unset state.
            syncUpdateDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: syncUpdateDateTime_Converter, comparer: syncUpdateDateTime_Comparer, keyComparer: syncUpdateDateTime_KeyComparer, providerValueComparer: syncUpdateDateTime_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, syncUpdateDateTime_Converter));
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");
            // UserId is non-nullable, so unlike OrganizationId it gets the plain Guid comparers
            // and an explicit sentinel below.
            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(Guid),
                typeof(BrainUser).GetProperty("UserId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(BrainUser).GetField("<UserId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string),
                sentinel: null);

            // Same "D" round trip as Id; malformed text in the column throws when the row is read.
            var userId_Converter = new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v));

            var userId_Comparer = new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            var userId_KeyComparer = new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            var userId_ProviderComparer = new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v);

            userId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(size: 36), converter: userId_Converter, comparer: userId_Comparer, keyComparer: userId_KeyComparer, providerValueComparer: userId_ProviderComparer, jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, userId_Converter));
            // Sets the sentinel through the provider string in the same way as Id and BrainId;
            // since ValueGenerated is Never here, EF does not generate a value when UserId equals
            // it.
            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            userId.AddAnnotation("Relational:ColumnName", "UserId");
            // Username follows the same default nullable text mapping as the name and email
            // columns.
            var username = runtimeEntityType.AddProperty(
                "Username",
                typeof(string),
                typeof(BrainUser).GetProperty("Username", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                typeof(BrainUser).GetField("<Username>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                sentinel: null,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);

            username.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            username.AddAnnotation("Relational:ColumnName", "Username");
            // A single-property key on Id; because Id is the only key and its afterSaveBehavior is
            // Throw, a row's identity cannot change once it is saved.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // Marks that key as primary, which gives the identity map and the update and delete
            // statements the column they key on.
            runtimeEntityType.SetPrimaryKey(key);

            return runtimeEntityType;
        }

        /// <summary>
        /// Adds the relational table settings to the entity type passed in; it does not create the
        /// type, so it relies on a caller passing the object that Create built.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null function, schema, SQL query and view annotations mean the entity maps to a
            // plain table in the default schema rather than to a function, a view or a custom
            // query.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // All columns named in Create belong to the BrainUsers table; renaming the table here
            // without migrating the database breaks every query for this type.
            runtimeEntityType.AddAnnotation("Relational:TableName", "BrainUsers");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
