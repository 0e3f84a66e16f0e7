#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Collections.Concurrent;
namespace WelreLio.Core.Data {
  public static class SchemaVerificationLogic {
    private static readonly Dictionary<Type, string[]?> indexDefinitionsByType = new Dictionary<Type, string[]?>();
    private static readonly object indexDefinitionLock = new object();

    /// <summary>
    /// Scans for <see cref="IndexAttribute"/> and
    /// <see cref="CompositeIndexAttribute"/> instances, creating the SQLite
    /// indexes they describe and dropping the obsolete ones.
    /// </summary>
    /// <param name="entityType">Entity type containing new indexes.</param>
    /// <param name="connection">SQLite connection.</param>
    private static async Task AddMissingIndexesAsync(
        IEntityType entityType,
        DbConnection connection)
    {
      // Statements for each CLR type are built once, under the lock, and cached. The dictionary is
      // read again outside the lock, which is only sound because entries are added and never
      // removed.
      lock (indexDefinitionLock)
      {
        if (!indexDefinitionsByType.ContainsKey(entityType.ClrType))
        {
          // The HashSet drops duplicate statements, for example the same index declared by two
          // attributes.
          var tmp = new HashSet<string?>();

          // Process property-level IndexAttribute
          foreach (var property in entityType.GetProperties())
          {
            var indexAttr = property.PropertyInfo?.GetCustomAttribute<IndexAttribute>();
            if (indexAttr != null)
            {
              var tableName = entityType.GetTableName();
              var columnName = property.GetColumnName();
              var nocaseEndsUp = indexAttr.IsNoCase ? " collate nocase" : "";
              var uniqueEndsUp = indexAttr.IsUnique ? " UNIQUE" : "";
              // The index name is "<table>_<column>". For example, a unique, nocase index on Name
              // in table Thoughts gives CREATE UNIQUE INDEX IF NOT EXISTS "Thoughts_Name" ON
              // "Thoughts"("Name" collate nocase). IF NOT EXISTS makes repeated runs harmless.
              var statement = $@"CREATE{uniqueEndsUp} INDEX IF NOT EXISTS ""{tableName}_{columnName}"" ON ""{tableName}""(""{columnName}""{nocaseEndsUp})";
              tmp.Add(statement);
            }
          }

          // Process class-level CompositeIndexAttribute
          foreach (var compositeIndex in entityType.ClrType.GetCustomAttributes<CompositeIndexAttribute>())
          {
            var tableName = entityType.GetTableName();
            // Columns are joined with underscores, so Columns {"BrainId","Name"} on Thoughts gives
            // the index name "Thoughts_BrainId_Name". That is the same name listed in
            // obsoleteIndexes, so if an attribute still declares it, the index is created and then
            // dropped again on each call.
            var indexName = $"{tableName}_{string.Join("_", compositeIndex.Columns)}";
            var columnList = string.Join(", ", Array.ConvertAll(compositeIndex.Columns, c => $@"""{c}"""));
            var statement = $@"CREATE INDEX IF NOT EXISTS ""{indexName}"" ON ""{tableName}""({columnList})";
            tmp.Add(statement);
          }
          indexDefinitionsByType.Add(entityType.ClrType, tmp.ToArray()!);
        }
      }

      await using var command = connection.CreateCommand();

      // Create indexes if they don't exist
      foreach (var statement in indexDefinitionsByType[entityType.ClrType]!)
      {
        command.CommandText = statement;
        await command.ExecuteNonQueryAsync();
      }

      // Remove obsolete indexes
      foreach (var name in obsoleteIndexes)
      {
        // Dropping happens after creation on every call, so a name listed here never survives,
        // even if a current attribute still declares it.
        command.CommandText = $@"DROP INDEX IF EXISTS ""{name}""";
        await command.ExecuteNonQueryAsync();
      }
    }


    private static readonly string[] obsoleteIndexes = new string[] {
     "Thoughts_BrainId_Name",
    };

    /// <summary>
    /// Reflectively inspects the connection's SQLite database, and ensures the
    /// tables associated with <typeparamref name="T"/> are present.
    /// </summary>
    /// <typeparam name="T">Model class of the context.</typeparam>
    /// <param name="ctx">Database context.</param>
    /// <param name="connection">SQLite connection.</param>
    /// <returns>A <see cref="Task{TResult}"/> which resolves to a value
    /// indicating whether any tables were created.</returns>
    /// <remarks>
    /// <para>SQLite's default behavior with anything even remotely interacting
    /// with Entity Framework is to give it a good, solid beating. That means
    /// this module.</para>
    /// <para>To that end, this module's default behavior is to look for the
    /// connection's database; and if any tables are missing from it, then those
    /// tables are created. That said, this module is guaranteed to never
    /// destroy tables, columns, data, or the sanity of anyone; so please use it
    /// wisely.</para>
    /// </remarks>
    public static async Task<bool> EnsureSchemaAsync<T>(
        this DbContext ctx,
        DbConnection connection)
    {

      var entityType = ctx.Model.FindEntityType(typeof(T))!;


      bool tableExists;
      await using (var command = connection.CreateCommand())
      {
        command.CommandText =
            "SELECT COUNT(*) FROM [sqlite_master] " +
            "WHERE [type] = 'table' " +
            "AND [name] = @name";
        var nameParameter = command.CreateParameter();
        nameParameter.ParameterName = "@name";
        nameParameter.Value = (object?)entityType.GetTableName() ?? DBNull.Value;
        command.Parameters.Add(nameParameter);

        var result = (long)(await command.ExecuteScalarAsync())!;
        tableExists = result > 0;
      }


      if (!tableExists)
      {
        // Create table
        try
        {
          await CreateTableAsync(entityType, connection);
        }
        catch (Exception e)
        {

          // A matching table can appear between the sqlite_master check and the CREATE. The error
          // is then treated as a table that already exists, so the columns are still brought up to
          // date. Any other error is rethrown.
          if (e.Message.Contains("already exists"))
          {
            tableExists = true;
          }
          else throw;
        }

      }

      if (tableExists)
      {
        // Add missing columns
        await AddMissingColumnsAsync(entityType, connection);

        // Only fix Link position NULLs in the specific database that has Links
        if (typeof(T) == typeof(Model.Link))
        {
          await FixLinkPositionNullsAsync(connection);
        }
      }


      // Create or destroy indexes
      await AddMissingIndexesAsync(entityType, connection);
      // True only when this call created the table. It stays false when the table was already
      // there, or when another writer created it first and the "already exists" error was caught.
      return !tableExists;
    }

    private static List<string> GetExistingColumnNames(
        IEntityType entityType,
        DbConnection connection)
    {
      var columNames = new List<string>();
      using (var command = connection.CreateCommand())
      {
        command.CommandText = $"PRAGMA table_info({entityType.GetTableName()})";
        using (var reader = command.ExecuteReader())
        {
          while (reader.Read())
          {
            // Column 1 of each table_info row is the column name. The comparison in
            // AddMissingColumnsAsync is an exact, case-sensitive match against GetColumnName.
            columNames.Add(reader.GetString(1));
          }
        }
      }
      return columNames;
    }

    private static async Task AddMissingColumnsAsync(
      IEntityType entityType,
      DbConnection connection)
    {
      var existingColumnNames = GetExistingColumnNames(entityType, connection);
      foreach (var property in entityType.GetProperties())
      {
        // Columns are only ever added, never altered or removed. A property whose type changed
        // keeps its old column definition.
        if (!existingColumnNames.Contains(property.GetColumnName()))
        {
          // Create column
          string columnDefinition = GetColumnDefinition(property);
          await using var command = connection.CreateCommand();
          command.CommandText =
            $"ALTER TABLE \"{entityType.GetTableName()}\" ADD COLUMN {columnDefinition}";
          await command.ExecuteNonQueryAsync();
        }
      }
    }

    private static async Task CreateTableAsync(
        IEntityType entityType,
        DbConnection connection)
    {
      var tableName = entityType.GetTableName();
      var columnDefinitions = new List<string>();
      string sql = $"CREATE TABLE \"{tableName}\"(\n";
      foreach (var property in entityType.GetProperties())
      {
        string columnDefinition = GetColumnDefinition(property);
        columnDefinitions.Add(columnDefinition);
      }
      sql += string.Join(",\n", columnDefinitions) + ")";
      await using var command = connection.CreateCommand();
      command.CommandText = sql;
      await command.ExecuteNonQueryAsync();

    }

    private static string GetColumnDefinition(IProperty property)
    {
      var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;

      var sqliteType = GetSqliteType(clrType);
      string columnDefinition =
        $"\"{property.GetColumnName()}\" {sqliteType} ";

      if (property.IsPrimaryKey())
      {
        columnDefinition += "PRIMARY KEY ";
        // Only a non-nullable int key gets AUTOINCREMENT. A long or Guid key is a plain PRIMARY
        // KEY.
        if (property.ClrType == typeof(int))
        {
          columnDefinition += "AUTOINCREMENT ";
        }
        columnDefinition += "NOT NULL ";
      }
      else if (!property.IsNullable)
      {
        // The default lets ALTER TABLE ADD COLUMN succeed on tables that already have rows,
        // because SQLite refuses to add a NOT NULL column without a default. Existing rows take
        // this value.
        var defaultValue = GetDefaultValue(clrType);
        columnDefinition += $"NOT NULL DEFAULT {defaultValue} ";
      }

      return columnDefinition;
    }

    private static string GetDefaultValue(Type clrType)
    {
      if (clrType == typeof(string))
        return "''";

      if (clrType == typeof(Guid))
        return "'00000000-0000-0000-0000-000000000000'";

      if (clrType == typeof(byte[]))
        return "x''";

      // Enums, DateTime and all numeric types default to 0. Any type that GetSqliteType accepts
      // but that is not listed above also falls through to 0.
      return "0"; // Integer, bool, float, decimal, etc.
    }

    private static string GetSqliteType(Type clrType)
    {
      // bool or int-like
      if (clrType == typeof(bool) ||
          clrType == typeof(byte) ||
          clrType == typeof(ushort) ||
          clrType == typeof(sbyte) ||
          clrType == typeof(short) ||
          clrType == typeof(int))
      {
        return "integer";
      }

      // 64-bit integer-like
      if (clrType == typeof(uint) ||
          clrType == typeof(long))
      {
        return "bigint";
      }

      // Floating or decimal
      if (clrType == typeof(float) ||
          clrType == typeof(double) ||
          clrType == typeof(decimal))
      {
        return "float";
      }

      // Strings
      if (clrType == typeof(string))
      {
        return "varchar(140)";
      }

      // DateTime types
      if (clrType == typeof(DateTime))
      {
        // DateTime is stored as a 64-bit integer, so its NOT NULL default is 0.
        return "bigint";
      }

      // Enums
      if (clrType.IsEnum)
      {
        return "integer";
      }

      // Binary types (byte[]) 
      if (clrType == typeof(byte[]))
      {
        return "blob";
      }

      // Guid types
      if (clrType == typeof(Guid))
      {
        return "varchar(36)";
      }


      // This throws for any CLR type not mapped above, for example DateTimeOffset or TimeSpan, so
      // that no table is created with an unknown column type.
      throw new NotSupportedException($"Unexpected type: {clrType}");
    }

    // Track which databases have had Link position NULLs fixed
    private static readonly HashSet<string> _linkNullsFixedDbPaths = new();
    private static readonly object _linkNullsFixedLock = new object();

    /// <summary>
    /// Updates all Links with NULL positions to have default position values.
    /// This ensures queries filtering by position values will find all links.
    /// Only runs once per database.
    /// </summary>
    internal static async Task FixLinkPositionNullsAsync(DbConnection connection)
    {
      // Skip if we've already fixed this database
      var dbPath = connection.DataSource;
      lock (_linkNullsFixedLock)
      {
        // HashSet.Add returns false for a path already recorded, so each DataSource runs the
        // update at most once per process. The path is recorded before the update runs, so if the
        // update throws, it is not retried for that database.
        if (!_linkNullsFixedDbPaths.Add(dbPath))
          return; // Already fixed this database
      }

      await using var command = connection.CreateCommand();
      // Both positions are set to 0 when either one is NULL, so a link with only one empty
      // position also loses its other value. Links that were never NULL are left untouched.
      command.CommandText = @"UPDATE ""Links"" SET ""PositionAToB"" = 0, ""PositionBToA"" = 0 WHERE ""PositionAToB"" IS NULL OR ""PositionBToA"" IS NULL";
      await command.ExecuteNonQueryAsync();
    }
  }
}
