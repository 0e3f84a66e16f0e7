using WelreLio.Core.Model;
using WelreLio.Sys;
using Microsoft.Extensions.Configuration;

namespace WelreLio.Core;

/// <summary>
/// Server settings read from the "WelreLio:" configuration section, with defaults applied in
/// GetConfiguration.
/// </summary>
public class CoreConfiguration
{
    public DateTime StartTime = DateTime.UtcNow;
    public TimeSpan ElapsedRunTime => DateTime.UtcNow - StartTime;

    public required string ApplicationDataDirectory { get; set; }
    public required string ExtractedResourcesDirectory { get; set; }
    
    /// <summary>
    /// Optional override for where .languageData files are stored at application level (brain-app and core-app).
    /// Default is ApplicationDataDirectory.
    /// </summary>
    private string? _localizationDataDirectoryOverride;
    public string LocalizationDataDirectory
    {
        // An unset or null override falls back to ApplicationDataDirectory.
        get => _localizationDataDirectoryOverride ?? ApplicationDataDirectory;
        set => _localizationDataDirectoryOverride = value;
    }
    public required string BrainDataDirectory { get; set; }

    private string? _firstSetWorkingDirectory;
    private string? _workingDirectory;
    /// <summary>
    /// Setting null restores the first non-null value ever assigned, or leaves it null if none was
    /// assigned. Later non-null values never change that first value.
    /// </summary>
    public string WorkingDirectory
    {
        get => _workingDirectory!;
        set
        {
            if (value != null)
            {
                if (_firstSetWorkingDirectory == null)
                {
                    _firstSetWorkingDirectory = value;
                }

                _workingDirectory = value;
            }
            else
            {
                if (_firstSetWorkingDirectory != null)
                {
                    _workingDirectory = _firstSetWorkingDirectory;
                }
                else
                {
                    _workingDirectory = null!;
                }
            }
        }
    }

    public required string SearchIndexDirectory { get; set; }
    public string? SearchIndexBackupDirectory { get; set; }

    public string? SqlServerConnectionString { get; set; }
    public string? SqlServerClientDataConnectionString { get; set; }
    
    public string? EventBusServiceBusConnectionString { get; set; }
    public string? EventBusRabbitMQConnectionString { get; set; }
    public string? EventBusSubscription { get; set; }
    public int SqlServerCommandTimeout { get; set; }
    
    public string? SqlServerSystemConnectionString { get; set; }
    
    public bool EnableAi { get; set; }
    
    /// <summary>
    /// If not set, $(ANTHROPIC_API_KEY) environment variable is expanded on load
    /// </summary>
    public string? AnthropicApiKey { get; set; }
    public string? AnthropicModel { get; set; }
    
    /// <summary>
    /// If not set, $(OPENAI_API_KEY) environment variable is expanded on load
    /// </summary>
    public string? OpenAiApiKey { get; set; }
    public string? OpenAiModel { get; set; }

    /// <summary>
    /// Local AI server endpoint (e.g., Ollama server at http://192.168.1.4:11434/v1)
    /// </summary>
    public string? LocalAiEndpoint { get; set; }

    /// <summary>
    /// Where fonts are downloaded from; without it font downloads fail (and are logged).
    /// </summary>
    public string? FontDownloadBaseUrl { get; set; }

    /// <summary>
    /// Base addresses of the AI vendors' APIs; without one, that vendor's provider cannot be used.
    /// </summary>
    public string? AnthropicApiBaseUrl { get; set; }
    public string? OpenAiApiBaseUrl { get; set; }
    
    /// <summary>
    /// Model name for local AI server (e.g., "deepseek-r1:1.5b")
    /// </summary>
    public string? LocalAiModel { get; set; }
    
    /// <summary>
    /// Enable/disable local AI server support
    /// </summary>
    public bool EnableLocalAi { get; set; }

    public AttachmentIndexing AttachmentIndexing { get; set; }
    public bool IndexExternalAttachmentContent { get; set; } = false;
    public bool CalendarEventIndexing { get; set; }
    public bool DisableAllCrossBrainSearch { get; set; }
    public bool DisableUserCrossBrainSearch { get; set; }
    public bool DisablePublicCrossBrainSearch { get; set; }
    public int HoursBeforeAttemptingIndexBackup { get; set; }
    
    /// <summary>
    /// Maximum file size in bytes for content extraction. Default: 50MB.
    /// Files larger than this are skipped with a warning.
    /// </summary>
    public long MaxFileSizeToExtractFrom { get; set; }
    
    /// <summary>
    /// Maximum approximate extracted text length in characters. Default: 1MB worth of text (~250K words).
    /// Longer extracted content is truncated with a warning.
    /// </summary>
    public long MaxApproxExtractedTextLength { get; set; }
    
    /// <summary>
    /// RAM buffer size for Lucene IndexWriter in megabytes. Default: 64MB.
    /// Increase for faster indexing when processing many attachments.
    /// </summary>
    public int IndexWriterRamBufferMb { get; set; }
    
    /// <summary>
    /// Maximum seconds to wait for PDF extraction before timing out. Default: 60 seconds.
    /// </summary>
    public int PdfExtractionTimeoutSeconds { get; set; }
    
    /// <summary>
    /// Number of days to wait before retrying extraction from an attachment that previously failed.
    /// Prevents infinite retry loops on permanently unsupported files. Default: 7 days.
    /// </summary>
    public int FailedExtractionRetryAfterDays { get; set; }
    
    /// <summary>
    /// Optional override for where log files are stored.
    /// If null or empty, uses platform-specific default.
    /// </summary>
    public string? LogFilePath { get; set; }
    
    /// <summary>
    /// Default language for the application. Stored in InitialAppState and determines
    /// which language file is loaded at startup. Supported: English (default), Hebrew.
    /// </summary>
    public LanguageSelection DefaultLanguage { get; set; } = LanguageSelection.English;
    
    /// <summary>
    /// When true, queries with no indexed terms (empty ToDoList + scan fallback enabled) instead
    /// scan all thoughts. Defaults to false (brain-scoped 0-result confirmation). Requires WelreLio:UseScanFallbackForToDoList=true.
    /// </summary>
    public bool UseScanFallbackForToDoList { get; set; } = false;

    /// <summary>
    /// Missing numeric, boolean or enum keys fall back to the defaults passed here. Required
    /// directory entries are not checked and may be null.
    /// </summary>
    public static CoreConfiguration GetConfiguration(IConfiguration configuration)
    {
        return new CoreConfiguration
        {
            ApplicationDataDirectory = configuration["WelreLio:ApplicationDataDirectory"]!,
            FontDownloadBaseUrl = configuration["WelreLio:FontDownloadBaseUrl"],
            AnthropicApiBaseUrl = configuration["WelreLio:AnthropicApiBaseUrl"],
            OpenAiApiBaseUrl = configuration["WelreLio:OpenAiApiBaseUrl"],
            ExtractedResourcesDirectory = configuration["WelreLio:ExtractedResourcesDirectory"]!,
            SqlServerConnectionString = configuration["WelreLio:SqlServerConnectionString"],
            SqlServerClientDataConnectionString = configuration["WelreLio:SqlServerClientDataConnectionString"],
            SqlServerSystemConnectionString = configuration["WelreLio:SqlServerSystemConnectionString"],
            EventBusServiceBusConnectionString = configuration["WelreLio:EventBusServiceBusConnectionString"],
            EventBusRabbitMQConnectionString = configuration["WelreLio:EventBusRabbitMQConnectionString"],
            EventBusSubscription = configuration["WelreLio:EventBusSubscription"],
            SqlServerCommandTimeout = Utils.ParseInt(configuration["WelreLio:SqlServerCommandTimeout"], 120),
            WorkingDirectory = Utils.NormalizeDirectorySeparators(configuration["WelreLio:WorkingDirectory"])!,
            BrainDataDirectory = Utils.NormalizeDirectorySeparators(configuration["WelreLio:BrainDataDirectory"])!,
            EnableAi = Utils.ParseBool(configuration["WelreLio:EnableAi"], false),
            AnthropicApiKey = configuration["WelreLio:AnthropicApiKey"],
            AnthropicModel = configuration["WelreLio:AnthropicModel"],
            OpenAiApiKey = configuration["WelreLio:OpenAiApiKey"],
            OpenAiModel = configuration["WelreLio:OpenAiModel"],
            LocalAiEndpoint = configuration["WelreLio:LocalAiEndpoint"],
            LocalAiModel = configuration["WelreLio:LocalAiModel"],
            EnableLocalAi = Utils.ParseBool(configuration["WelreLio:EnableLocalAi"], false),
            AttachmentIndexing = Utils.ParseEnum(configuration["WelreLio:AttachmentIndexing"], AttachmentIndexing.All),
            IndexExternalAttachmentContent = Utils.ParseBool(configuration["WelreLio:IndexExternalAttachmentContent"], false),
            CalendarEventIndexing = Utils.ParseBool(configuration["WelreLio:CalendarEventIndexing"], true),
            DisableAllCrossBrainSearch = Utils.ParseBool(configuration["WelreLio:DisableAllCrossBrainSearch"], false),
            DisableUserCrossBrainSearch = Utils.ParseBool(configuration["WelreLio:DisableUserCrossBrainSearch"], false),
            DisablePublicCrossBrainSearch = Utils.ParseBool(configuration["WelreLio:DisablePublicCrossBrainSearch"], false),
            HoursBeforeAttemptingIndexBackup = Utils.ParseInt(configuration["WelreLio:HoursBeforeAttemptingIndexBackup"], 24),
            SearchIndexDirectory = Utils.NormalizeDirectorySeparators(configuration["WelreLio:SearchIndexDirectory"])!,
            SearchIndexBackupDirectory = Utils.NormalizeDirectorySeparators(configuration["WelreLio:SearchIndexBackupDirectory"]),
            MaxFileSizeToExtractFrom = Utils.ParseLong(configuration["WelreLio:MaxFileSizeToExtractFrom"], 50 * 1000 * 1000), // 50MB default
            MaxApproxExtractedTextLength = Utils.ParseLong(configuration["WelreLio:MaxApproxExtractedTextLength"], 1 * 1000 * 1000), // ~1MB of text, ~250K words
            IndexWriterRamBufferMb = Utils.ParseInt(configuration["WelreLio:IndexWriterRamBufferMb"], 64), // 64MB default
            PdfExtractionTimeoutSeconds = Utils.ParseInt(configuration["WelreLio:PdfExtractionTimeoutSeconds"], 60), // 60 seconds default
            FailedExtractionRetryAfterDays = Utils.ParseInt(configuration["WelreLio:FailedExtractionRetryAfterDays"], 7), // 7 days default
            DefaultLanguage = Utils.ParseEnum(configuration["WelreLio:DefaultLanguage"], LanguageSelection.English),
            UseScanFallbackForToDoList = Utils.ParseBool(configuration["WelreLio:UseScanFallbackForToDoList"], false),
        };
    }

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so StartTime and every other field carry over and only
    /// the key differs. The original instance is left unchanged.
    /// </summary>
    public CoreConfiguration WithAnthropicApiKey(string? apiKey)
    {
        var result = (CoreConfiguration)MemberwiseClone();
        result.AnthropicApiKey = apiKey;
        return result;
    }
    
    public CoreConfiguration WithOpenAiApiKey(string? apiKey)
    {
        var result = (CoreConfiguration)MemberwiseClone();
        result.OpenAiApiKey = apiKey;
        return result;
    }

    /// <summary>
    /// The rules are: interprocess use needs a connection string, only one transport may be set,
    /// and a subscription must be set exactly when events are received.
    /// </summary>
    public void VerifyEventBusConfiguration(bool needsInterprocessSupport, bool shouldReceiveEvents)
    {
        if (needsInterprocessSupport &&
            string.IsNullOrEmpty(EventBusServiceBusConnectionString) &&
            string.IsNullOrEmpty(EventBusRabbitMQConnectionString))
        {
            throw new Exception($"{nameof(EventBusServiceBusConnectionString)} or {nameof(EventBusRabbitMQConnectionString)} is required.");
        }

        if (!string.IsNullOrEmpty(EventBusServiceBusConnectionString) &&
            !string.IsNullOrEmpty(EventBusRabbitMQConnectionString))
        {
            throw new Exception($"{nameof(EventBusServiceBusConnectionString)} and {nameof(EventBusRabbitMQConnectionString)} cannot both be set.");
        }
        
        if (shouldReceiveEvents && string.IsNullOrEmpty(EventBusSubscription))
        {
            throw new Exception($"{nameof(EventBusSubscription)} is required.");
        }

        if (!shouldReceiveEvents && !string.IsNullOrEmpty(EventBusSubscription))
        {
            throw new Exception($"{nameof(EventBusSubscription)} must be empty.");
        }
    }
}

public static class ConfigurationManagerExtensions
{
    /// <summary>
    /// Replaces each non-null value with its environment-expanded form, such as %OPENAI_API_KEY% on
    /// the current platform's syntax. Keys without a value are skipped.
    /// </summary>
    public static void ExpandEnvironmentVariables(this IConfiguration configurationManager)
    {
        foreach (var kvp in configurationManager.AsEnumerable())
        {
            if (kvp.Value != null)
            {
                configurationManager[kvp.Key] = Environment.ExpandEnvironmentVariables(kvp.Value);
            }
        }
    }
}
