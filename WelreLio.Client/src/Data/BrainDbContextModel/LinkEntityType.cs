/*
 * Builds the Entity Framework Core runtime metadata that lets a SQLite-backed context read and
 * write `Link` rows without building the model by convention at startup. `Create` registers the
 * entity type on the supplied `RuntimeModel` and adds its properties one by one. For each property
 * it binds the CLR getter and the auto-property backing field, then attaches a type mapping whose
 * converters, comparers and JSON reader/writer decide how the value is stored, snapshotted and
 * compared. It also sets a sentinel where one applies, names the column, and finally makes `Id`
 * the primary key. `CreateAnnotations` is a separate step that maps the same entity type to the
 * `Links` table, so it needs the object `Create` returned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Update.Internal;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using WelreLio.Core.Model;

#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.BrainDbContextModel
{
    /// <summary>
    /// Static holder for the two metadata steps of the `Link` entity; it keeps no state of its own,
    /// and everything it builds is stored on the model and entity objects passed in.
    /// </summary>
    internal class LinkEntityType
    {
        /// <summary>
        /// Adds `Link` to `model` and returns the new entity type. The caller passes that result to
        /// `CreateAnnotations`. A null `baseEntityType` registers `Link` with no base entity type
        /// in the model. Inherited members such as `Id` or `BrainId` still become columns of this
        /// entity, because they are added as ordinary properties below. Calling this twice on the
        /// same model would try to add the same entity name a second time.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The entity is registered under the full CLR name of `Link` and bound to
            // `typeof(Link)`. Materialization and change tracking find the entity's metadata
            // through this pairing.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.Link",
                typeof(Link),
                baseEntityType);

            // `Id` is looked up on `EntityBase` with `DeclaredOnly`, so reflection finds it only
            // while that class itself declares it. If `Id` moved to another class, the lookup
            // would return null. `PreferField` makes EF read and write the backing field rather
            // than the property. `OnAdd` lets EF create a key when an entity is added with `Id`
            // still equal to its sentinel. `Throw` makes `SaveChanges` fail if `Id` changes after
            // the row has been saved.
            var Id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(EntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(EntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // `Id` is stored as text of size 36, which is the length of the `"D"` format: 32 hex
            // digits in 8-4-4-4-12 groups plus 4 hyphens. Reading back uses `new Guid(string)`,
            // which throws a `FormatException` on text that is not a valid GUID. The comparers
            // compare by value, and their snapshot is the value itself because `Guid` is a struct.
            // The JSON reader/writer applies the same conversion, so the JSON form matches the
            // column form.
            Id.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // The sentinel is given in provider (string) form and turned into a `Guid` through the
            // converter above. EF compares `Id` against it to decide whether the key is still
            // unset and must be generated. The string therefore has to stay parseable by `new
            // Guid(string)`.
            Id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The column name matches the property name. A rename on either side has to be
            // mirrored here.
            Id.AddAnnotation("Relational:ColumnName", "Id");

            // `BrainId` is also declared on `SyncEntityBase`, but unlike `Id` it has no value
            // generation. Callers must assign it before saving, or the sentinel value is stored as
            // is.
            var BrainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                propertyInfo: typeof(SyncEntityBase).GetProperty("BrainId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                providerPropertyType: typeof(string));
            // Same Guid-to-text mapping as `Id`: 36-character `"D"` strings, value equality, and
            // an identity snapshot.
            BrainId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // The sentinel is given in provider form, like `Id`'s. Here it only tells EF whether
            // the property holds its default, because nothing is generated for it.
            BrainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            BrainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // `ColorInt` is a nullable `int` declared on `Link` itself, so a null is allowed and
            // stored as SQL NULL.
            var ColorInt = runtimeEntityType.AddProperty(
                "ColorInt",
                typeof(int?),
                propertyInfo: typeof(Link).GetProperty("ColorInt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<ColorInt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true);
            // No converter is needed, because `int?` maps straight to an SQLite `INTEGER`. The
            // comparer treats two nulls as equal and a null against a value as unequal. For
            // example, `(null, null)` gives true, `(5, null)` gives false and `(5, 5)` gives true.
            // A null hashes to 0. The snapshot copies the value or keeps null.
            ColorInt.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                comparer: new ValueComparer<int?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault()) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.GetHashCode() : 0,
                    v => (v.HasValue ? new int?(v.GetValueOrDefault()) : null)),
                keyComparer: new ValueComparer<int?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault()) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.GetHashCode() : 0,
                    v => (v.HasValue ? new int?(v.GetValueOrDefault()) : null)),
                providerValueComparer: new ValueComparer<int?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && v1.GetValueOrDefault() == v2.GetValueOrDefault()) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? v.GetHashCode() : 0,
                    v => (v.HasValue ? new int?(v.GetValueOrDefault()) : null)));
            // The column is named `Color` while the property is `ColorInt`. Raw SQL and migrations
            // must use `Color`, and the property can be renamed without touching the table only if
            // this annotation stays the same.
            ColorInt.AddAnnotation("Relational:ColumnName", "Color");

            // `CreationDateTime` comes from `SyncEntityBase`. It is non-nullable and has no value
            // generation, so it is stored with whatever value the entity holds when it is saved.
            var CreationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false);
            // The date is stored as its tick count in an `INTEGER` column, where one second is
            // 10,000,000 ticks. Reading back with `new DateTime(long)` yields
            // `DateTimeKind.Unspecified`, so the kind a value had when saved is not restored.
            // `DateTime.Equals` in the comparer compares ticks only, so two values that differ
            // only in kind count as unchanged.
            CreationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    v => v.Ticks,
                    v => new DateTime(v)),
                comparer: new ValueComparer<DateTime>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<DateTime>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<long>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            // A provider sentinel of `0L` converts to a `DateTime` of zero ticks, which equals
            // `default(DateTime)`. EF treats that value as "not set".
            CreationDateTime.SetSentinelFromProviderValue(0L);
            // The column name matches the property name.
            CreationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // `Direction` is a plain `int` with no converter. Its sentinel can therefore be given
            // directly in CLR form as `0`, rather than through a provider value.
            var Direction = runtimeEntityType.AddProperty(
                "Direction",
                typeof(int),
                propertyInfo: typeof(Link).GetProperty("Direction", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<Direction>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                sentinel: 0);
            // `int` maps straight to `INTEGER`. The comparers use the value itself as its hash
            // code, and the snapshot is a plain copy.
            Direction.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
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
                    v => v));
            // The column name matches the property name.
            Direction.AddAnnotation("Relational:ColumnName", "Direction");

            // `Kind` is an enum property of `Link`. Like the other enum properties in this file,
            // it is stored as its underlying integer rather than by name.
            var Kind = runtimeEntityType.AddProperty(
                "Kind",
                typeof(LinkKind),
                propertyInfo: typeof(Link).GetProperty("Kind", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<Kind>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false);
            // The converter casts `LinkKind` to `int` for storage and casts any stored `int` back
            // to `LinkKind`. The cast does not check that the number is a defined member, so an
            // unknown integer in the column loads as an undefined enum value instead of failing.
            // Equality goes through `object.Equals`, which boxes both values and compares them.
            Kind.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<LinkKind, int>(
                    v => (int)v,
                    v => (LinkKind)v),
                comparer: new ValueComparer<LinkKind>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<LinkKind>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<LinkKind, int>(
                    JsonInt32ReaderWriter.Instance,
                    new ValueConverter<LinkKind, int>(
                        v => (int)v,
                        v => (LinkKind)v)));
            // Provider sentinel `0` converts to `(LinkKind)0`, the value EF treats as unset for
            // this property.
            Kind.SetSentinelFromProviderValue(0);
            Kind.AddAnnotation("Relational:ColumnName", "Kind");

            // `Meaning` follows the same enum-as-integer pattern as `Kind`, using `LinkMeaning`.
            var Meaning = runtimeEntityType.AddProperty(
                "Meaning",
                typeof(LinkMeaning),
                propertyInfo: typeof(Link).GetProperty("Meaning", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<Meaning>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false);
            // The cast in both directions means reordering or renumbering `LinkMeaning` members
            // changes how the rows already stored are read.
            Meaning.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<LinkMeaning, int>(
                    v => (int)v,
                    v => (LinkMeaning)v),
                comparer: new ValueComparer<LinkMeaning>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<LinkMeaning>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<LinkMeaning, int>(
                    JsonInt32ReaderWriter.Instance,
                    new ValueConverter<LinkMeaning, int>(
                        v => (int)v,
                        v => (LinkMeaning)v)));
            // Provider sentinel `0` converts to `(LinkMeaning)0`.
            Meaning.SetSentinelFromProviderValue(0);
            Meaning.AddAnnotation("Relational:ColumnName", "Meaning");

            // `ModificationDateTime` is the second tick-count timestamp from `SyncEntityBase`. Its
            // mapping has the same rules as `CreationDateTime`.
            var ModificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false);
            // Stored as `Ticks` in an `INTEGER` column and read back as an Unspecified-kind
            // `DateTime`. Ordering rows by this column therefore orders them by tick count.
            ModificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    v => v.Ticks,
                    v => new DateTime(v)),
                comparer: new ValueComparer<DateTime>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<DateTime>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<long>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            // A zero-tick provider sentinel, as for `CreationDateTime`.
            ModificationDateTime.SetSentinelFromProviderValue(0L);
            ModificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // `Name` is a nullable reference string, so a null name is stored as SQL NULL.
            var Name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(Link).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true);
            // The default SQLite string mapping is used unchanged. It has no converter and no
            // size, so the text is stored as given with no length limit set here.
            Name.TypeMapping = SqliteStringTypeMapping.Default;
            Name.AddAnnotation("Relational:ColumnName", "Name");

            // `Relation` is the third enum stored as its underlying `int`, with the same casting
            // rules as `Kind`.
            var Relation = runtimeEntityType.AddProperty(
                "Relation",
                typeof(LinkRelation),
                propertyInfo: typeof(Link).GetProperty("Relation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<Relation>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false);
            // Stored integers outside the defined `LinkRelation` members still load, because the
            // reverse conversion is a bare cast.
            Relation.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<LinkRelation, int>(
                    v => (int)v,
                    v => (LinkRelation)v),
                comparer: new ValueComparer<LinkRelation>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<LinkRelation>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<LinkRelation, int>(
                    JsonInt32ReaderWriter.Instance,
                    new ValueConverter<LinkRelation, int>(
                        v => (int)v,
                        v => (LinkRelation)v)));
            // Provider sentinel `0` converts to `(LinkRelation)0`.
            Relation.SetSentinelFromProviderValue(0);
            Relation.AddAnnotation("Relational:ColumnName", "Relation");

            // `SyncReceivedId` is a nullable `Guid` from `SyncEntityBase`. Its provider type is
            // `string`, so a non-null value is stored as text and a null as SQL NULL.
            var SyncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                providerPropertyType: typeof(string));
            // The converter is declared on `Guid`, not `Guid?`. EF applies it only to non-null
            // values, so null passes through as NULL. The comparers treat two nulls as equal and
            // hash a null to 0. No sentinel is set, so null marks the unset state.
            SyncReceivedId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                comparer: new ValueComparer<Guid?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && object.Equals((Guid)v1, (Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => (v.HasValue ? new Guid?((Guid)v) : null)),
                keyComparer: new ValueComparer<Guid?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && object.Equals((Guid)v1, (Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => (v.HasValue ? new Guid?((Guid)v) : null)),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // The column is named `SyncUpdateId`, not `SyncReceivedId`. SQL against the `Links`
            // table must use the column name, while LINQ queries use the property name.
            SyncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // `SyncSentId` is a nullable `Guid` stored as 36-character text, like
            // `SyncReceivedId`.
            var SyncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncSentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                providerPropertyType: typeof(string));
            // Same null handling as `SyncReceivedId`: non-null values go through the `"D"`-format
            // converter, and null stays NULL.
            SyncSentId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                comparer: new ValueComparer<Guid?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && object.Equals((Guid)v1, (Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => (v.HasValue ? new Guid?((Guid)v) : null)),
                keyComparer: new ValueComparer<Guid?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && object.Equals((Guid)v1, (Guid)v2)) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => (v.HasValue ? new Guid?((Guid)v) : null)),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // Unlike `SyncReceivedId`, this column keeps the property's name.
            SyncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // `SyncUpdateDateTime` is a nullable timestamp from `SyncEntityBase`. A null is stored
            // as NULL, and a set value is stored as ticks.
            var SyncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true);
            // The tick converter is declared on non-nullable `DateTime`, so EF applies it only to
            // non-null values. The nullable comparer matches nulls the same way the `Guid?`
            // comparers do: two nulls are equal, and a null hashes to 0.
            SyncUpdateDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    v => v.Ticks,
                    v => new DateTime(v)),
                comparer: new ValueComparer<DateTime?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && object.Equals((DateTime)v1, (DateTime)v2)) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => (v.HasValue ? new DateTime?((DateTime)v) : null)),
                keyComparer: new ValueComparer<DateTime?>(
                    (v1, v2) => (v1.HasValue && v2.HasValue && object.Equals((DateTime)v1, (DateTime)v2)) || (!v1.HasValue && !v2.HasValue),
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => (v.HasValue ? new DateTime?((DateTime)v) : null)),
                providerValueComparer: new ValueComparer<long>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            // The column name matches the property name. No sentinel is set, so null marks the
            // unset state.
            SyncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // `Thickness` is a plain `int` with sentinel `0`, mapped exactly like `Direction`.
            var Thickness = runtimeEntityType.AddProperty(
                "Thickness",
                typeof(int),
                propertyInfo: typeof(Link).GetProperty("Thickness", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<Thickness>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                sentinel: 0);
            // `int` maps straight to `INTEGER` with value equality and a copy snapshot.
            Thickness.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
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
                    v => v));
            // The column name matches the property name.
            Thickness.AddAnnotation("Relational:ColumnName", "Thickness");

            // `ThoughtIdA` is one of the two `Guid` properties on `Link`. It is required and not
            // generated, so it must be assigned before saving. `Create` declares no foreign key
            // for it; the only key it declares is the primary key on `Id`.
            var ThoughtIdA = runtimeEntityType.AddProperty(
                "ThoughtIdA",
                typeof(Guid),
                propertyInfo: typeof(Link).GetProperty("ThoughtIdA", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<ThoughtIdA>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                providerPropertyType: typeof(string));
            // Same 36-character `"D"` text mapping as `Id`. Values written here compare as text,
            // so they match other columns written by this converter.
            ThoughtIdA.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // Sentinel in provider form, parsed by the converter above.
            ThoughtIdA.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            ThoughtIdA.AddAnnotation("Relational:ColumnName", "ThoughtIdA");

            // `ThoughtIdB` mirrors `ThoughtIdA`: a required, non-generated `Guid` stored as text.
            var ThoughtIdB = runtimeEntityType.AddProperty(
                "ThoughtIdB",
                typeof(Guid),
                propertyInfo: typeof(Link).GetProperty("ThoughtIdB", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<ThoughtIdB>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                providerPropertyType: typeof(string));
            // Identical Guid-to-text mapping, so the two columns share one format.
            ThoughtIdB.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    v => v.ToString("D"),
                    v => new Guid(v)),
                comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v))));
            // Sentinel in provider form, parsed by the converter above.
            ThoughtIdB.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            ThoughtIdB.AddAnnotation("Relational:ColumnName", "ThoughtIdB");

            // `TypeId` is a nullable `Guid` declared on `Link`. Unlike the other `Guid`
            // properties, it has no `providerPropertyType`.
            var TypeId = runtimeEntityType.AddProperty(
                "TypeId",
                typeof(Guid?),
                propertyInfo: typeof(Link).GetProperty("TypeId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Link).GetField("<TypeId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true);
            // The property takes the provider's default `Guid` mapping instead of the explicit
            // `"D"` converter with size 36. Its column format is therefore set by
            // `SqliteGuidTypeMapping`, not by the converters used for the other `Guid` columns in
            // this file.
            TypeId.TypeMapping = SqliteGuidTypeMapping.Default;
            // The column name matches the property name.
            TypeId.AddAnnotation("Relational:ColumnName", "TypeId");

            // The key is built from `Id` alone. It has to come after `Id` has been added, because
            // `AddKey` takes the property objects created above.
            var key = runtimeEntityType.AddKey(
                new[] { Id });
            // Making this key primary is what lets EF identify tracked `Link` instances by `Id`,
            // and is why changing `Id` after saving throws.
            runtimeEntityType.SetPrimaryKey(key);

            // The caller needs this entity type to run `CreateAnnotations` and any later steps on
            // it.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds the relational annotations for the entity returned by `Create`. It must run after
        /// `Create` on that same object. Null values for the function, SQL query, view and schema
        /// annotations leave `Link` mapped only to its table.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // The null annotations for function, schema, SQL query, view and view schema are set
            // explicitly, so nothing is filled in for them later.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows of `Link` live in the `Links` table. Column names above, such as `Color` and
            // `SyncUpdateId`, refer to columns of this table.
            runtimeEntityType.AddAnnotation("Relational:TableName", "Links");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
