/*
 * Reads and writes entities as newline-delimited JSON, one object per line. The path-based
 * overloads open a reader or an appending writer with the shared encoding, then hand off to the
 * stream-based overloads. The stream-based write overloads loop over the entities and call
 * WriteEntityAsync for each one. The internal overloads for SyncEntityBase also report a running
 * count and collect each written entity's id and timestamps for the caller.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Newtonsoft.Json;

namespace WelreLio.Core.DataExchange;

public sealed class JsonFileEntityStore
{
    protected static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.DataExchange.JsonFileEntityStore");

    /// <summary>
    /// Null properties are left out on write. Reads call JsonConvert with its defaults rather than
    /// this serializer, so these settings affect output only.
    /// </summary>
    private static readonly JsonSerializer JSON_SERIALIZER = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };

    public static async IAsyncEnumerable<T> ReadEntitiesAsync<T>(string filePath)
    {
        // A missing file gives an empty sequence and a warning instead of an exception.
        if (!File.Exists(filePath))
        {
            logger.Warn(LogMessage.Create($"File missing: {filePath}"));
            yield break;
        }
        // Because this using sits inside the iterator, the reader stays open until enumeration
        // finishes or the enumerator is disposed.
        using var reader = new StreamReader(filePath, DataExchangeConstants.ENCODING);
        await foreach (T item in ReadEntitiesAsync<T>(reader)) yield return item;
    }

    public static async IAsyncEnumerable<T> ReadEntitiesAsync<T>(StreamReader streamReader)
    {
        string line;
        // Each line must hold one complete JSON value, which matches the format WriteEntityAsync
        // produces.
        while ((line = await streamReader.ReadLineAsync()) is not null)
        {
            yield return JsonConvert.DeserializeObject<T>(line);
        }
    }

    public static async Task WriteEntitiesAsync<T>(IAsyncEnumerable<T> entities, string filePath)
    {
        // Passing true opens the file in append mode, so repeated calls add lines to an existing
        // file instead of replacing it.
        await using var streamWriter = new StreamWriter(filePath, true, DataExchangeConstants.ENCODING);
        await WriteEntitiesAsync(entities, streamWriter);
    }

    public static async Task WriteEntitiesAsync<T>(IEnumerable<T> entities, string filePath)
    {
        await using var streamWriter = new StreamWriter(filePath, true, DataExchangeConstants.ENCODING);
        await WriteEntitiesAsync(entities, streamWriter);
    }

    public static async Task WriteEntitiesAsync<T>(IAsyncEnumerable<T> entities, StreamWriter streamWriter)
    {
        await foreach (T entity in entities)
        {
            await WriteEntityAsync(entity, streamWriter);
        }
    }

    public static async Task WriteEntitiesAsync<T>(IEnumerable<T> entities, StreamWriter streamWriter)
    {
        foreach (T entity in entities)
        {
            await WriteEntityAsync(entity, streamWriter);
        }
    }

    internal static async Task<List<ExportedEntity>> WriteEntitiesAsync<T>(IAsyncEnumerable<T> entities, string filePath, Action<int> progressDelegate) where T: SyncEntityBase
    {
        await using var streamWriter = new StreamWriter(filePath, true, DataExchangeConstants.ENCODING);
        return await WriteEntitiesAsync(entities, streamWriter, progressDelegate);
    }

    internal static async Task<List<ExportedEntity>> WriteEntitiesAsync<T>(IAsyncEnumerable<T> entities, StreamWriter streamWriter, Action<int> progressDelegate) where T: SyncEntityBase
    {
        List<ExportedEntity> exportedEntities = [];
        int count= 0;
        await foreach (T entity in entities)
        {
            await WriteEntityAsync(entity, streamWriter);
            count++;
            // The delegate gets the one-based count after each write, so three entities report 1,
            // 2 and 3.
            progressDelegate(count);
            exportedEntities.Add(new ExportedEntity(entity.Id, entity.ModificationDateTime, entity.SyncUpdateDateTime));
        }
        return exportedEntities;
    }

    internal static async Task<List<ExportedEntity>> WriteEntitiesAsync<T>(IEnumerable<T> entities, StreamWriter streamWriter, Action<int> progressDelegate) where T: SyncEntityBase
    {
        List<ExportedEntity> exportedEntities = [];
        int count = 0;
        foreach (T entity in entities)
        {
            await WriteEntityAsync(entity, streamWriter);
            count++;
            progressDelegate(count);
            exportedEntities.Add(new ExportedEntity(entity.Id, entity.ModificationDateTime, entity.SyncUpdateDateTime));
        }
        return exportedEntities;
    }

    public static async Task WriteEntityAsync(object entity, TextWriter writer)
    {
        // Serialize writes no trailing newline, so the '\n' below is the only record separator.
        // Nothing is flushed here; that is left to whoever owns the writer.
        JSON_SERIALIZER.Serialize(writer, entity);
        await writer.WriteAsync('\n');
    }
}
