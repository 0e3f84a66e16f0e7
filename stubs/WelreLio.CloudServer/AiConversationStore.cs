// Part of the cloud server stand-in (see Program.cs): the AI chat history (each account's
// conversations with their messages as the app sends them) and the AI requests counted per account
// and day for the quota, in a SQLite file of their own (AiConversations.db).
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using WelreLio.Cloud.Core;
using WelreLio.Core.AI;

namespace WelreLio.CloudServer;

public sealed class AiConversationStore
{
    private const int TitleLength = 60;
    private readonly string _connectionString;

    public AiConversationStore(CloudConfiguration cloudConfiguration)
    {
        _connectionString = "Data Source=" + Path.Combine(cloudConfiguration.BaseDataDirectory, "AiConversations.db");
    }

    public async Task EnsureCreatedAsync()
    {
        await ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS AiConversation (Id TEXT PRIMARY KEY, UserId TEXT NOT NULL, BrainId TEXT NOT NULL,
                Title TEXT NOT NULL, Messages TEXT NOT NULL, MessageCount INTEGER NOT NULL, LastModelId TEXT,
                CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS AiUsage (UserId TEXT NOT NULL, Day TEXT NOT NULL, Requests INTEGER NOT NULL,
                PRIMARY KEY (UserId, Day));
            """);
    }

    /// <summary>
    /// Stores the whole history under the conversation's id; a new conversation takes its title
    /// from its first user message, a saved one keeps its title (it may have been renamed).
    /// </summary>
    public async Task SaveAsync(Guid userId, Guid conversationId, Guid brainId, JArray messages, string? modelId)
    {
        var firstQuestion = messages.FirstOrDefault(m => m.Value<int?>("Role") == (int)AiMessageRole.User)?["Content"]?.ToString().Trim() ?? "";
        var title = firstQuestion.Length > TitleLength ? firstQuestion[..(TitleLength - 1)] + "…" : firstQuestion;
        var now = DateTime.UtcNow.ToString("O");
        await ExecuteAsync("""
            INSERT INTO AiConversation (Id, UserId, BrainId, Title, Messages, MessageCount, LastModelId, CreatedAt, UpdatedAt)
            VALUES ($id, $user, $brain, $title, $messages, $count, $model, $now, $now)
            ON CONFLICT (Id) DO UPDATE SET Messages = $messages, MessageCount = $count, LastModelId = $model, UpdatedAt = $now
            WHERE UserId = $user
            """, ("$id", Key(conversationId)), ("$user", Key(userId)), ("$brain", Key(brainId)), ("$title", title),
            ("$messages", messages.ToString(Newtonsoft.Json.Formatting.None)), ("$count", messages.Count), ("$model", modelId), ("$now", now));
    }

    /// <summary>The newest first; Guid.Empty lists every brain's; the search looks in titles and messages.</summary>
    public async Task<List<AiConversationInfo>> ListAsync(Guid userId, Guid brainId, int limit, int offset, string? searchQuery)
    {
        await using var connection = await OpenAsync();
        var command = Command(connection, """
            SELECT Id, BrainId, Title, MessageCount, CreatedAt, UpdatedAt, LastModelId FROM AiConversation
            WHERE UserId = $user AND ($brain = $empty OR BrainId = $brain)
              AND ($search IS NULL OR Title LIKE $search OR Messages LIKE $search)
            ORDER BY UpdatedAt DESC LIMIT $limit OFFSET $offset
            """, ("$user", Key(userId)), ("$brain", Key(brainId)), ("$empty", Key(Guid.Empty)),
            ("$search", string.IsNullOrWhiteSpace(searchQuery) ? null : $"%{searchQuery}%"), ("$limit", limit), ("$offset", offset));
        var conversations = new List<AiConversationInfo>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            conversations.Add(new AiConversationInfo
            {
                Id = Guid.Parse(reader.GetString(0)),
                BrainId = Guid.Parse(reader.GetString(1)),
                Title = reader.GetString(2),
                MessageCount = reader.GetInt32(3),
                CreatedAt = DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
                UpdatedAt = DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                LastModelId = reader.IsDBNull(6) ? null : reader.GetString(6)
            });
        }
        return conversations;
    }

    /// <summary>The messages as they were saved; null for a conversation of another account or none.</summary>
    public async Task<JArray?> LoadAsync(Guid userId, Guid conversationId)
    {
        await using var connection = await OpenAsync();
        var command = Command(connection, "SELECT Messages FROM AiConversation WHERE Id = $id AND UserId = $user",
            ("$id", Key(conversationId)), ("$user", Key(userId)));
        return await command.ExecuteScalarAsync() is string messages ? JArray.Parse(messages) : null;
    }

    public Task DeleteAsync(Guid userId, Guid conversationId) =>
        ExecuteAsync("DELETE FROM AiConversation WHERE Id = $id AND UserId = $user", ("$id", Key(conversationId)), ("$user", Key(userId)));

    public Task RenameAsync(Guid userId, Guid conversationId, string title) =>
        ExecuteAsync("UPDATE AiConversation SET Title = $title WHERE Id = $id AND UserId = $user",
            ("$title", title), ("$id", Key(conversationId)), ("$user", Key(userId)));

    /// <summary>Keeps the first keepMessageCount messages.</summary>
    public async Task TruncateAsync(Guid userId, Guid conversationId, int keepMessageCount)
    {
        if (await LoadAsync(userId, conversationId) is not { } messages)
            return;
        var kept = new JArray(messages.Take(Math.Max(0, keepMessageCount)));
        await ExecuteAsync("UPDATE AiConversation SET Messages = $messages, MessageCount = $count, UpdatedAt = $now WHERE Id = $id AND UserId = $user",
            ("$messages", kept.ToString(Newtonsoft.Json.Formatting.None)), ("$count", kept.Count), ("$now", DateTime.UtcNow.ToString("O")),
            ("$id", Key(conversationId)), ("$user", Key(userId)));
    }

    /// <summary>The AI requests the account made on a day (UTC).</summary>
    public async Task<int> GetRequestCountAsync(Guid userId, DateTime day)
    {
        await using var connection = await OpenAsync();
        var command = Command(connection, "SELECT Requests FROM AiUsage WHERE UserId = $user AND Day = $day",
            ("$user", Key(userId)), ("$day", day.ToString("yyyy-MM-dd")));
        return Convert.ToInt32(await command.ExecuteScalarAsync() ?? 0);
    }

    public Task CountRequestAsync(Guid userId, DateTime day) =>
        ExecuteAsync("""
            INSERT INTO AiUsage (UserId, Day, Requests) VALUES ($user, $day, 1)
            ON CONFLICT (UserId, Day) DO UPDATE SET Requests = Requests + 1
            """, ("$user", Key(userId)), ("$day", day.ToString("yyyy-MM-dd")));

    private static string Key(Guid id) => id.ToString("D");

    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private async Task ExecuteAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync();
        await Command(connection, sql, parameters).ExecuteNonQueryAsync();
    }
}
