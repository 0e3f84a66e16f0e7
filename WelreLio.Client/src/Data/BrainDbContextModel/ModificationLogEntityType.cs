/*
 * Registers the ModificationLog entity with an Entity Framework Core runtime model for SQLite and
 * returns the resulting entity type. Create adds the entity, then adds each property with its CLR
 * property and backing field, a type mapping, a sentinel where one is set, and a column name, and
 * finally declares the primary key. Guids are stored as 36-character text, DateTimes as integer
 * tick counts, and enums as integers. CreateAnnotations then takes the entity type that Create
 * returned and attaches the table-level annotations, so Create must run first.
 */
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using WelreLio.Core.Model;

namespace WelreLio.Client.Data.BrainDbContextModel
{
    /// <summary>
    /// Holds the mapping for one entity as static methods only. Nothing is kept between calls, so
    /// all the state lives in the RuntimeModel and RuntimeEntityType that are passed in.
    /// </summary>
    internal class ModificationLogEntityType
    {
        /// <summary>
        /// Builds the ModificationLog entity type inside the given model and returns it for
        /// CreateAnnotations. When baseEntityType is null the entity has no EF base type, so the
        /// members inherited from EntityBase and SyncEntityBase are mapped here as ordinary
        /// properties. Each property follows the same steps: add it, assign a mapping with
        /// comparers and a converter, set a sentinel, and name the column. Running it twice on the
        /// same model would add the same entity name twice.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The string is the entity's model name, and the CLR type ties materialised rows to
            // ModificationLog instances.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.ModificationLog",
                typeof(ModificationLog),
                baseEntityType);

            // Id is looked up on EntityBase with DeclaredOnly, so reflection finds it only on the
            // class that declares it. Moving the property to another class means changing the
            // typeof here. PreferField makes EF read and write the compiler-named auto-property
            // backing field instead of calling the setter. OnAdd marks the value as produced when
            // the entity is added. Throw makes SaveChanges fail if a saved Id is changed.
            // providerPropertyType string means the column holds text, not a Guid.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                typeof(EntityBase).GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(EntityBase).GetField("<Id>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.OnAdd,
                maxLength: null,
                unicode: null,
                precision: null,
                scale: null,
                providerPropertyType: typeof(string));
            // The converter writes a Guid with format "D": 32 hex digits plus 4 hyphens, 36
            // characters in all, which matches size 36. Reading uses new Guid(v), which throws on
            // text that is not a Guid. The Guid comparers use ==, and the snapshot function
            // returns the value itself because Guid is an immutable struct. The JSON reader/writer
            // uses the same conversion, so JSON also carries the 36-character string.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                      keyComparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                      providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                      mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                      converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                      jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            // The provider string is converted back through the Guid converter. EF compares Id
            // against the resulting Guid to decide whether the key is still unset, and therefore
            // whether a value is generated on add.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // This column name is what SQL and migrations refer to. The property name can differ
            // from it.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // BrainId is declared on SyncEntityBase, not EntityBase, so reflection looks there
            // with DeclaredOnly. Unlike Id, it is never generated and may be changed after saving.
            // The caller must set it.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                typeof(SyncEntityBase).GetProperty("BrainId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never,
                providerPropertyType: typeof(string));
            // Same Guid-to-text mapping as Id: 36-character "D" strings, with == comparisons on
            // both the Guid and the string side.
            brainId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                         keyComparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                         providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                         mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                         converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                         jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            // A BrainId equal to this converted value counts as unset. Because ValueGenerated is
            // Never, nothing fills it in, and the value is stored as it is.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // CreationDateTime has no providerPropertyType set here; its storage form comes from
            // the long-based mapping assigned next.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                typeof(SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // Stores DateTime.Ticks as a SQLite INTEGER. For example, one second after
            // DateTime.MinValue is 10,000,000 ticks, and one millisecond is 10,000 ticks. new
            // DateTime(v) restores the same instant, but its Kind comes back Unspecified, so a Utc
            // or Local Kind set before saving is not kept. Equality uses DateTime.Equals, which
            // compares ticks only, so two values that differ only in Kind are treated as
            // unchanged.
            creationDateTime.TypeMapping = LongTypeMapping.Default.Clone(comparer: new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                                                                        keyComparer: new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                                                                        providerValueComparer: new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                        mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                                                                        converter: new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v)),
                                                                        jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v))));
            // 0L converts to a DateTime of zero ticks, which is the value EF treats as this
            // property's unset state.
            creationDateTime.SetSentinelFromProviderValue(0L);
            // The column is named after the property. Ordering and range queries on it compare raw
            // tick counts.
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // ExtraAId is declared on ModificationLog itself, so the reflection lookups use that
            // type. It is required, never generated, and stored as 36-character text like the
            // other Guid columns.
            var extraAId = runtimeEntityType.AddProperty(
                "ExtraAId",
                typeof(Guid),
                typeof(ModificationLog).GetProperty("ExtraAId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<ExtraAId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never,
                providerPropertyType: typeof(string));
            // The same Guid/string converter and comparers as Id. Malformed stored text makes
            // reading throw through new Guid(v).
            extraAId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                           keyComparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                           providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                           mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                           converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                           jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            extraAId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            extraAId.AddAnnotation("Relational:ColumnName", "ExtraAId");

            // ExtraAType holds an EntityType enum value. The mapping assigned next defines how it
            // is stored.
            var extraAType = runtimeEntityType.AddProperty(
                "ExtraAType",
                typeof(EntityType),
                typeof(ModificationLog).GetProperty("ExtraAType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<ExtraAType>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // The enum is stored as its underlying int in an INTEGER column via plain casts.
            // Reading casts any stored int back to EntityType, even one that matches no named
            // member, without error. The enum comparers use object.Equals, which boxes both values
            // and compares them. The provider comparer hashes an int as the int itself.
            extraAType.TypeMapping = IntTypeMapping.Default.Clone(converter: new ValueConverter<EntityType, int>(v => (int)v, v => (EntityType)v),
                                                                      comparer: new ValueComparer<EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                      keyComparer: new ValueComparer<EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                      providerValueComparer: new ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v),
                                                                      mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                                                                      jsonValueReaderWriter: new JsonConvertedValueReaderWriter<EntityType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<EntityType, int>(v => (int)v, v => (EntityType)v)));
            // The provider value 0 is cast to EntityType, and that enum value is the one EF treats
            // as unset for this property.
            extraAType.SetSentinelFromProviderValue(0);
            extraAType.AddAnnotation("Relational:ColumnName", "ExtraAType");

            // Second reference pair, set up exactly like ExtraAId: a required, never-generated
            // Guid on ModificationLog, stored as text.
            var extraBId = runtimeEntityType.AddProperty(
                "ExtraBId",
                typeof(Guid),
                typeof(ModificationLog).GetProperty("ExtraBId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<ExtraBId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never,
                providerPropertyType: typeof(string));
            // The same 36-character "D" text conversion as the other Guid columns.
            extraBId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                           keyComparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                           providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                           mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                           converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                           jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            extraBId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            extraBId.AddAnnotation("Relational:ColumnName", "ExtraBId");

            // Enum counterpart of ExtraBId, typed as EntityType just like ExtraAType.
            var extraBType = runtimeEntityType.AddProperty(
                "ExtraBType",
                typeof(EntityType),
                typeof(ModificationLog).GetProperty("ExtraBType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<ExtraBType>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // An int cast in both directions stored as INTEGER, with object.Equals comparison, as
            // for ExtraAType.
            extraBType.TypeMapping = IntTypeMapping.Default.Clone(converter: new ValueConverter<EntityType, int>(v => (int)v, v => (EntityType)v),
                                                                      comparer: new ValueComparer<EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                      keyComparer: new ValueComparer<EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                      providerValueComparer: new ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v),
                                                                      mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                                                                      jsonValueReaderWriter: new JsonConvertedValueReaderWriter<EntityType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<EntityType, int>(v => (int)v, v => (EntityType)v)));
            extraBType.SetSentinelFromProviderValue(0);
            extraBType.AddAnnotation("Relational:ColumnName", "ExtraBType");

            // ModType uses ModificationLog.ModificationType, an enum nested inside
            // ModificationLog, not the shared EntityType enum.
            var modType = runtimeEntityType.AddProperty(
                "ModType",
                typeof(ModificationLog.ModificationType),
                typeof(ModificationLog).GetProperty("ModType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<ModType>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // Stores ModificationType as its int value. Reordering or renumbering the enum members
            // changes what already-stored rows read back as, because only the number is persisted.
            modType.TypeMapping = IntTypeMapping.Default.Clone(converter: new ValueConverter<ModificationLog.ModificationType, int>(v => (int)v, v => (ModificationLog.ModificationType)v),
                                                                 comparer: new ValueComparer<ModificationLog.ModificationType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                 keyComparer: new ValueComparer<ModificationLog.ModificationType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                 providerValueComparer: new ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v),
                                                                 mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                                                                 jsonValueReaderWriter: new JsonConvertedValueReaderWriter<ModificationLog.ModificationType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<ModificationLog.ModificationType, int>(v => (int)v, v => (ModificationLog.ModificationType)v)));
            // 0 cast to ModificationType is the sentinel, so that enum value counts as unset.
            modType.SetSentinelFromProviderValue(0);
            modType.AddAnnotation("Relational:ColumnName", "ModType");

            // ModificationDateTime is inherited from SyncEntityBase, like CreationDateTime, and EF
            // never generates it. Whatever value the entity holds is saved.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                typeof(SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // The same tick-count INTEGER storage as CreationDateTime, with the same loss of
            // DateTime.Kind when reading back.
            modificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(comparer: new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                                                                            keyComparer: new ValueComparer<DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v),
                                                                            providerValueComparer: new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                            mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                                                                            converter: new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v)),
                                                                            jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v))));
            // A zero tick count marks the unset value.
            modificationDateTime.SetSentinelFromProviderValue(0L);
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // NewValue is the first nullable property in this mapping, so the column accepts NULL.
            // No sentinel is set because null already serves as the empty state.
            var newValue = runtimeEntityType.AddProperty(
                "NewValue",
                typeof(string),
                typeof(ModificationLog).GetProperty("NewValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<NewValue>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // The default SQLite string mapping needs no converter, because the CLR and column
            // types are both string. No length is given, so none is enforced by this mapping.
            newValue.TypeMapping = SqliteStringTypeMapping.Default;
            newValue.AddAnnotation("Relational:ColumnName", "NewValue");

            // OldValue mirrors NewValue: a nullable string on ModificationLog with no conversion.
            var oldValue = runtimeEntityType.AddProperty(
                "OldValue",
                typeof(string),
                typeof(ModificationLog).GetProperty("OldValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<OldValue>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // Stored as plain text with the default string comparer.
            oldValue.TypeMapping = SqliteStringTypeMapping.Default;
            oldValue.AddAnnotation("Relational:ColumnName", "OldValue");

            // SourceId is a required Guid on ModificationLog and is stored as text. The caller
            // must assign it, because ValueGenerated is Never.
            var sourceId = runtimeEntityType.AddProperty(
                "SourceId",
                typeof(Guid),
                typeof(ModificationLog).GetProperty("SourceId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<SourceId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never,
                providerPropertyType: typeof(string));
            // The same 36-character Guid text mapping; reading fails in new Guid(v) if the stored
            // text is not a Guid.
            sourceId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                          keyComparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                          providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                          mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                          converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                          jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            // Same sentinel handling as the other required Guid columns.
            sourceId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            sourceId.AddAnnotation("Relational:ColumnName", "SourceId");

            // SourceType stores the EntityType that goes with SourceId, using the same enum-to-int
            // handling as the Extra types.
            var sourceType = runtimeEntityType.AddProperty(
                "SourceType",
                typeof(EntityType),
                typeof(ModificationLog).GetProperty("SourceType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<SourceType>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // Int casts stored in an INTEGER column; an undefined number reads back as an unnamed
            // EntityType value, not as an error.
            sourceType.TypeMapping = IntTypeMapping.Default.Clone(converter: new ValueConverter<EntityType, int>(v => (int)v, v => (EntityType)v),
                                                                      comparer: new ValueComparer<EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                      keyComparer: new ValueComparer<EntityType>((v1, v2) => object.Equals(v1, v2), v => v.GetHashCode(), v => v),
                                                                      providerValueComparer: new ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v),
                                                                      mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                                                                      jsonValueReaderWriter: new JsonConvertedValueReaderWriter<EntityType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<EntityType, int>(v => (int)v, v => (EntityType)v)));
            // Enum value 0 serves as the sentinel.
            sourceType.SetSentinelFromProviderValue(0);
            sourceType.AddAnnotation("Relational:ColumnName", "SourceType");

            // A nullable Guid from SyncEntityBase, stored as nullable text. No sentinel is set
            // because null already means no value.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                typeof(SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never,
                providerPropertyType: typeof(string));
            // The comparers treat two nulls as equal and a null and a value as different, and hash
            // null to 0. Non-null values compare by ==. The converter is declared for non-null
            // Guid: EF converts only present values, and null stays NULL in the column.
            syncReceivedId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid?>((v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? v.Value.GetHashCode() : 0, v => v.HasValue ? (Guid?)v.Value : null),
                                                                                  keyComparer: new ValueComparer<Guid?>((v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? v.Value.GetHashCode() : 0, v => v.HasValue ? (Guid?)v.Value : null),
                                                                                  providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                                  mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                                  converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                                  jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // Set up like SyncReceivedId: an optional Guid on SyncEntityBase, stored as text.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                typeof(SyncEntityBase).GetProperty("SyncSentId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never,
                providerPropertyType: typeof(string));
            // The same null-aware comparers and 36-character "D" text conversion as
            // SyncReceivedId.
            syncSentId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid?>((v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? v.Value.GetHashCode() : 0, v => v.HasValue ? (Guid?)v.Value : null),
                                                                                 keyComparer: new ValueComparer<Guid?>((v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? v.Value.GetHashCode() : 0, v => v.HasValue ? (Guid?)v.Value : null),
                                                                                 providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                                 mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                                 converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                                 jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            // The column name matches the property name.
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // An optional DateTime from SyncEntityBase. Null is stored as NULL, and any present
            // value is stored as ticks.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                typeof(SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never);
            // The null-aware comparers compare present values with == on DateTime, which looks at
            // ticks only. The tick converter applies only to non-null values, and as with the
            // other DateTime columns, Kind is lost on reading.
            syncUpdateDateTime.TypeMapping = LongTypeMapping.Default.Clone(comparer: new ValueComparer<DateTime?>((v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? v.Value.GetHashCode() : 0, v => v.HasValue ? (DateTime?)v.Value : null),
                                                                                 keyComparer: new ValueComparer<DateTime?>((v1, v2) => (v1.HasValue && v2.HasValue && v1.Value == v2.Value) || (!v1.HasValue && !v2.HasValue), v => v.HasValue ? v.Value.GetHashCode() : 0, v => v.HasValue ? (DateTime?)v.Value : null),
                                                                                 providerValueComparer: new ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                                 mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                                                                                 converter: new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v)),
                                                                                 jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>(v => v.Ticks, v => new DateTime(v))));
            // No sentinel follows, because null is already the unset state for a nullable
            // property.
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");


            // UserId is a required Guid declared on ModificationLog, never generated, and stored
            // as text.
            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(Guid),
                typeof(ModificationLog).GetProperty("UserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                typeof(ModificationLog).GetField("<UserId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                afterSaveBehavior: PropertySaveBehavior.Save,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                valueGenerated: ValueGenerated.Never,
                providerPropertyType: typeof(string));
            // The same 36-character text conversion and == comparers as the other required Guid
            // columns.
            userId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                        keyComparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                        providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                                                                        mappingInfo: new RelationalTypeMappingInfo(size: 36),
                                                                        converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                                                                        jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            // A UserId equal to the converted sentinel counts as unset, but since nothing
            // generates it, it is saved as it is.
            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            userId.AddAnnotation("Relational:ColumnName", "UserId");


            // The key holds Id alone. Rows are identified only by Id, and the entity's other Guid
            // columns are not part of it.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // Making this key the primary key is what lets Id's OnAdd generation and its
            // Throw-after-save rule act on entity identity.
            runtimeEntityType.SetPrimaryKey(key);

            // Returned so the caller can pass the same instance to CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Attaches relational annotations to an entity type already built by Create. It adds no
        /// properties or keys and must not run before Create.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // A null function name means the entity is not mapped to a database function.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            // A null schema leaves the table in the connection's default schema.
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            // No raw SQL query is used as the entity's source.
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows are read from and written to the table ModificationLogs. Changing this string
            // points the entity at a different table.
            runtimeEntityType.AddAnnotation("Relational:TableName", "ModificationLogs");
            // No view mapping: queries go to the table named above.
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            // With no view, the view schema is also left unset.
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
