/*
 * Builds the Entity Framework Core runtime metadata for the Account entity on a SQLite store.
 * Create registers the entity type in the given RuntimeModel and adds its fourteen properties,
 * each with its CLR accessor, column name and type mapping. It then makes Id the primary key and
 * returns the entity type. CreateAnnotations takes that returned entity type and attaches the
 * table-level mapping, so it must run after Create. Guid values are stored as 36-character text,
 * booleans as INTEGER, and string properties use the default SQLite string mapping.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.ClientDbContextModel
{
    /// <summary>
    /// Has only static members and keeps no state between calls, so each call to Create builds a
    /// new entity type in whichever model it is given.
    /// </summary>
    internal class AccountEntityType
    {
        /// <summary>
        /// baseEntityType is passed straight to AddEntityType, so Account is registered under
        /// whatever base the caller supplies, or none when it is null. The key is added last
        /// because AddKey needs the Id property object that AddProperty returned.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The entity is registered under both its full type name and its CLR type, so the
            // model can resolve Account either way.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.Account",
                typeof(global::WelreLio.Client.Model.Account),
                baseEntityType);

            // Id is declared on ClientEntityBase, not on Account, so the property and its
            // auto-property backing field are looked up on that base type; with DeclaredOnly, a
            // lookup on Account would return null. OnAdd means a value is generated when an
            // Account is added with the sentinel Id, and Throw makes saving fail if the key is
            // changed after it has been saved.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // Id is a Guid in memory but text in the store. The converter writes ToString("D"): 32
            // hex digits plus 4 hyphens, which gives the 36 characters set as size. It reads back
            // with new Guid(v), which throws a FormatException on text that is not a GUID. The
            // snapshot lambdas return the value itself because Guid is a value type, and the
            // provider comparer compares the stored strings with string.Equals.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => string.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // The sentinel is given in the store's text form and turned into a Guid through the
            // converter above, so the mapping must be assigned first. An Id equal to the sentinel
            // counts as not yet set, which is when OnAdd generation applies.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Each property gets an explicit column annotation; here it matches the property name,
            // unlike AccountKeyInt below.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // AccountKeyInt is a plain int with no converter and no value generation. Its sentinel
            // 0 is the CLR default, so a freshly constructed Account and one with AccountKeyInt
            // set to 0 look the same to EF Core.
            var accountKeyInt = runtimeEntityType.AddProperty(
                "AccountKeyInt",
                typeof(int),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("AccountKeyInt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<AccountKeyInt>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: 0);
            // No conversion is needed because the store type is INTEGER. The comparer uses the int
            // itself as both its hash code and its snapshot.
            accountKeyInt.TypeMapping = IntTypeMapping.Default.Clone(
                comparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));
            // Property name and column differ: AccountKeyInt is read from and written to the
            // AccountKey column, so raw SQL against this table must use AccountKey.
            accountKeyInt.AddAnnotation("Relational:ColumnName", "AccountKey");

            // AuthenticationTokenId is a required Guid stored as text with the same mapping shape
            // as Id. It has no value generation, so whatever value the entity holds, the sentinel
            // included, is written as it stands.
            var authenticationTokenId = runtimeEntityType.AddProperty(
                "AuthenticationTokenId",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("AuthenticationTokenId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<AuthenticationTokenId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                providerPropertyType: typeof(string));
            // Same Guid-to-text mapping as Id: "D" format, 36 characters, parsed back with new
            // Guid on read.
            authenticationTokenId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => string.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // As with Id, the sentinel is set from text only after the mapping with its converter
            // is in place.
            authenticationTokenId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            authenticationTokenId.AddAnnotation("Relational:ColumnName", "AuthenticationTokenId");

            // Marked nullable, so a null EmailAddress is stored as NULL rather than rejected.
            var emailAddress = runtimeEntityType.AddProperty(
                "EmailAddress",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("EmailAddress", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<EmailAddress>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);
            // Nullable strings share the default SQLite string mapping unchanged, with no size,
            // converter or custom comparer.
            emailAddress.TypeMapping = SqliteStringTypeMapping.Default;
            emailAddress.AddAnnotation("Relational:ColumnName", "EmailAddress");

            // EndpointId follows the same non-generated, Guid-as-text pattern as
            // AuthenticationTokenId.
            var endpointId = runtimeEntityType.AddProperty(
                "EndpointId",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("EndpointId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<EndpointId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                providerPropertyType: typeof(string));
            // The column converter and the JSON reader/writer each carry their own "D" converter,
            // so a change to the text form has to be made in both places.
            endpointId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => string.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // The sentinel is read through the converter, so it must stay in the same text form
            // the converter parses.
            endpointId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            endpointId.AddAnnotation("Relational:ColumnName", "EndpointId");

            // FirstName is an optional string with the default mapping and a column of the same
            // name.
            var firstName = runtimeEntityType.AddProperty(
                "FirstName",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("FirstName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<FirstName>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);
            firstName.TypeMapping = SqliteStringTypeMapping.Default;
            firstName.AddAnnotation("Relational:ColumnName", "FirstName");

            // Unlike the other properties, GroupIdsSerialized is given no backing field, so EF
            // Core reads and writes it only through the property's accessors.
            var groupIds = runtimeEntityType.AddProperty(
                "GroupIdsSerialized",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("GroupIdsSerialized", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);
            groupIds.TypeMapping = SqliteStringTypeMapping.Default;
            // The stored column is GroupIds, not the property name, which matters for any raw SQL
            // against this table.
            groupIds.AddAnnotation("Relational:ColumnName", "GroupIds");

            // IsAuthenticated is a non-nullable bool whose sentinel false is the CLR default.
            var isAuthenticated = runtimeEntityType.AddProperty(
                "IsAuthenticated",
                typeof(bool),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("IsAuthenticated", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<IsAuthenticated>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: false);
            // SQLite has no boolean column type, so the store type is INTEGER. The provider
            // comparer still works on bool because no converter is set and the provider handles
            // the bool-to-integer step.
            isAuthenticated.TypeMapping = BoolTypeMapping.Default.Clone(
                comparer: new ValueComparer<bool>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<bool>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<bool>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));
            isAuthenticated.AddAnnotation("Relational:ColumnName", "IsAuthenticated");

            // Nullable bool, so null, true and false are three distinct states, stored as NULL or
            // INTEGER.
            var isTwoFactorAuthEnabled = runtimeEntityType.AddProperty(
                "IsTwoFactorAuthEnabled",
                typeof(bool?),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("IsTwoFactorAuthEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<IsTwoFactorAuthEnabled>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);
            // Two values are equal when both hold the same bool or both are null; null hashes to 0
            // and snapshots as null. For example, null against false fails the first clause
            // because v1 has no value, and fails the second because v2 has one. They are therefore
            // unequal, so changing null to false is tracked as a modification.
            isTwoFactorAuthEnabled.TypeMapping = BoolTypeMapping.Default.Clone(
                comparer: new ValueComparer<bool?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.Value.GetHashCode() : 0,
                    v => v.HasValue ? (bool?)v.Value : null),
                keyComparer: new ValueComparer<bool?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.Value.GetHashCode() : 0,
                    v => v.HasValue ? (bool?)v.Value : null),
                providerValueComparer: new ValueComparer<bool?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.Value.GetHashCode() : 0,
                    v => v.HasValue ? (bool?)v.Value : null),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));
            isTwoFactorAuthEnabled.AddAnnotation("Relational:ColumnName", "IsTwoFactorAuthEnabled");

            // LastName is an optional string with the default SQLite string mapping.
            var lastName = runtimeEntityType.AddProperty(
                "LastName",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("LastName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<LastName>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);
            lastName.TypeMapping = SqliteStringTypeMapping.Default;
            lastName.AddAnnotation("Relational:ColumnName", "LastName");

            // OfflineAccessToken is an optional string. Its mapping sets no size, so no length
            // limit is imposed here.
            var offlineAccessToken = runtimeEntityType.AddProperty(
                "OfflineAccessToken",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("OfflineAccessToken", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<OfflineAccessToken>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);
            offlineAccessToken.TypeMapping = SqliteStringTypeMapping.Default;
            offlineAccessToken.AddAnnotation("Relational:ColumnName", "OfflineAccessToken");

            // SessionId is the only nullable Guid. It gets no sentinel call because null already
            // serves as its unset value.
            var sessionId = runtimeEntityType.AddProperty(
                "SessionId",
                typeof(Guid?),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("SessionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<SessionId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true,
                providerPropertyType: typeof(string));
            // The comparers work on Guid?, but the converter is declared Guid-to-string. By
            // default EF Core passes only non-null values through a converter and stores null as
            // NULL, so a missing session reads back as null instead of failing the Guid parse.
            sessionId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.Value.GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)v.Value : null),
                keyComparer: new ValueComparer<Guid?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.Value.GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)v.Value : null),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => string.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // The column keeps the property name.
            sessionId.AddAnnotation("Relational:ColumnName", "SessionId");

            // UserId is a required Guid stored as text. Like AuthenticationTokenId it is not
            // generated, so the value on the entity is written as it stands.
            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<UserId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                providerPropertyType: typeof(string));
            // Same "D"-format, 36-character text mapping as the other required Guid properties.
            userId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => string.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // The sentinel is converted through the mapping set just above.
            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            userId.AddAnnotation("Relational:ColumnName", "UserId");

            // Username is an optional string with the default mapping and a column of the same
            // name.
            var username = runtimeEntityType.AddProperty(
                "Username",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Account).GetProperty("Username", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Account).GetField("<Username>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);
            username.TypeMapping = SqliteStringTypeMapping.Default;
            username.AddAnnotation("Relational:ColumnName", "Username");

            // A single-column key on Id alone; Create adds no other key or index to this entity
            // type.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // The key is made primary. Together with OnAdd and Throw on Id, an Account's identity
            // is set once when it is added and fixed after it has been saved.
            runtimeEntityType.SetPrimaryKey(key);

            // Returned so the caller can pass the same instance to CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Table-level mapping lives here rather than in Create, and the entity type passed in must
        /// already have been built by Create.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // A null function, SQL query, view and view schema mean the entity is mapped to none
            // of these, which leaves the table as its only mapping.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            // A null schema means the table is addressed by its name alone.
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Accounts is the table this entity reads and writes; all the column names set in
            // Create are columns of this table.
            runtimeEntityType.AddAnnotation("Relational:TableName", "Accounts");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
