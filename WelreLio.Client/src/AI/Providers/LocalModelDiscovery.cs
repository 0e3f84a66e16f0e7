using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelreLio.Core;
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Providers;

/// <summary>
/// Discovers available local models from an OpenAI-compatible endpoint.
/// Supports LM Studio, Ollama, and other servers with /v1/models endpoint.
/// Also detects Responses API support for routing requests appropriately.
/// </summary>
public class LocalModelDiscovery
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(LocalModelDiscovery));

    private readonly CoreConfiguration _config;
    private readonly UserSettings? _userSettings;
    private readonly HttpClient _httpClient;
    private List<AiModel>? _cachedModels;
    private DateTime _cacheExpiry = DateTime.MinValue;
    private const int CacheDurationMinutes = 5;

    /// <summary>
    /// Event raised when local models are discovered or updated.
    /// </summary>
    public event Action? ModelsDiscovered;

    public LocalModelDiscovery(CoreConfiguration config, UserSettings? userSettings = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _userSettings = userSettings;
        // Every request from this instance shares this client and its 5-second timeout, including
        // the Responses API probe.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    /// <summary>
    /// Discovers available models from the local AI endpoint.
    /// Returns empty list if no endpoint configured or endpoint unreachable.
    /// </summary>
    /// <param name="forceRefresh">Force refresh even if cache is valid.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<List<AiModel>> DiscoverModelsAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // Return cached models if valid
        if (!forceRefresh && _cachedModels != null && DateTime.UtcNow < _cacheExpiry)
        {
            logger.Debug(LogMessage.Create("Returning cached local models"));
            return _cachedModels;
        }

        // Check if local AI is enabled (but we still try to discover even if not)
        string? endpoint = null;
        // The user's endpoint is used only when local AI is switched on. Otherwise the
        // configuration endpoint is tried, so discovery can still run while local AI is off.
        if (_userSettings != null && _userSettings.UseLocalAi)
        {
            endpoint = _userSettings.LocalAiEndpoint;
        }
        else
        {
            endpoint = _config.LocalAiEndpoint;
        }

        if (string.IsNullOrEmpty(endpoint))
        {
            logger.Debug(LogMessage.Create("No local AI endpoint configured, skipping discovery"));
            return new List<AiModel>();
        }

        // Validate URL before attempting connection
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var baseUri))
        {
            logger.Warn(LogMessage.Create($"Invalid local AI endpoint: '{endpoint}'"));
            return new List<AiModel>();
        }

        var modelsEndpoint = new Uri(baseUri, "/v1/models").ToString();

        try
        {
            logger.Debug(LogMessage.Create($"Discovering models from: {modelsEndpoint}"));

            var response = await _httpClient.GetAsync(modelsEndpoint, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                logger.Warn(LogMessage.Create($"Failed to discover models. Status: {response.StatusCode}"));
                return new List<AiModel>();
            }

            var json = await response.Content.ReadAsStringAsync();
            var modelsResponse = JsonSerializer.Deserialize<ModelsListResponse>(json);

            // An empty model list counts as a failure. It is not cached, so the next call queries
            // the server again.
            if (modelsResponse?.Data == null || !modelsResponse.Data.Any())
            {
                logger.Warn(LogMessage.Create("No models found in response"));
                return new List<AiModel>();
            }

            // Detect if endpoint supports Responses API (try /v1/responses)
            var supportsResponsesApi = await TestResponsesApiAsync(cancellationToken);
            logger.Info(LogMessage.Create($"Endpoint Responses API support: {supportsResponsesApi}"));

            // Convert to AiModel objects
            var models = modelsResponse.Data.Select(m => CreateLocalModel(m.Id, m.OwnedBy, supportsResponsesApi)).ToList();
            logger.Info(LogMessage.Create($"Discovered {models.Count} local model(s): {string.Join(", ", models.Select(m => m.Id))}"));

            // Cache the results
            _cachedModels = models;
            // Only a successful, non-empty discovery sets the cache, for five minutes from now in
            // UTC. Failed calls leave any earlier cache and expiry untouched.
            _cacheExpiry = DateTime.UtcNow.AddMinutes(CacheDurationMinutes);

            // Notify subscribers that new models are available
            ModelsDiscovered?.Invoke();

            return models;
        }
        catch (TaskCanceledException)
        {
            logger.Warn(LogMessage.Create("Model discovery timed out - endpoint may be unreachable"));
            return new List<AiModel>();
        }
        catch (HttpRequestException httpEx)
        {
            logger.Warn(LogMessage.Create($"Failed to connect to local AI endpoint: {httpEx.Message}"));
            return new List<AiModel>();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error during model discovery: {ex.Message}"));
            return new List<AiModel>();
        }
    }

    /// <summary>
    /// Tests if the endpoint supports the OpenAI Responses API.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<bool> TestResponsesApiAsync(CancellationToken cancellationToken = default)
    {
        // Check if local AI is enabled (but we still try to discover even if not)
        string? endpoint = null;
        // The endpoint is worked out again here instead of being passed in, so the probe follows
        // the same settings rules as discovery.
        if (_userSettings != null && _userSettings.UseLocalAi)
        {
            endpoint = _userSettings.LocalAiEndpoint;
        }
        else
        {
            endpoint = _config.LocalAiEndpoint;
        }

        if (string.IsNullOrEmpty(endpoint))
        {
            return false;
        }

        // Validate URL before attempting connection
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var baseUri))
        {
            return false;
        }

        // Try to hit the responses endpoint with a minimal request
        var responsesEndpoint = new Uri(baseUri, "/v1/responses").ToString();

        try
        {
            logger.Debug(LogMessage.Create($"Testing Responses API support at: {responsesEndpoint}"));

            // Send a GET request - if endpoint exists, it might return 405 (Method Not Allowed) or other non-404
            // We're just checking if the endpoint exists, not if it works
            var response = await _httpClient.GetAsync(responsesEndpoint, cancellationToken);

            // If we get anything other than 404, assume the endpoint exists
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                logger.Debug(LogMessage.Create("Responses API not supported (404)"));
                return false;
            }

            logger.Debug(LogMessage.Create($"Responses API supported (status {response.StatusCode})"));
            return true;
        }
        catch (TaskCanceledException)
        {
            logger.Warn(LogMessage.Create("Responses API test timed out"));
            return false;
        }
        catch (HttpRequestException httpEx)
        {
            logger.Warn(LogMessage.Create("Responses API test failed: " + httpEx.Message));
            return false;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error testing Responses API: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Tests the connection to the local AI endpoint.
    /// Returns detailed result including error message if failed.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Check if local AI is enabled (but we still try to discover even if not)
        string? endpoint = null;
        if (_userSettings != null && _userSettings.UseLocalAi)
        {
            endpoint = _userSettings.LocalAiEndpoint;
        }
        else
        {
            endpoint = _config.LocalAiEndpoint;
        }

        if (string.IsNullOrEmpty(endpoint))
        {
            return new ConnectionTestResult { IsSuccess = false, ErrorMessage = "No endpoint configured" };
        }

        // Validate URL
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            return new ConnectionTestResult { IsSuccess = false, ErrorMessage = $"Invalid endpoint URL: '{endpoint}'" };
        }

        var modelsEndpoint = new Uri(uri, "/v1/models").ToString();

        try
        {
            logger.Debug(LogMessage.Create($"Testing connection to: {modelsEndpoint}"));

            var response = await _httpClient.GetAsync(modelsEndpoint, cancellationToken);

            // The status code and reason phrase go into a message meant for the user, for example
            // "HTTP 404: Not Found".
            if (!response.IsSuccessStatusCode)
            {
                return new ConnectionTestResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}"
                };
            }

            var json = await response.Content.ReadAsStringAsync();
            var modelsResponse = JsonSerializer.Deserialize<ModelsListResponse>(json);

            // Success needs only a parseable data array. Unlike discovery, an empty list still
            // passes, with ModelCount 0.
            if (modelsResponse?.Data == null)
            {
                return new ConnectionTestResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Invalid response format (not OpenAI-compatible)"
                };
            }

            // This adds a second request, so a full test can take up to two timeouts.
            var supportsResponsesApi = await TestResponsesApiAsync(cancellationToken);

            return new ConnectionTestResult
            {
                IsSuccess = true,
                ModelCount = modelsResponse.Data.Count,
                SupportsResponsesApi = supportsResponsesApi
            };
        }
        catch (TaskCanceledException)
        {
            return new ConnectionTestResult
            {
                IsSuccess = false,
                ErrorMessage = "Connection timed out - is your model server running?"
            };
        }
        catch (HttpRequestException ex)
        {
            return new ConnectionTestResult
            {
                IsSuccess = false,
                ErrorMessage = $"Cannot connect: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            return new ConnectionTestResult
            {
                IsSuccess = false,
                ErrorMessage = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Creates an AiModel from the discovered local model information.
    /// </summary>
    private AiModel CreateLocalModel(string modelId, string ownedBy, bool supportsResponsesApi)
    {
        var displayName = FormatDisplayName(modelId, ownedBy);

        return new AiModel
        {
            Id = modelId,
            DisplayName = displayName,
            DisplayGroup = "Local",
            ProviderType = supportsResponsesApi
                ? AiProviderType.OpenAIResponses  // Use Responses API if supported
                : AiProviderType.OpenAI,  // Fall back to Chat Completions
            IsEnabled = true,
            Capabilities = new ModelCapabilities
            {
                SupportsReasoning = false, // Local models don't support reasoning mode
                SupportedReasoningLevels = Array.Empty<ReasoningEffortLevel>(),
                DefaultReasoningLevel = ReasoningEffortLevel.None,
                SupportsStreaming = true,
                SupportsTools = true,
                MaxOutputTokens = 4096,
                DefaultTemperature = 0.7
            }
        };
    }

    /// <summary>
    /// Formats a model name for display to users.
    /// </summary>
    private string FormatDisplayName(string modelId, string? ownedBy)
    {
        // ownedBy is accepted but not used, so the display name is always the raw model ID.
        return modelId;
    }

    /// <summary>
    /// Clears the cached models, forcing fresh discovery on next call.
    /// </summary>
    public void ClearCache()
    {
        _cachedModels = null;
        _cacheExpiry = DateTime.MinValue;
        logger.Debug(LogMessage.Create("Local models cache cleared"));
        // Clearing also raises the event, so subscribers are told the list changed even though
        // nothing new was fetched.
        ModelsDiscovered?.Invoke();
    }

    // Response models for JSON deserialization
    private class ModelsListResponse
    {
        [JsonPropertyName("object")]
        public string Object { get; set; }

        /// <summary>
        /// If the "data" key is missing, this stays null, which both callers treat as no models or
        /// an invalid response.
        /// </summary>
        [JsonPropertyName("data")]
        public List<ModelInfo> Data { get; set; }
    }

    private class ModelInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("object")]
        public string Object { get; set; }

        [JsonPropertyName("created")]
        public long Created { get; set; }

        [JsonPropertyName("owned_by")]
        public string OwnedBy { get; set; }
    }
}

/// <summary>
/// Result of a connection test to the local AI endpoint.
/// </summary>
public class ConnectionTestResult
{
    /// <summary>
    /// True if connection was successful.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message if connection failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Number of models available (if successful).
    /// </summary>
    public int ModelCount { get; set; }

    /// <summary>
    /// Whether the endpoint supports the Responses API.
    /// </summary>
    public bool SupportsResponsesApi { get; set; }
}
