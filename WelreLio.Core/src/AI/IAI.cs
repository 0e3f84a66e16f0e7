/*
 * Declares contracts across three namespaces: a set of AI platform values, a text extractor for
 * files read from streams, a logger for data-exchange records, and a connection manager for the
 * brain's database. The manager's default OpenAsync is built on GetConnection, so an implementer
 * need only supply GetConnection unless its connections need different preparing.
 */
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;

namespace WelreLio.Core.AI
{
    //---------------------------------------------------------------------------------------

    public enum AiPlatform
    {
        Vulcan,
        Deku,
        Dekutron,
        LegacyDesktop,
    }

    public interface ITextExtractor
    {
        Task<string> ExtractTextAsync(
            string filename,
            Stream stream,
            Action? heartbeat = null,
            Guid? attachmentId = null,
            DateTime? modificationDateTime = null);

        bool CanExtractText(string filename);
    }
}

namespace WelreLio.Core.DataExchange
{
    //---------------------------------------------------------------------------------------

    public interface IDataExchangeLogger
    {
        /// <summary>
        /// The compiler fills lineNumber with the caller's source line when the argument is
        /// omitted, so callers normally leave it out.
        /// </summary>
        void Log(
            WelreLio.Core.Model.LogLevel logLevel,
            IDataExchangeLoggable loggable,
            string message,
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0);

        Task LogAsync(
            WelreLio.Core.Model.LogLevel logLevel,
            IDataExchangeLoggable loggable,
            string message,
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0);
    }
}

namespace WelreLio.Core.Data
{
    //---------------------------------------------------------------------------------------

    public interface IBrainDataConnectionManager
    {
        /// <summary>
        /// The compiler fills callerName with the calling member's name when it is omitted, so a
        /// caller passes only the access context.
        /// </summary>
        BrainDataConnection GetConnection(
            AccessContext accessContext,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = "");

        /// <summary>
        /// A connection to the brain's database, made ready (tables checked) before it is handed
        /// out. Managers whose connections need no preparing can leave this as is.
        /// </summary>
        async Task<BrainDataConnection> OpenAsync(
            AccessContext accessContext,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            // GetConnection alone hands back an unprepared connection, so callers wanting tables
            // checked should go through OpenAsync.
            var connection = GetConnection(accessContext, callerName);
            // Initialization is awaited before returning, so the caller never receives a
            // connection whose preparing is still in progress.
            await connection.InitializeAsync();
            return connection;
        }

        Task<BrainDatabaseState> GetBrainDatabaseStateAsync(
            AccessContext accessContext);

        Task InitializeNewBrainAsync(AccessContext accessContext);

        bool SupportsConcurrentReadWrite { get; }

        Task SetLastIndexIntegrityCheckDateTimeAsync(
            DateTime theBackupTime,
            List<AccessContext> accessContexts);

        string GetConnectionReport();

        int ConnectionCount { get; }
    }
}
