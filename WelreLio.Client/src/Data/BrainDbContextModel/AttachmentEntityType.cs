/*
 * Describes the Attachment entity to Entity Framework Core for a SQLite store. Create registers
 * the entity type on a RuntimeModel and adds each mapped property with its CLR property and
 * backing field, nullability, save behavior and sentinel. It then gives each property a type
 * mapping that says how values are compared, snapshotted, converted and stored, and declares Id as
 * the primary key. Guids are stored as 36-character text, DateTimes as tick counts in INTEGER
 * columns, and enums as INTEGER. CreateAnnotations then adds table-level relational annotations to
 * an entity type such as the one Create returns, naming the table "Attachments".
 */
namespace WelreLio.Client.Data.BrainDbContextModel
{
    using System;
    using System.Data.Common;
    using System.Reflection;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.Storage.Json;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using WelreLio.Core.Model;

    /// <summary>
    /// Holds the Attachment entity's metadata as two static steps: properties and key, then
    /// table-level annotations.
    /// </summary>
    internal class AttachmentEntityType
    {
        /// <summary>
        /// Returns the new entity type after all seventeen properties and the primary key are in
        /// place; baseEntityType is passed straight through to the model.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType? baseEntityType = null)
        {
            // Snapshot change tracking means EF keeps a copy of each loaded value and compares it
            // to the current value on save, using the comparers set on each property below. With
            // no discriminator and no shared CLR type, Attachment maps on its own rather than as
            // part of a hierarchy.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.Attachment",
                typeof(Attachment),
                baseEntityType,
                sharedClrType: false,
                discriminatorProperty: null,
                changeTrackingStrategy: ChangeTrackingStrategy.Snapshot,
                indexerPropertyInfo: null,
                propertyBag: false,
                discriminatorValue: null);

            // Id is declared on EntityBase, so it is looked up there with DeclaredOnly; the same
            // flags on typeof(Attachment) would find nothing. PreferField makes EF read and write
            // the auto-property's backing field directly. OnAdd with afterSaveBehavior Throw means
            // a value may be generated on insert, but changing Id after the row is saved throws.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(EntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(EntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                valueGenerated: ValueGenerated.OnAdd,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // Maps the Guid to text through the converter: ToString("D") gives 32 hex digits plus
            // 4 hyphens, 36 characters, which matches the size of 36. Reading back uses new
            // Guid(string), which throws FormatException on text that is not a valid Guid. The
            // snapshot lambda returns the value itself, which is enough because Guid is a value
            // type.
            id.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                keyComparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v))));
            // The sentinel is given in provider form, so it passes through the converter to become
            // the Guid that marks Id as not yet set; an entity added with Id still equal to it
            // counts as unset and gets a generated value.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Ties the property to the column named "Id"; the property and column names match
            // here, unlike SyncReceivedId further down.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // BrainId also comes from SyncEntityBase, so its reflection lookups use that type. It
            // has no value generation and its after-save behavior is Save, so unlike Id it may be
            // changed on rows that already exist.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                propertyInfo: typeof(SyncEntityBase).GetProperty("BrainId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // Same Guid-to-36-character-text mapping as Id, so both columns hold the same text
            // form and compare the same way.
            brainId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                keyComparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v))));
            // Uses the same provider-form sentinel as Id. With no value generation here, it only
            // tells EF which value counts as unset.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // The DateTime fields from SyncEntityBase are non-nullable and stored through a ticks
            // converter rather than as text.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // The converter stores DateTime.Ticks in an INTEGER column; for example, one second
            // after DateTime.MinValue is stored as 10000000. Reading uses new DateTime(ticks),
            // which yields Kind Unspecified, so a Utc or Local kind is not kept. The comparer uses
            // DateTime.Equals, which compares ticks only, so two values that differ only in Kind
            // count as unchanged.
            creationDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                keyComparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v))));
            // A provider sentinel of 0 ticks converts to DateTime.MinValue, which is also
            // default(DateTime), so an unassigned CreationDateTime matches the sentinel.
            creationDateTime.SetSentinelFromProviderValue(0L);
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // DataLength is a plain long, so its sentinel is given directly as 0L rather than in
            // provider form.
            var dataLength = runtimeEntityType.AddProperty(
                "DataLength",
                typeof(long),
                propertyInfo: typeof(Attachment).GetProperty("DataLength", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<DataLength>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: 0L);
            // The CLR and store types are both long, so there is no converter and all three
            // comparers are the same plain equality.
            dataLength.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                keyComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: null,
                jsonValueReaderWriter: null);
            dataLength.AddAnnotation("Relational:ColumnName", "DataLength");

            // Nullable DateTime; no sentinel is set, so the CLR default of null stands for unset.
            var fileModificationDateTime = runtimeEntityType.AddProperty(
                "FileModificationDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(Attachment).GetProperty("FileModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<FileModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // The comparer treats two values as equal when both are null, or both have values that
            // match; null hashes to 0. The converter is declared on non-nullable DateTime and
            // long, and EF does not pass nulls to a converter by default, so null is written as
            // NULL and a value is written as its ticks.
            fileModificationDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => (v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2) || (!v1.HasValue && !v2.HasValue),
                    (DateTime? v) => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    (DateTime? v) => v.HasValue ? (DateTime?)(DateTime)v : null),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => (v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2) || (!v1.HasValue && !v2.HasValue),
                    (DateTime? v) => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    (DateTime? v) => v.HasValue ? (DateTime?)(DateTime)v : null),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v))));
            fileModificationDateTime.AddAnnotation("Relational:ColumnName", "FileModificationDateTime");

            // Nullable string with no length limit given; it keeps its own name as the column
            // name.
            var format = runtimeEntityType.AddProperty(
                "Format",
                typeof(string),
                propertyInfo: typeof(Attachment).GetProperty("Format", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<Format>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Uses the default SQLite string mapping as is, with no converter and no size, because
            // the CLR type already matches the store type.
            format.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            format.AddAnnotation("Relational:ColumnName", "Format");

            // Non-nullable bool whose sentinel false is also the CLR default.
            var isIcon = runtimeEntityType.AddProperty(
                "IsIcon",
                typeof(bool),
                propertyInfo: typeof(Attachment).GetProperty("IsIcon", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<IsIcon>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: false);
            // No converter is needed: the bool mapping itself writes to a column declared INTEGER,
            // since SQLite has no separate boolean column type.
            isIcon.TypeMapping = Microsoft.EntityFrameworkCore.Storage.BoolTypeMapping.Default.Clone(
                comparer: new ValueComparer<bool>(
                    (bool v1, bool v2) => v1 == v2,
                    (bool v) => v.GetHashCode(),
                    (bool v) => v),
                keyComparer: new ValueComparer<bool>(
                    (bool v1, bool v2) => v1 == v2,
                    (bool v) => v.GetHashCode(),
                    (bool v) => v),
                providerValueComparer: new ValueComparer<bool>(
                    (bool v1, bool v2) => v1 == v2,
                    (bool v) => v.GetHashCode(),
                    (bool v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: null,
                jsonValueReaderWriter: null);
            isIcon.AddAnnotation("Relational:ColumnName", "IsIcon");

            // Another nullable string with the default string mapping; it follows the same rules
            // as Format.
            var location = runtimeEntityType.AddProperty(
                "Location",
                typeof(string),
                propertyInfo: typeof(Attachment).GetProperty("Location", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<Location>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            location.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            location.AddAnnotation("Relational:ColumnName", "Location");

            // Same shape as CreationDateTime: inherited from SyncEntityBase, non-nullable, stored
            // as ticks.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Same ticks conversion and Kind-blind comparison as CreationDateTime, so writing a
            // Utc value and reading it back gives an Unspecified value with the same ticks.
            modificationDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                keyComparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    (DateTime v) => v.GetHashCode(),
                    (DateTime v) => v),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v))));
            // A provider sentinel of 0 ticks stands for DateTime.MinValue, the default an
            // unassigned ModificationDateTime would hold.
            modificationDateTime.SetSentinelFromProviderValue(0L);
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // Nullable string, mapped like Format and Location.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(Attachment).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            name.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default;
            name.AddAnnotation("Relational:ColumnName", "Name");

            // NoteType is an enum stored as its integer value.
            var noteType = runtimeEntityType.AddProperty(
                "NoteType",
                typeof(NoteType),
                propertyInfo: typeof(Attachment).GetProperty("NoteType", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<NoteType>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // The converter casts the enum to int and back; for example, a member whose underlying
            // value is 2 is stored as 2. A C# cast does not check that the int is a defined
            // member, so an unknown stored number reads back as an undefined NoteType without
            // error. The comparer uses object.Equals, and the provider hash is the int itself.
            noteType.TypeMapping = Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                converter: new ValueConverter<NoteType, int>(
                    (NoteType v) => (int)v,
                    (int v) => (NoteType)v),
                comparer: new ValueComparer<NoteType>(
                    (NoteType v1, NoteType v2) => object.Equals(v1, v2),
                    (NoteType v) => v.GetHashCode(),
                    (NoteType v) => v),
                keyComparer: new ValueComparer<NoteType>(
                    (NoteType v1, NoteType v2) => object.Equals(v1, v2),
                    (NoteType v) => v.GetHashCode(),
                    (NoteType v) => v),
                providerValueComparer: new ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    (int v) => v,
                    (int v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<NoteType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<NoteType, int>((NoteType v) => (int)v, (int v) => (NoteType)v)));
            // A provider sentinel of 0 converts to the NoteType whose underlying value is 0, which
            // is also the enum's default.
            noteType.SetSentinelFromProviderValue(0);
            noteType.AddAnnotation("Relational:ColumnName", "NoteType");

            // Non-nullable double with sentinel 0.0, the CLR default.
            var position = runtimeEntityType.AddProperty(
                "Position",
                typeof(double),
                propertyInfo: typeof(Attachment).GetProperty("Position", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<Position>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: 0.0);
            // Stored as REAL with no converter. The comparers use double.Equals, not ==, so NaN
            // equals NaN here and a NaN position is not seen as changed on every save.
            position.TypeMapping = Microsoft.EntityFrameworkCore.Storage.DoubleTypeMapping.Default.Clone(
                comparer: new ValueComparer<double>(
                    (double v1, double v2) => v1.Equals(v2),
                    (double v) => v.GetHashCode(),
                    (double v) => v),
                keyComparer: new ValueComparer<double>(
                    (double v1, double v2) => v1.Equals(v2),
                    (double v) => v.GetHashCode(),
                    (double v) => v),
                providerValueComparer: new ValueComparer<double>(
                    (double v1, double v2) => v1.Equals(v2),
                    (double v) => v.GetHashCode(),
                    (double v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "REAL"),
                converter: null,
                jsonValueReaderWriter: null);
            position.AddAnnotation("Relational:ColumnName", "Position");

            // SourceId is a Guid on Attachment itself, mapped to text like Id, but with no value
            // generation and with changes allowed after saving.
            var sourceId = runtimeEntityType.AddProperty(
                "SourceId",
                typeof(Guid),
                propertyInfo: typeof(Attachment).GetProperty("SourceId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<SourceId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // Same 36-character "D" text format as the other Guid columns, so SourceId text can be
            // compared with Id text in the store.
            sourceId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                keyComparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    (Guid v) => v.GetHashCode(),
                    (Guid v) => v),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v))));
            // Provider-form sentinel, as for BrainId: it marks which SourceId counts as unset but
            // does not trigger generation.
            sourceId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            sourceId.AddAnnotation("Relational:ColumnName", "SourceId");

            // SourceType uses the nested enum Attachment.EntityType and is stored as its integer
            // value, like NoteType.
            var sourceType = runtimeEntityType.AddProperty(
                "SourceType",
                typeof(Attachment.EntityType),
                propertyInfo: typeof(Attachment).GetProperty("SourceType", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<SourceType>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // The cast converter and boxed object.Equals comparer work as for NoteType; any int
            // read from the column is cast without a range check.
            sourceType.TypeMapping = Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                converter: new ValueConverter<Attachment.EntityType, int>(
                    (Attachment.EntityType v) => (int)v,
                    (int v) => (Attachment.EntityType)v),
                comparer: new ValueComparer<Attachment.EntityType>(
                    (Attachment.EntityType v1, Attachment.EntityType v2) => object.Equals(v1, v2),
                    (Attachment.EntityType v) => v.GetHashCode(),
                    (Attachment.EntityType v) => v),
                keyComparer: new ValueComparer<Attachment.EntityType>(
                    (Attachment.EntityType v1, Attachment.EntityType v2) => object.Equals(v1, v2),
                    (Attachment.EntityType v) => v.GetHashCode(),
                    (Attachment.EntityType v) => v),
                providerValueComparer: new ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    (int v) => v,
                    (int v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Attachment.EntityType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<Attachment.EntityType, int>(
                        (Attachment.EntityType v) => (int)v,
                        (int v) => (Attachment.EntityType)v)));
            // A provider sentinel of 0 converts to the Attachment.EntityType member with
            // underlying value 0, its default.
            sourceType.SetSentinelFromProviderValue(0);
            sourceType.AddAnnotation("Relational:ColumnName", "SourceType");

            // Nullable Guid inherited from SyncEntityBase, stored as text when set and NULL when
            // not.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // The nullable comparer treats null and null as equal and null as unequal to any Guid;
            // null hashes to 0. The converter works on non-nullable Guid, and EF does not pass
            // nulls to it by default, so only real values are turned into 36-character text.
            syncReceivedId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => (v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2) || (!v1.HasValue && !v2.HasValue),
                    (Guid? v) => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    (Guid? v) => v.HasValue ? (Guid?)(Guid)v : null),
                keyComparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => (v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2) || (!v1.HasValue && !v2.HasValue),
                    (Guid? v) => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    (Guid? v) => v.HasValue ? (Guid?)(Guid)v : null),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v))));
            // The column name differs from the property name: SyncReceivedId reads and writes the
            // column "SyncUpdateId", and queries on the property use that column. Renaming either
            // side must keep this annotation in line with the table's schema.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // Nullable Guid like SyncReceivedId, but its column keeps the property's own name.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncSentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));
            // Same nullable Guid-to-text mapping as SyncReceivedId: NULL for no value,
            // 36-character text otherwise.
            syncSentId.TypeMapping = Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(
                comparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => (v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2) || (!v1.HasValue && !v2.HasValue),
                    (Guid? v) => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    (Guid? v) => v.HasValue ? (Guid?)(Guid)v : null),
                keyComparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => (v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2) || (!v1.HasValue && !v2.HasValue),
                    (Guid? v) => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    (Guid? v) => v.HasValue ? (Guid?)(Guid)v : null),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    (string v) => v.GetHashCode(),
                    (string v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>((Guid v) => v.ToString("D"), (string v) => new Guid(v))));
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // Nullable DateTime from SyncEntityBase, stored as ticks or NULL, mapped like
            // FileModificationDateTime.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: true,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Nulls bypass the ticks converter; set values lose their Kind on the way back, and
            // the comparer ignores Kind, as for the other DateTime columns.
            syncUpdateDateTime.TypeMapping = Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => (v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2) || (!v1.HasValue && !v2.HasValue),
                    (DateTime? v) => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    (DateTime? v) => v.HasValue ? (DateTime?)(DateTime)v : null),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => (v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2) || (!v1.HasValue && !v2.HasValue),
                    (DateTime? v) => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    (DateTime? v) => v.HasValue ? (DateTime?)(DateTime)v : null),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    (long v) => v.GetHashCode(),
                    (long v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(JsonInt64ReaderWriter.Instance, new ValueConverter<DateTime, long>((DateTime v) => v.Ticks, (long v) => new DateTime(v))));
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // Type is the AttachmentType enum, stored as an int in an INTEGER column.
            var type = runtimeEntityType.AddProperty(
                "Type",
                typeof(AttachmentType),
                propertyInfo: typeof(Attachment).GetProperty("Type", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Attachment).GetField("<Type>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                propertyAccessMode: PropertyAccessMode.PreferField,
                nullable: false,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Same cast-based conversion as the other enums; the provider comparer hashes the int
            // as itself.
            type.TypeMapping = Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                converter: new ValueConverter<AttachmentType, int>(
                    (AttachmentType v) => (int)v,
                    (int v) => (AttachmentType)v),
                comparer: new ValueComparer<AttachmentType>(
                    (AttachmentType v1, AttachmentType v2) => object.Equals(v1, v2),
                    (AttachmentType v) => v.GetHashCode(),
                    (AttachmentType v) => v),
                keyComparer: new ValueComparer<AttachmentType>(
                    (AttachmentType v1, AttachmentType v2) => object.Equals(v1, v2),
                    (AttachmentType v) => v.GetHashCode(),
                    (AttachmentType v) => v),
                providerValueComparer: new ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    (int v) => v,
                    (int v) => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<AttachmentType, int>(JsonInt32ReaderWriter.Instance, new ValueConverter<AttachmentType, int>(
                        (AttachmentType v) => (int)v,
                        (int v) => (AttachmentType)v)));
            // A provider sentinel of 0 converts to the AttachmentType member with underlying value
            // 0, which is also the enum's default.
            type.SetSentinelFromProviderValue(0);
            type.AddAnnotation("Relational:ColumnName", "Type");

            // The key uses Id alone, and Id throws if changed after saving, so a saved Attachment
            // keeps its identity for its whole life.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // The caller gets the finished entity type, which CreateAnnotations can then take to
            // add its table-level annotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds table-level relational annotations only; properties and keys must already come from
        /// Create.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null function, schema, SQL query, view and view-schema annotations record these as
            // unset, so the entity maps to a plain table in the default schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Names the table that every column named in Create belongs to.
            runtimeEntityType.AddAnnotation("Relational:TableName", "Attachments");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
