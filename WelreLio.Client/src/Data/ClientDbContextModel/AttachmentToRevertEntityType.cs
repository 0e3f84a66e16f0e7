/*
 * Describes to EF Core, at run time, how the AttachmentToRevert entity maps onto a SQLite table.
 * Create registers the entity type on the given RuntimeModel and adds four Guid properties. Each
 * is stored as 36-character text through a Guid-to-string converter, and Id becomes the primary
 * key. CreateAnnotations then adds the relational annotations, including the table name, to the
 * entity type that Create returned, so Create has to run first. Both methods only add metadata to
 * the objects passed in and read no data.
 */
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.ValueGeneration;

#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.ClientDbContextModel
{
    internal class AttachmentToRevertEntityType
    {
        /// <summary>
        /// A null baseEntityType registers the entity with no base type in the model; the returned
        /// object is what CreateAnnotations expects.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.AttachmentToRevert",
                typeof(global::WelreLio.Client.Model.AttachmentToRevert),
                baseEntityType);

            // Id is looked up on ClientEntityBase, not on AttachmentToRevert, because DeclaredOnly
            // reflection does not return inherited members. OnAdd lets EF supply a value when an
            // entity is inserted with the unset marker, and Throw makes saving a changed Id after
            // the first save fail.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // Writes use ToString("D"), which always gives 36 characters (32 hex digits and 4
            // hyphens), matching size 36. Reads use new Guid(string), which throws on text in any
            // other form. Guid is a value type, so the snapshot lambda v => v is already a copy
            // and == compares by value.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            // Sets the value EF treats as "not set" for Id, given in provider form and run back
            // through the converter. An entity still holding it on add gets a generated key.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // The column keeps the property's own name.
            id.AddAnnotation("Relational:ColumnName", "Id");

            // Unlike Id, AttachmentId is declared on AttachmentToRevert itself and has no value
            // generation, so the caller must assign it before saving.
            var attachmentId = runtimeEntityType.AddProperty(
                "AttachmentId",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.AttachmentToRevert).GetProperty("AttachmentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.AttachmentToRevert).GetField("<AttachmentId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                providerPropertyType: typeof(string));
            attachmentId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            // AttachmentId uses the same unset marker as Id. With no value generation here, an
            // entity still holding it is saved with that value as is.
            attachmentId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            attachmentId.AddAnnotation("Relational:ColumnName", "AttachmentId");

            // BrainId has the same Guid-as-text mapping as AttachmentId and also must be set by
            // the caller.
            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.AttachmentToRevert).GetProperty("BrainId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.AttachmentToRevert).GetField("<BrainId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                providerPropertyType: typeof(string));
            brainId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            // UserId is mapped exactly like BrainId.
            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.AttachmentToRevert).GetProperty("UserId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.AttachmentToRevert).GetField("<UserId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                providerPropertyType: typeof(string));
            userId.TypeMapping = SqliteStringTypeMapping.Default.Clone(comparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                keyComparer: new ValueComparer<Guid>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                providerValueComparer: new ValueComparer<string>(
                    (v1, v2) => v1 == v2, v => v.GetHashCode(), v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    size: 36),
                converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v)),
                jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(global::Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v))));
            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            userId.AddAnnotation("Relational:ColumnName", "UserId");

            // The primary key holds only Id. Two rows may therefore share AttachmentId, BrainId
            // and UserId as far as this key is concerned, as long as their Ids differ.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            return runtimeEntityType;
        }

        /// <summary>
        /// Gives each relational mapping option its value. Only TableName is set; the null entries
        /// mean no schema, view, function or raw SQL source for this entity.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // The table name is plural and differs from the entity name, so SQL that reads or
            // writes these rows must use AttachmentsToRevert.
            runtimeEntityType.AddAnnotation("Relational:TableName", "AttachmentsToRevert");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
