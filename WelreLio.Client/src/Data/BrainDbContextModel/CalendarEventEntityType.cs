/*
 * Describes the CalendarEvent entity to Entity Framework Core's runtime model so that it can be
 * stored in a SQLite table. Create registers the entity type on the RuntimeModel it is given and
 * adds each persisted property. Each property gets its CLR accessor, store type mapping, value
 * converter, comparers, JSON reader/writer, sentinel and column name, and Create then makes Id the
 * primary key. CreateAnnotations must be called afterwards with the entity type that Create
 * returned, to attach the table name and the relational settings left empty. Guids are stored as
 * 36-character text, DateTime values as integer tick counts and enums as integers; strings,
 * booleans and nullable ints are stored without a converter.
 */
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WelreLio.Core.Model;

#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.BrainDbContextModel
{
    /// <summary>
    /// Holds no state of its own; both static methods work only on the model and entity type
    /// objects passed to them.
    /// </summary>
    internal class CalendarEventEntityType
    {
        /// <summary>
        /// Builds the CalendarEvent entity type and returns it with its primary key set but without
        /// table annotations, which CreateAnnotations adds. Because baseEntityType defaults to
        /// null, the entity is registered as a root type unless a caller passes a base. After Id,
        /// properties are added in alphabetical order of their names. Of the local variables, only
        /// id is used again, for the key.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The entity type is registered under the full CLR type name string. The typeof
            // argument ties it to the class whose instances are tracked and materialized.
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Core.Model.CalendarEvent",
                typeof(CalendarEvent),
                baseEntityType);

            // Id is looked up on EntityBase rather than CalendarEvent because
            // BindingFlags.DeclaredOnly searches only the named type, so moving Id to another
            // class would make these reflection calls return null. The field name is the hidden
            // backing field of the auto-property, so EF Core can set the value without calling the
            // setter. ValueGenerated.OnAdd lets EF Core supply a value for an added entity whose
            // Id is unset. PropertySaveBehavior.Throw makes changing the Id of an already saved
            // entity an error when saving.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(EntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(EntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // Stores the Guid as text: ToString("D") writes 32 hex digits in groups of 8-4-4-4-12
            // with 4 hyphens, 36 characters in all, hence size 36. Reading uses new Guid(string),
            // which throws a FormatException if the column holds text that is not a Guid. The Guid
            // comparers use value equality and return the value itself as the snapshot. The
            // provider comparer compares stored strings with ==, which is case-sensitive. The JSON
            // reader/writer repeats the same converter, so JSON holds the same text as the column.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        size: 36),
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
            // The sentinel is given in provider form and goes through the converter above to
            // become a Guid. An Id equal to it counts as not yet set, which is the case where
            // OnAdd generation supplies a value. The string must stay parseable by new Guid, or
            // the conversion fails.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The column name comes from this annotation, not from the "Id" property name string
            // passed to AddProperty.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // BrainId is declared on SyncEntityBase, as are the creation, modification and sync
            // properties below. No value generation or save behavior is configured, so whatever
            // value the application assigns is written as it is.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                propertyInfo: typeof(SyncEntityBase).GetProperty("BrainId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<BrainId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                providerPropertyType: typeof(string));
            // This is the same Guid-to-text mapping as Id, with the 36-character size and
            // case-sensitive comparison of stored strings. keyComparer matches comparer, so the
            // property compares the same way whether or not it takes part in a key.
            brainId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        size: 36),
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
            // Sets the unset marker for BrainId, converted from text through the Guid converter.
            // Unlike Id, no generation is configured here, so nothing replaces an unset value.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // ColorInt is nullable, so an event without a color is stored as SQL NULL and loads
            // back as null rather than 0.
            var colorInt = runtimeEntityType.AddProperty(
                "ColorInt",
                typeof(int?),
                propertyInfo: typeof(CalendarEvent).GetProperty("ColorInt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<ColorInt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // There is no converter, so the int? goes straight to an INTEGER column. The comparers
            // treat two nulls as equal and null against any number as different. The hash of null
            // is 0, the same as the hash of 0, so null and 0 can share a hash bucket but never
            // compare equal. Snapshots copy the number, or keep null.
            colorInt.TypeMapping = IntTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    comparer: new ValueComparer<int?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? (int)v : 0,
                        v => v.HasValue ? (int?)(int)v : null),
                    keyComparer: new ValueComparer<int?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? (int)v : 0,
                        v => v.HasValue ? (int?)(int)v : null),
                    providerValueComparer: new ValueComparer<int?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? (int)v : 0,
                        v => v.HasValue ? (int?)(int)v : null));
            // The column is named Color, not ColorInt, so SQL written against the table must use
            // Color while code uses ColorInt.
            colorInt.AddAnnotation("Relational:ColumnName", "Color");

            // CreationDateTime is a non-nullable DateTime from SyncEntityBase. An event whose
            // CreationDateTime was never assigned holds default(DateTime), which the converter
            // below writes as 0.
            var creationDateTime = runtimeEntityType.AddProperty(
                "CreationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("CreationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<CreationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // Stores the DateTime as its Ticks count, the number of 100-nanosecond intervals since
            // the start of DateTime's range; one day is 864000000000 ticks. new DateTime(long) on
            // the way back gives DateTimeKind.Unspecified, so the Kind is not kept, and a UTC and
            // a local value with the same clock reading store the same number. The comparers use
            // DateTime.Equals, which compares ticks only.
            creationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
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
            // Sentinel 0 becomes new DateTime(0), the smallest DateTime and also
            // default(DateTime), so an unassigned CreationDateTime counts as unset for EF Core.
            creationDateTime.SetSentinelFromProviderValue(0L);
            creationDateTime.AddAnnotation("Relational:ColumnName", "CreationDateTime");

            // Description is an optional string stored under its own name. No converter or
            // comparer is supplied, so the default SQLite string mapping alone decides storage and
            // change detection, and no length limit is set, unlike the 36-character Guid columns.
            var description = runtimeEntityType.AddProperty(
                "Description",
                typeof(string),
                propertyInfo: typeof(CalendarEvent).GetProperty("Description", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<Description>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            description.TypeMapping = SqliteStringTypeMapping.Default;
            description.AddAnnotation("Relational:ColumnName", "Description");

            // EndDateTime is required and declared on CalendarEvent itself. This mapping enforces
            // no relation between it and StartDateTime.
            var endDateTime = runtimeEntityType.AddProperty(
                "EndDateTime",
                typeof(DateTime),
                propertyInfo: typeof(CalendarEvent).GetProperty("EndDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<EndDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // Uses the same ticks mapping as CreationDateTime. Because tick counts grow with time,
            // ordering by this INTEGER column orders events by end time when all values follow one
            // Kind convention. An event ending one hour later than another stores a number
            // 36000000000 larger.
            endDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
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
            // As with the other required DateTime properties, 0 ticks is the unset marker.
            endDateTime.SetSentinelFromProviderValue(0L);
            endDateTime.AddAnnotation("Relational:ColumnName", "EndDateTime");

            // ExternalId is an optional string with no converter or length limit. Location,
            // RecurrenceData and Summary below reuse the same shared default string mapping.
            var externalId = runtimeEntityType.AddProperty(
                "ExternalId",
                typeof(string),
                propertyInfo: typeof(CalendarEvent).GetProperty("ExternalId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<ExternalId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            externalId.TypeMapping = SqliteStringTypeMapping.Default;
            externalId.AddAnnotation("Relational:ColumnName", "ExternalId");

            // ExternalUpdateDateTime is nullable, so unlike the required DateTime columns it gets
            // no sentinel, and a null is stored as NULL.
            var externalUpdateDateTime = runtimeEntityType.AddProperty(
                "ExternalUpdateDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(CalendarEvent).GetProperty("ExternalUpdateDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<ExternalUpdateDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // The converter is typed for DateTime, not DateTime?, because EF Core passes nulls
            // through without calling a converter, so only real values become ticks. The nullable
            // comparers match two nulls, reject null against a value, hash null to 0 and snapshot
            // null as null.
            externalUpdateDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    converter: new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v)),
                    comparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    keyComparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    providerValueComparer: new ValueComparer<long>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                        JsonInt64ReaderWriter.Instance,
                        new ValueConverter<DateTime, long>(
                            v => v.Ticks,
                            v => new DateTime(v))));
            externalUpdateDateTime.AddAnnotation("Relational:ColumnName", "ExternalUpdateDateTime");

            // IsAllDay maps through a field named isAllDay instead of an auto-property backing
            // field. EF Core's default access mode prefers the given field, so loading an event
            // writes isAllDay directly rather than going through the IsAllDay setter. sentinel:
            // false makes false the value treated as unset.
            var isAllDay = runtimeEntityType.AddProperty(
                "IsAllDay",
                typeof(bool),
                propertyInfo: typeof(CalendarEvent).GetProperty("IsAllDay", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("isAllDay", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: false);
            // The bool goes into an INTEGER column without a converter, and SQLite stores true and
            // false as 1 and 0. The provider comparer is over bool as well, because nothing
            // changes the type between property and column.
            isAllDay.TypeMapping = BoolTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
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
                        v => v));
            // The column takes the property name IsAllDay, not the field name isAllDay.
            isAllDay.AddAnnotation("Relational:ColumnName", "IsAllDay");

            // Location is an optional free-text string, saved and loaded exactly as the property
            // holds it.
            var location = runtimeEntityType.AddProperty(
                "Location",
                typeof(string),
                propertyInfo: typeof(CalendarEvent).GetProperty("Location", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<Location>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            location.TypeMapping = SqliteStringTypeMapping.Default;
            location.AddAnnotation("Relational:ColumnName", "Location");

            // ModificationDateTime is a required DateTime from SyncEntityBase. No value generation
            // is configured here, so it holds whatever the application assigns before saving.
            var modificationDateTime = runtimeEntityType.AddProperty(
                "ModificationDateTime",
                typeof(DateTime),
                propertyInfo: typeof(SyncEntityBase).GetProperty("ModificationDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<ModificationDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // A DateTime cannot differ by less than one tick, so the long provider comparer and
            // DateTime.Equals agree: two values are equal exactly when their tick counts match.
            modificationDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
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
            // 0 ticks converts to default(DateTime), the unset marker for this required property.
            modificationDateTime.SetSentinelFromProviderValue(0L);
            modificationDateTime.AddAnnotation("Relational:ColumnName", "ModificationDateTime");

            // OriginalStartDateTime is optional. When unset it is left NULL in the column and
            // loads back as null, and it has no sentinel.
            var originalStartDateTime = runtimeEntityType.AddProperty(
                "OriginalStartDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(CalendarEvent).GetProperty("OriginalStartDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<OriginalStartDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // Nullable values skip the converter; real values become ticks. The JSON reader/writer
            // writes the same tick count as an integer, so one day is 864000000000 in both JSON
            // and the column.
            originalStartDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    converter: new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v)),
                    comparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    keyComparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    providerValueComparer: new ValueComparer<long>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                        JsonInt64ReaderWriter.Instance,
                        new ValueConverter<DateTime, long>(
                            v => v.Ticks,
                            v => new DateTime(v))));
            originalStartDateTime.AddAnnotation("Relational:ColumnName", "OriginalStartDateTime");

            // RecurrenceData is kept as free text. This mapping does not parse or validate the
            // string.
            var recurrenceData = runtimeEntityType.AddProperty(
                "RecurrenceData",
                typeof(string),
                propertyInfo: typeof(CalendarEvent).GetProperty("RecurrenceData", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<RecurrenceData>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            recurrenceData.TypeMapping = SqliteStringTypeMapping.Default;
            recurrenceData.AddAnnotation("Relational:ColumnName", "RecurrenceData");

            // RecurringEventId is a nullable Guid stored as text. This method declares no foreign
            // key or navigation for it, so the model itself does not link it to another
            // CalendarEvent row.
            var recurringEventId = runtimeEntityType.AddProperty(
                "RecurringEventId",
                typeof(Guid?),
                propertyInfo: typeof(CalendarEvent).GetProperty("RecurringEventId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<RecurringEventId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true,
                providerPropertyType: typeof(string));
            // This is the nullable Guid form of the text mapping: null stays NULL without calling
            // the converter, and any value becomes 36 characters. The Guid? comparers hash null as
            // 0 and treat two nulls as equal.
            recurringEventId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        size: 36),
                    converter: new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v)),
                    comparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    keyComparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    providerValueComparer: new ValueComparer<string>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                        JsonStringReaderWriter.Instance,
                        new ValueConverter<Guid, string>(
                            v => v.ToString("D"),
                            v => new Guid(v))));
            recurringEventId.AddAnnotation("Relational:ColumnName", "RecurringEventId");

            // ReminderDismissDateTime is optional and stored as nullable ticks, with NULL when
            // unset.
            var reminderDismissDateTime = runtimeEntityType.AddProperty(
                "ReminderDismissDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(CalendarEvent).GetProperty("ReminderDismissDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<ReminderDismissDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // A stored integer outside DateTime's tick range, such as a negative number, would
            // make new DateTime(long) throw ArgumentOutOfRangeException when the row is read.
            reminderDismissDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    converter: new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v)),
                    comparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    keyComparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    providerValueComparer: new ValueComparer<long>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                        JsonInt64ReaderWriter.Instance,
                        new ValueConverter<DateTime, long>(
                            v => v.Ticks,
                            v => new DateTime(v))));
            reminderDismissDateTime.AddAnnotation("Relational:ColumnName", "ReminderDismissDateTime");

            // ReminderMinutes is a nullable int with no converter, so the number is stored as is,
            // and null stays NULL rather than becoming 0.
            var reminderMinutes = runtimeEntityType.AddProperty(
                "ReminderMinutes",
                typeof(int?),
                propertyInfo: typeof(CalendarEvent).GetProperty("ReminderMinutes", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<ReminderMinutes>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // The provider comparer is also over int?, because no converter changes the type
            // between property and column.
            reminderMinutes.TypeMapping = IntTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    comparer: new ValueComparer<int?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? (int)v : 0,
                        v => v.HasValue ? (int?)(int)v : null),
                    keyComparer: new ValueComparer<int?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? (int)v : 0,
                        v => v.HasValue ? (int?)(int)v : null),
                    providerValueComparer: new ValueComparer<int?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (int)v1 == (int)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? (int)v : 0,
                        v => v.HasValue ? (int?)(int)v : null));
            reminderMinutes.AddAnnotation("Relational:ColumnName", "ReminderMinutes");

            // SourceId is a nullable Guid stored as text. It and SourceType below are mapped as
            // independent columns, with no relationship declared in this method.
            var sourceId = runtimeEntityType.AddProperty(
                "SourceId",
                typeof(Guid?),
                propertyInfo: typeof(CalendarEvent).GetProperty("SourceId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<SourceId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true,
                providerPropertyType: typeof(string));
            sourceId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        size: 36),
                    converter: new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v)),
                    comparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    keyComparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    providerValueComparer: new ValueComparer<string>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                        JsonStringReaderWriter.Instance,
                        new ValueConverter<Guid, string>(
                            v => v.ToString("D"),
                            v => new Guid(v))));
            sourceId.AddAnnotation("Relational:ColumnName", "SourceId");

            // SourceType uses the nested enum CalendarEvent.EntityType and is required, so every
            // row stores an integer for it.
            var sourceType = runtimeEntityType.AddProperty(
                "SourceType",
                typeof(CalendarEvent.EntityType),
                propertyInfo: typeof(CalendarEvent).GetProperty("SourceType", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<SourceType>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // The enum is stored as its numeric value through plain casts, so renumbering enum
            // members changes the meaning of existing rows. Casting back does not check that the
            // value is defined: an integer with no matching member loads as that raw number in the
            // enum type instead of failing. The null third converter argument passes no mapping
            // hints. The provider comparer hashes an int as itself.
            sourceType.TypeMapping = IntTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    converter: new ValueConverter<CalendarEvent.EntityType, int>(
                        value => (int)value,
                        value => (CalendarEvent.EntityType)value,
                        null),
                    comparer: new ValueComparer<CalendarEvent.EntityType>(
                        (v1, v2) => object.Equals(v1, v2),
                        v => v.GetHashCode(),
                        v => v),
                    keyComparer: new ValueComparer<CalendarEvent.EntityType>(
                        (v1, v2) => object.Equals(v1, v2),
                        v => v.GetHashCode(),
                        v => v),
                    providerValueComparer: new ValueComparer<int>(
                        (v1, v2) => v1 == v2,
                        v => v,
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<CalendarEvent.EntityType, int>(
                        JsonInt32ReaderWriter.Instance,
                        new ValueConverter<CalendarEvent.EntityType, int>(
                            value => (int)value,
                            value => (CalendarEvent.EntityType)value,
                            null)));
            // Sentinel 0 converts to (CalendarEvent.EntityType)0, the enum's default value, which
            // EF Core treats as unset.
            sourceType.SetSentinelFromProviderValue(0);
            sourceType.AddAnnotation("Relational:ColumnName", "SourceType");

            // StartDateTime is required and declared on CalendarEvent.
            var startDateTime = runtimeEntityType.AddProperty(
                "StartDateTime",
                typeof(DateTime),
                propertyInfo: typeof(CalendarEvent).GetProperty("StartDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<StartDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // Ordering by this INTEGER column orders events by start: a midnight start and a 09:00
            // start on the same day differ by 9 hours, which is 324000000000 ticks.
            startDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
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
            // 0 ticks is the unset marker, as for the other required DateTime properties.
            startDateTime.SetSentinelFromProviderValue(0L);
            startDateTime.AddAnnotation("Relational:ColumnName", "StartDateTime");

            // Status uses the CalendarEventStatus enum and is required.
            var status = runtimeEntityType.AddProperty(
                "Status",
                typeof(CalendarEventStatus),
                propertyInfo: typeof(CalendarEvent).GetProperty("Status", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<Status>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // This follows the same integer-cast pattern as SourceType. JsonInt32ReaderWriter
            // writes the enum as its number in JSON, not as the member name.
            status.TypeMapping = IntTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    converter: new ValueConverter<CalendarEventStatus, int>(
                        value => (int)value,
                        value => (CalendarEventStatus)value,
                        null),
                    comparer: new ValueComparer<CalendarEventStatus>(
                        (v1, v2) => object.Equals(v1, v2),
                        v => v.GetHashCode(),
                        v => v),
                    keyComparer: new ValueComparer<CalendarEventStatus>(
                        (v1, v2) => object.Equals(v1, v2),
                        v => v.GetHashCode(),
                        v => v),
                    providerValueComparer: new ValueComparer<int>(
                        (v1, v2) => v1 == v2,
                        v => v,
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<CalendarEventStatus, int>(
                        JsonInt32ReaderWriter.Instance,
                        new ValueConverter<CalendarEventStatus, int>(
                            value => (int)value,
                            value => (CalendarEventStatus)value,
                            null)));
            // Sentinel 0 converts to (CalendarEventStatus)0, the enum's default value, which is
            // treated as unset.
            status.SetSentinelFromProviderValue(0);

            // Summary is an optional string stored without conversion under its own column name.
            var summary = runtimeEntityType.AddProperty(
                "Summary",
                typeof(string),
                propertyInfo: typeof(CalendarEvent).GetProperty("Summary", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(CalendarEvent).GetField("<Summary>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            summary.TypeMapping = SqliteStringTypeMapping.Default;
            summary.AddAnnotation("Relational:ColumnName", "Summary");

            // SyncReceivedId is a nullable Guid from SyncEntityBase, stored as 36-character text
            // like the other Guid columns.
            var syncReceivedId = runtimeEntityType.AddProperty(
                "SyncReceivedId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncReceivedId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncReceivedId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true,
                providerPropertyType: typeof(string));
            syncReceivedId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        size: 36),
                    converter: new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v)),
                    comparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    keyComparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    providerValueComparer: new ValueComparer<string>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                        JsonStringReaderWriter.Instance,
                        new ValueConverter<Guid, string>(
                            v => v.ToString("D"),
                            v => new Guid(v))));
            // The column for SyncReceivedId is named SyncUpdateId, so SQL against the table uses
            // SyncUpdateId while code uses SyncReceivedId.
            syncReceivedId.AddAnnotation("Relational:ColumnName", "SyncUpdateId");

            // SyncSentId is a nullable Guid from SyncEntityBase and keeps its own name as the
            // column name.
            var syncSentId = runtimeEntityType.AddProperty(
                "SyncSentId",
                typeof(Guid?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncSentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncSentId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true,
                providerPropertyType: typeof(string));
            syncSentId.TypeMapping = SqliteStringTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        size: 36),
                    converter: new ValueConverter<Guid, string>(
                        v => v.ToString("D"),
                        v => new Guid(v)),
                    comparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    keyComparer: new ValueComparer<Guid?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (Guid)v1 == (Guid)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((Guid)v).GetHashCode() : 0,
                        v => v.HasValue ? (Guid?)(Guid)v : null),
                    providerValueComparer: new ValueComparer<string>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(
                        JsonStringReaderWriter.Instance,
                        new ValueConverter<Guid, string>(
                            v => v.ToString("D"),
                            v => new Guid(v))));
            syncSentId.AddAnnotation("Relational:ColumnName", "SyncSentId");

            // SyncUpdateDateTime is a nullable DateTime from SyncEntityBase, stored as ticks, or
            // as NULL when unset.
            var syncUpdateDateTime = runtimeEntityType.AddProperty(
                "SyncUpdateDateTime",
                typeof(DateTime?),
                propertyInfo: typeof(SyncEntityBase).GetProperty("SyncUpdateDateTime", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(SyncEntityBase).GetField("<SyncUpdateDateTime>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            syncUpdateDateTime.TypeMapping = LongTypeMapping.Default.Clone(
                    mappingInfo: new RelationalTypeMappingInfo(
                        storeTypeName: "INTEGER"),
                    converter: new ValueConverter<DateTime, long>(
                        v => v.Ticks,
                        v => new DateTime(v)),
                    comparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    keyComparer: new ValueComparer<DateTime?>(
                        (v1, v2) => v1.HasValue && v2.HasValue && (DateTime)v1 == (DateTime)v2 || !v1.HasValue && !v2.HasValue,
                        v => v.HasValue ? ((DateTime)v).GetHashCode() : 0,
                        v => v.HasValue ? (DateTime?)(DateTime)v : null),
                    providerValueComparer: new ValueComparer<long>(
                        (v1, v2) => v1 == v2,
                        v => v.GetHashCode(),
                        v => v),
                    jsonValueReaderWriter: new JsonConvertedValueReaderWriter<DateTime, long>(
                        JsonInt64ReaderWriter.Instance,
                        new ValueConverter<DateTime, long>(
                            v => v.Ticks,
                            v => new DateTime(v))));
            syncUpdateDateTime.AddAnnotation("Relational:ColumnName", "SyncUpdateDateTime");

            // The key consists of Id alone. AddKey only declares the key, and SetPrimaryKey then
            // makes it the one EF Core uses for identity, so one context cannot track two
            // CalendarEvent instances with the same Id.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // Returns the finished entity type so the caller can pass it to CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds relational annotations to an entity type already built by Create. It adds no
        /// properties, so it must receive that method's result.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null function name, schema, SQL query, view name and view schema mean the entity is
            // not mapped to a function, query or view and names no schema; only the table name
            // carries a value.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows live in the CalendarEvents table. Changing this string points the entity at
            // another table without changing any of the column names set in Create.
            runtimeEntityType.AddAnnotation("Relational:TableName", "CalendarEvents");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
