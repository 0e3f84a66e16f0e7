/*
 * Describes the Endpoint entity to an EF Core runtime model for SQLite. Create registers the
 * entity type, its properties Id, Name and Value with reflection handles to each public property
 * and its auto-property backing field, and a primary key on Id. CreateAnnotations then takes the
 * entity type that Create returned and maps it to the Endpoints table. Id is a Guid stored as text
 * through a value converter, while Name and Value are nullable strings stored unchanged.
 */
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.ClientDbContextModel
{
    internal class EndpointEntityType
    {
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.Endpoint",
                typeof(global::WelreLio.Client.Model.Endpoint),
                baseEntityType);

            // Id is declared on ClientEntityBase, so the DeclaredOnly lookups search that class
            // rather than Endpoint. OnAdd lets EF Core generate a key when an added entity's Id
            // still equals the sentinel, and Throw makes any change to Id after saving an error.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));
            // The sentinel is given in its stored string form and converted back to a Guid; an Id
            // equal to it counts as not yet set.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            // Guids are written in "D" format, hyphenated groups of 8-4-4-4-12 hex digits, 36
            // characters in all, which is why the column size is 36. The comparers test Guid
            // equality directly, and the JSON reader/writer reuses the same conversion so JSON
            // also carries the string.
            id.TypeMapping = SqliteStringTypeMapping.Default.Clone(mappingInfo: new RelationalTypeMappingInfo(size: 36), converter: new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null), comparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new ValueComparer<Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), jsonValueReaderWriter: new JsonConvertedValueReaderWriter<Guid, string>(JsonStringReaderWriter.Instance, new ValueConverter<Guid, string>(v => v.ToString("D"), v => new Guid(v), null)));
            id.AddAnnotation("Relational:ColumnName", "Id");
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Endpoint).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Endpoint).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // Name and Value use the plain SQLite text mapping with no converter or size limit.
            name.TypeMapping = SqliteStringTypeMapping.Default;
            name.AddAnnotation("Relational:ColumnName", "Name");
            var value = runtimeEntityType.AddProperty(
                "Value",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.Endpoint).GetProperty("Value", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.Endpoint).GetField("<Value>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            value.TypeMapping = SqliteStringTypeMapping.Default;
            value.AddAnnotation("Relational:ColumnName", "Value");

            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            return runtimeEntityType;
        }

        /// <summary>
        /// A null schema, view, function and SQL query leave the entity mapped only to the
        /// Endpoints table.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "Endpoints");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
