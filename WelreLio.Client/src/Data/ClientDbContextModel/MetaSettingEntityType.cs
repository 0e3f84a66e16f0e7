/*
 * Describes the MetaSetting entity to an EF Core runtime model for SQLite as a name/value pair of
 * strings keyed by Name. Create registers the entity type, its two properties with reflection
 * handles to each public property and its backing field, and the primary key. CreateAnnotations
 * then maps the returned entity type to the MetaSettings table.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable 219, 612, 618
#nullable disable

namespace WelreLio.Client.Data.ClientDbContextModel
{
    internal class MetaSettingEntityType
    {
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.MetaSetting",
                typeof(global::WelreLio.Client.Model.MetaSetting),
                baseEntityType);

            // Name is the key, so unlike Value it is not marked nullable, and Throw makes changing
            // it after saving an error. No value generation is set, so each setting needs its name
            // before it is added.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.MetaSetting).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.MetaSetting).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                afterSaveBehavior: PropertySaveBehavior.Throw);
            name.TypeMapping = SqliteStringTypeMapping.Default;
            name.AddAnnotation("Relational:ColumnName", "Name");
            var value = runtimeEntityType.AddProperty(
                "Value",
                typeof(string),
                propertyInfo: typeof(global::WelreLio.Client.Model.MetaSetting).GetProperty("Value", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::WelreLio.Client.Model.MetaSetting).GetField("<Value>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            value.TypeMapping = SqliteStringTypeMapping.Default;
            value.AddAnnotation("Relational:ColumnName", "Value");

            // Keying on Name allows one row per setting name, so adding a second entity with a
            // name that is already tracked or stored fails rather than creating a duplicate.
            var key = runtimeEntityType.AddKey(
                new[] { name });
            runtimeEntityType.SetPrimaryKey(key);

            return runtimeEntityType;
        }

        /// <summary>
        /// A null schema, view, function and SQL query leave MetaSetting mapped only to its table.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "MetaSettings");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
