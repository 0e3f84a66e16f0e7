namespace WelreLio.Client.Data.ClientDbContextModel
{
    internal class ClientBrainEntityType
    {
        public static Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "WelreLio.Client.Model.ClientBrain",
                typeof(global::WelreLio.Client.Model.ClientBrain),
                baseEntityType);

            // Id is declared on ClientEntityBase, so the lookup uses that type. With DeclaredOnly,
            // asking ClientBrain for Id would return null and fail at the null-forgiving
            // operator.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientEntityBase).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                providerPropertyType: typeof(string));

            // Ids are stored as "D" text: 32 hex digits plus 4 hyphens gives the 36-character
            // size. Rows are matched on this text, so changing the format would stop existing rows
            // from matching.
            id.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The sentinel is the default Guid in its stored text form. An Id equal to it counts
            // as unset, so OnAdd generates a new value when the entity is added.
            id.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            id.AddAnnotation("Relational:ColumnName", "Id");

            var autoSync = runtimeEntityType.AddProperty(
                "AutoSync",
                typeof(bool),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetProperty("AutoSync", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetField("<AutoSync>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                sentinel: false);

            // The flag is stored as an INTEGER column without a converter, so store and model
            // values are compared as bool directly.
            autoSync.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.BoolTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: null, comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<bool>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<bool>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<bool>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v));
            autoSync.AddAnnotation("Relational:ColumnName", "AutoSync");

            var brainId = runtimeEntityType.AddProperty(
                "BrainId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetProperty("BrainId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetField("<BrainId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));

            brainId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            // The sentinel must match the text form written by the converter above, or the default
            // value would not be recognised.
            brainId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            brainId.AddAnnotation("Relational:ColumnName", "BrainId");

            var brainKeyInt = runtimeEntityType.AddProperty(
                "BrainKeyInt",
                typeof(int),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetProperty("BrainKeyInt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetField("<BrainKeyInt>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                providerPropertyType: typeof(int));

            brainKeyInt.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: null, comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v));
            brainKeyInt.AddAnnotation("Relational:ColumnName", "BrainKey");

            var brainStatus = runtimeEntityType.AddProperty(
                "BrainStatus",
                typeof(global::WelreLio.Client.BrainStatus),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetProperty("BrainStatus", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetField("<BrainStatus>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                providerPropertyType: typeof(int));

            brainStatus.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::WelreLio.Client.BrainStatus, int>(v => (int)v, v => (global::WelreLio.Client.BrainStatus)v, null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::WelreLio.Client.BrainStatus>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::WelreLio.Client.BrainStatus>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v));
            brainStatus.AddAnnotation("Relational:ColumnName", "BrainStatus");

            var consecutiveSyncFailureCount = runtimeEntityType.AddProperty(
                "ConsecutiveSyncFailureCount",
                typeof(int),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetProperty("ConsecutiveSyncFailureCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetField("<ConsecutiveSyncFailureCount>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                providerPropertyType: typeof(int));

            consecutiveSyncFailureCount.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: null, comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>((v1, v2) => v1 == v2, v => v, v => v));
            consecutiveSyncFailureCount.AddAnnotation("Relational:ColumnName", "ConsecutiveSyncFailureCount");

            var lastSyncDate = runtimeEntityType.AddProperty(
                "LastSyncDate",
                typeof(global::System.DateTime),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetProperty("LastSyncDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetField("<LastSyncDate>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                providerPropertyType: typeof(long));

            lastSyncDate.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.LongTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(storeTypeName: "INTEGER"), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.DateTime, long>(v => v.Ticks, v => new global::System.DateTime(v), null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.DateTime>((v1, v2) => v1.Equals(v2), v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<long>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v));
            lastSyncDate.AddAnnotation("Relational:ColumnName", "LastSyncDate");

            var userId = runtimeEntityType.AddProperty(
                "UserId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::WelreLio.Client.Model.ClientBrain).GetField("<UserId>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                providerPropertyType: typeof(string));

            userId.TypeMapping = global::Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteStringTypeMapping.Default.Clone(mappingInfo: new Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(size: 36), converter: new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null), comparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), keyComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::System.Guid>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), providerValueComparer: new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<string>((v1, v2) => v1 == v2, v => v.GetHashCode(), v => v), jsonValueReaderWriter: new Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::System.Guid, string>(Microsoft.EntityFrameworkCore.Storage.Json.JsonStringReaderWriter.Instance, new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::System.Guid, string>(v => v.ToString("D"), v => new global::System.Guid(v), null)));
            userId.SetSentinelFromProviderValue("00000000-0000-0000-0000-000000000000");
            userId.AddAnnotation("Relational:ColumnName", "UserId");
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);


            return runtimeEntityType;
        }

        /// <summary>
        /// The null function, query and view annotations leave the entity mapped only to the
        /// ClientBrains table.
        /// </summary>
        public static void CreateAnnotations(Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "ClientBrains");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
