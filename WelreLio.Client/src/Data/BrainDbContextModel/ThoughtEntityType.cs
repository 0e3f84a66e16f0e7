/*
 * Builds Entity Framework Core runtime metadata that maps the Thought class to a SQLite table,
 * without relying on the conventions pass that would otherwise inspect the class at startup.
 * Create registers the entity type on the given RuntimeModel and adds each property with its CLR
 * accessor, column name, nullability, sentinel and a type mapping that sets how values are
 * converted, compared and written to JSON. Create then declares Id as the primary key.
 * CreateAnnotations sets the table-level details, such as the table name, on an entity type it is
 * given. Guids are stored as 36-character text, DateTimes as INTEGER ticks, and the ThoughtKind
 * enum as its integer value.
 */
namespace WelreLio.Client.Data.BrainDbContextModel
{
    using System;
    using System.Linq.Expressions;
    using System.Reflection;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.Storage.Json;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using WelreLio.Core.Model;

    /// <summary>
    /// Holds only static members and keeps no state, so every call to Create builds a fresh
    /// RuntimeEntityType on whichever model it receives.
    /// </summary>
    internal class ThoughtEntityType
    {
        /// <summary>
        /// Adds the Thought entity type and all its scalar properties to the model, then makes Id
        /// the single-column primary key before returning the type. A non-null baseEntityType is
        /// passed through as the base in the type hierarchy.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The first argument is the entity type's name inside the model; the CLR type is given
            // separately and its reflected members are looked up by name below.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.Thought",
                typeof(Thought),
                baseEntityType);

            // Id is declared on EntityBase, not on Thought, so with DeclaredOnly the lookup has to
            // target EntityBase. If the property moves to another class, the type here must change
            // too. OnAdd lets EF supply a value when a new entity still holds the sentinel, and
            // Throw makes EF reject any change to the key once the entity has been saved.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(EntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(EntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // Stores the Guid as text in "D" format: 32 hex digits and 4 hyphens, which is 36
            // characters and is why size is 36. On reading, new Guid(string) throws
            // FormatException for malformed text. The JSON reader-writer runs the same conversion,
            // so a Guid inside a JSON document is also written as a string.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    guid => guid.ToString("D"),
                    value => new Guid(value)),
                comparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        guid => guid.ToString("D"),
                        value => new Guid(value))));
            // The sentinel is given in provider form and is turned back into a Guid through the
            // converter above. EF treats an Id equal to the sentinel as not set, and that is what
            // triggers OnAdd generation.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Column names are given explicitly, so renaming the CLR property does not rename the
            // column unless this annotation changes as well.
            id.AddAnnotation("Relational:ColumnName", "Id");
            // ACType is a plain int with no converter. Its sentinel of 0 means EF sees a value of
            // 0 as unset.
            var aCType = runtimeEntityType.AddProperty(
                "ACType",
                typeof(int),
                propertyInfo: typeof(Thought).GetProperty("ACType", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<ACType>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                sentinel: 0);
            // The comparers use the int itself as its hash code and as its snapshot, because an
            // int is a value type and needs no deep copy.
            aCType.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                comparer: new ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    v => v,
                    v => v));
            aCType.AddAnnotation("Relational:ColumnName", "ACType");
            // A nullable DateTime whose sentinel is null, so only null counts as unset.
            var activationDateTime = runtimeEntityType.AddProperty(
                "ActivationDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(Thought).GetProperty("ActivationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<ActivationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Stores the DateTime as DateTime.Ticks, the count of 100-nanosecond intervals since
            // 0001-01-01. For example, 2000-01-01 00:00 is stored as 630822816000000000. new
            // DateTime(long) reads ticks back with DateTimeKind.Unspecified, so the Kind is not
            // kept. Values outside DateTime's tick range throw ArgumentOutOfRangeException. The
            // converter works on non-null values, and null is stored as NULL.
            activationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            // The comparer above treats two nulls as equal and a null and a value as different,
            // and it gives null a hash of 0.
            activationDateTime.AddAnnotation("Relational:ColumnName", "ActivationDateTime");
            // Nullable int held by the property BackgroundColorInt, with no converter. The column
            // name set below differs from the property name.
            var backgroundColorInt = runtimeEntityType.AddProperty(
                "BackgroundColorInt",
                typeof(int?),
                propertyInfo: typeof(Thought).GetProperty("BackgroundColorInt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<BackgroundColorInt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // The provider comparer is also on int? because no converter changes the type. Values
            // pass to SQLite unchanged.
            backgroundColorInt.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                comparer: new ValueComparer<int?>(
                    (int? v1, int? v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? (int)v : 0,
                    v => (int?)(v.HasValue ? (int)v : (int?)null)),
                keyComparer: new ValueComparer<int?>(
                    (int? v1, int? v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? (int)v : 0,
                    v => (int?)(v.HasValue ? (int)v : (int?)null)),
                providerValueComparer: new ValueComparer<int?>(
                    (int? v1, int? v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? (int)v : 0,
                    v => (int?)(v.HasValue ? (int)v : (int?)null)));
            // The column is named BackgroundColor, not BackgroundColorInt, so queries or
            // migrations against the database must use this name.
            backgroundColorInt.AddAnnotation("Relational:ColumnName", "BackgroundColor");
            // BrainId, CreationDateTime, ModificationDateTime and the three Sync properties are
            // declared on SyncEntityBase, so they are looked up there under DeclaredOnly. Unlike
            // Id, BrainId sets no value generation, so EF never creates it and the application has
            // to assign it.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                propertyInfo: typeof(SyncEntityBase).GetProperty("BrainId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                providerPropertyType: typeof(string));
            // Same Guid-to-text mapping as Id: 36-character "D" strings that go back through new
            // Guid(string) when read.
            brainId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    guid => guid.ToString("D"),
                    value => new Guid(value)),
                comparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<Guid>(
                    (Guid v1, Guid v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        guid => guid.ToString("D"),
                        value => new Guid(value))));
            // As with Id, this sentinel is given as provider text and converted back to a Guid.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");
            // A non-nullable DateTime, so the comparers below work on DateTime directly rather
            // than DateTime?.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!);
            // DateTime.Equals compares ticks only, so two values at the same instant with
            // different Kinds count as equal and do not mark the property modified.
            creationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                comparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            // A provider sentinel of 0 ticks converts to DateTime.MinValue, which EF then treats
            // as the unset value for this property.
            creationDateTime.SetSentinelFromProviderValue(0L);
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");
            // Nullable tick-based timestamp, mapped the same way as ActivationDateTime.
            var displayModificationDateTime = runtimeEntityType.AddProperty(
                "DisplayModificationDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(Thought).GetProperty("DisplayModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<DisplayModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Ticks conversion as above. The Kind is dropped on the way back from the database.
            displayModificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            displayModificationDateTime.AddAnnotation("Relational:ColumnName", "DisplayModificationDateTime");
            // Nullable int held by the property ForegroundColorInt and stored without conversion,
            // the counterpart of BackgroundColorInt.
            var foregroundColorInt = runtimeEntityType.AddProperty(
                "ForegroundColorInt",
                typeof(int?),
                propertyInfo: typeof(Thought).GetProperty("ForegroundColorInt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<ForegroundColorInt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Uses the same null-aware comparers as BackgroundColorInt: equal when both are null
            // or both hold the same int.
            foregroundColorInt.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                comparer: new ValueComparer<int?>(
                    (int? v1, int? v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? (int)v : 0,
                    v => (int?)(v.HasValue ? (int)v : (int?)null)),
                keyComparer: new ValueComparer<int?>(
                    (int? v1, int? v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? (int)v : 0,
                    v => (int?)(v.HasValue ? (int)v : (int?)null)),
                providerValueComparer: new ValueComparer<int?>(
                    (int? v1, int? v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? (int)v : 0,
                    v => (int?)(v.HasValue ? (int)v : (int?)null)));
            // Maps to the column ForegroundColor, which differs from the property name.
            foregroundColorInt.AddAnnotation("Relational:ColumnName", "ForegroundColor");
            // Nullable tick-based timestamp with a null sentinel, mapped like the other optional
            // dates.
            var forgottenDateTime = runtimeEntityType.AddProperty(
                "ForgottenDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(Thought).GetProperty("ForgottenDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<ForgottenDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Ticks conversion with null-aware comparers. NULL in the column reads back as a null
            // property.
            forgottenDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            forgottenDateTime.AddAnnotation("Relational:ColumnName", "ForgottenDateTime");
            // The ThoughtKind enum is declared on Thought and sets no nullability, so the column
            // always holds a value.
            var kind = runtimeEntityType.AddProperty(
                "Kind",
                typeof(ThoughtKind),
                propertyInfo: typeof(Thought).GetProperty("Kind", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<Kind>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!);
            // Stores the enum as its underlying int by casting. Reading casts the int back without
            // checking, so an integer with no named ThoughtKind member still loads as that numeric
            // value. The comparers use object.Equals, which boxes both enum values before
            // comparing them.
            kind.TypeMapping = IntTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<ThoughtKind, int>(
                    v => (int)v,
                    v => (ThoughtKind)v),
                comparer: new ValueComparer<ThoughtKind>(
                    (ThoughtKind v1, ThoughtKind v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<ThoughtKind>(
                    (ThoughtKind v1, ThoughtKind v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (int v1, int v2) => v1 == v2,
                    v => v,
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<ThoughtKind, int>(
                    JsonInt32ReaderWriter.Instance,
                    new ValueConverter<ThoughtKind, int>(
                        v => (int)v,
                        v => (ThoughtKind)v)));
            // A provider sentinel of 0 becomes (ThoughtKind)0 through the converter, so EF treats
            // the enum member with value 0 as unset.
            kind.SetSentinelFromProviderValue(0);
            kind.AddAnnotation("Relational:ColumnName", "Kind");
            // Nullable string with no converter and no length limit.
            var label = runtimeEntityType.AddProperty(
                "Label",
                typeof(string),
                propertyInfo: typeof(Thought).GetProperty("Label", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<Label>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Uses the default SQLite string mapping as is, with no size, so the text is not
            // length-checked here.
            label.TypeMapping = SqliteStringTypeMapping.Default;
            label.AddAnnotation("Relational:ColumnName", "Label");
            // Another nullable tick-based timestamp, stored separately from
            // DisplayModificationDateTime.
            var linksModificationDateTime = runtimeEntityType.AddProperty(
                "LinksModificationDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(Thought).GetProperty("LinksModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<LinksModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Ticks conversion and null-aware comparison, the same as the other nullable DateTime
            // columns.
            linksModificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            linksModificationDateTime.AddAnnotation("Relational:ColumnName", "LinksModificationDateTime");
            // ValueGenerated.Never is explicit, so EF never produces this timestamp and the caller
            // must set it.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                valueGenerated: ValueGenerated.Never);
            // Non-nullable ticks mapping with DateTime.Equals comparers, matching
            // CreationDateTime.
            modificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                comparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new ValueComparer<DateTime>(
                    (DateTime v1, DateTime v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            // As with CreationDateTime, 0 ticks, which is DateTime.MinValue, is the unset marker.
            modificationDateTime.SetSentinelFromProviderValue(0L);
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");
            // Nullable string, mapped like Label.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(Thought).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Default SQLite text mapping with no explicit size or converter.
            name.TypeMapping = SqliteStringTypeMapping.Default;
            name.AddAnnotation("Relational:ColumnName", "Name");
            // A nullable Guid stored as text. No sentinel argument is passed for this property.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                providerPropertyType: typeof(string));
            // Only non-null Guids go through the "D" converter, and null is written as NULL.
            syncReceivedId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    guid => guid.ToString("D"),
                    value => new Guid(value)),
                comparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)(Guid)v : null),
                keyComparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)(Guid)v : null),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        guid => guid.ToString("D"),
                        value => new Guid(value))));
            // The column is SyncUpdateId while the property is SyncReceivedId, so the two names
            // differ by design here.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");
            // Nullable Guid with the same text mapping as SyncReceivedId, but the column keeps the
            // property's name.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncSentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                providerPropertyType: typeof(string));
            // Converter and comparers match SyncReceivedId, and the provider comparer compares the
            // 36-character strings.
            syncSentId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    guid => guid.ToString("D"),
                    value => new Guid(value)),
                comparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)(Guid)v : null),
                keyComparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)(Guid)v : null),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        guid => guid.ToString("D"),
                        value => new Guid(value))));
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");
            // Nullable sync timestamp declared on SyncEntityBase, stored as ticks.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                sentinel: null);
            // Ticks conversion and null-aware comparison, the same as the other nullable DateTime
            // properties.
            syncUpdateDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(storeTypeName: "INTEGER"),
                converter: new ValueConverter<DateTime, long>(
                    (DateTime v) => v.Ticks,
                    (long v) => new DateTime(v)),
                comparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                keyComparer: new ValueComparer<DateTime?>(
                    (DateTime? v1, DateTime? v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                    v => v.HasValue ? (DateTime?)(DateTime)v : null),
                providerValueComparer: new ValueComparer<long>(
                    (long v1, long v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                    JsonInt64ReaderWriter.Instance,
                    new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v))));
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");
            // fieldInfo is null, so EF reads and writes ThoughtIconInfoRaw only through the
            // property's getter and setter. Any logic in those accessors therefore runs when
            // entities are loaded or saved.
            var thoughtIconInfoRaw = runtimeEntityType.AddProperty(
                "ThoughtIconInfoRaw",
                typeof(string),
                propertyInfo: typeof(Thought).GetProperty("ThoughtIconInfoRaw", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: null,
                nullable: true,
                sentinel: null);
            // Stored as plain text with the default SQLite string mapping.
            thoughtIconInfoRaw.TypeMapping = SqliteStringTypeMapping.Default;
            // Maps to the column ThoughtIconInfo, which drops the Raw suffix of the property name.
            thoughtIconInfoRaw.AddAnnotation("Relational:ColumnName", "ThoughtIconInfo");
            // Nullable Guid with an explicit null sentinel, stored as 36-character text like the
            // other Guids.
            var typeId = runtimeEntityType.AddProperty(
                "TypeId",
                typeof(Guid?),
                propertyInfo: typeof(Thought).GetProperty("TypeId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(Thought).GetField("<TypeId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                nullable: true,
                providerPropertyType: typeof(string),
                sentinel: null);
            // Same Guid-to-string converter and null-aware comparers as SyncReceivedId and
            // SyncSentId.
            typeId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                mappingInfo: new RelationalTypeMappingInfo(size: 36),
                converter: new ValueConverter<Guid, string>(
                    guid => guid.ToString("D"),
                    value => new Guid(value)),
                comparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)(Guid)v : null),
                keyComparer: new ValueComparer<Guid?>(
                    (Guid? v1, Guid? v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                    v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                    v => v.HasValue ? (Guid?)(Guid)v : null),
                providerValueComparer: new ValueComparer<string>(
                    (string v1, string v2) => v1 == v2,
                    v => v.GetHashCode(),
                    v => v),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                    JsonStringReaderWriter.Instance,
                    new ValueConverter<Guid, string>(
                        guid => guid.ToString("D"),
                        value => new Guid(value))));
            typeId.AddAnnotation("Relational:ColumnName", "TypeId");

            // Builds the key from the id property only, so a Thought's identity in the change
            // tracker and the database rests on Id alone.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            // Marks that key as primary. Together with afterSaveBehavior Throw on Id, this means
            // the key is fixed once the entity is saved.
            runtimeEntityType.SetPrimaryKey(key);

            // Returns the finished type so that table annotations can be added to it.
            return runtimeEntityType;
        }

        /// <summary>
        /// Sets the relational annotations for the entity type it is given. Only the table name has
        /// a value, and the others are set to null.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null function, SQL query and view annotations mean the entity maps to a table, not
            // to a function, a raw query or a view.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows are read from and written to the table Thoughts. With the schema left null, the
            // provider's default schema is used.
            runtimeEntityType.AddAnnotation("Relational:TableName", "Thoughts");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
