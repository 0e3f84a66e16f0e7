namespace WelreLio.Core.AI.Providers;

using WelreLio.Core.AI.ModelRegistry;
using Microsoft.Extensions.Logging;

/// <summary>
/// Implémentation de la factory de providers IA
/// </summary>
public class AiModelProviderFactory : IAiModelProviderFactory
{
   private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("WelreLio.Core.AI.Providers.AiModelProviderFactory");
   /// <summary>
   /// Instance du provider Anthropic
   /// </summary>
   private readonly AnthropicProvider _anthropicProvider;
   
   /// <summary>
   /// Instance du provider OpenAI
   /// </summary>
   private readonly OpenAiProvider _openAiProvider;
   
   /// <summary>
   /// Instance du provider OpenAI Response
   /// </summary>
   private readonly OpenAiResponseProvider _openAiResponseProvider;
   
   /// <summary>
   /// Configuration système
   /// </summary>
   private readonly CoreConfiguration _config;
   
   /// <summary>
   /// Préférences utilisateur (peut être null)
   /// </summary>
   private readonly WelreLio.Core.Model.UserSettings? _userSettings;

   /// <summary>
   /// Transport proxy (nullable), transmis aux providers créés pour les modèles locaux.
   /// </summary>
   private readonly AiProxyTransportConfig? _proxyTransport;

   /// <summary>
   /// Wrapper optionnel appliqué sur chaque provider cloud retourné.
   /// </summary>
   private readonly Func<AiModel, IAiModelProvider, IAiModelProvider>? _providerWrapper;

   /// <param name="config">Configuration système</param>
   /// <param name="userSettings">Préférences utilisateur (optionnel) - si endpoint local configuré, l'utiliser</param>
   /// <param name="proxyTransport">Transport proxy (optionnel)</param>
   /// <param name="providerWrapper">Wrapper optionnel appliqué sur chaque provider cloud retourné</param>
   public AiModelProviderFactory(
      AnthropicProvider anthropicProvider,
      OpenAiProvider openAiProvider,
      OpenAiResponseProvider openAiResponseProvider,
      CoreConfiguration config,
      WelreLio.Core.Model.UserSettings? userSettings = null,
      AiProxyTransportConfig? proxyTransport = null,
      Func<AiModel, IAiModelProvider, IAiModelProvider>? providerWrapper = null)
   {
      _anthropicProvider = anthropicProvider ?? throw new ArgumentNullException(nameof(anthropicProvider));
      _openAiProvider = openAiProvider ?? throw new ArgumentNullException(nameof(openAiProvider));
      _openAiResponseProvider = openAiResponseProvider ?? throw new ArgumentNullException(nameof(openAiResponseProvider));
      _config = config ?? throw new ArgumentNullException(nameof(config));
      _userSettings = userSettings;
      _proxyTransport = proxyTransport;
      _providerWrapper = providerWrapper;
      #pragma warning disable CA1848
      logger.Info(Sys.Logging.LogMessage.Create("AiModelProviderFactory initialized with Anthropic and OpenAI (Chat + Responses) providers" ));
      #pragma warning restore CA1848
   }
   
   /// <summary>
   /// Obtenir le provider approprié pour un modèle donné
   /// </summary>
   /// <param name="model">Le modèle demandé</param>
   /// <returns>Le provider correspondant au type du modèle</returns>
   /// <exception cref="ArgumentNullException">Si model est null</exception>
   /// <exception cref="ArgumentException">Si le type de provider n'est pas supporté</exception>
   public IAiModelProvider GetProvider(AiModel model)
   {
      if (model == null)
      {
         throw new ArgumentNullException(nameof(model));
      }
      
      logger.Debug(Sys.Logging.LogMessage.Create($"Routing model '{model.DisplayName}' ({model.Id}) to {model.ProviderType} provider"));

      // Modèles Local : toujours direct vers l'endpoint utilisateur
      if (model.DisplayGroup == "Local")
      {
         #pragma warning disable CA1848
         string? localEndpoint = null;
         // The user's endpoint is used only when local AI is switched on; otherwise the system
         // endpoint applies, even if the user has one saved.
         if (_userSettings != null && _userSettings.UseLocalAi)
         {
            localEndpoint = _userSettings.LocalAiEndpoint;
         }
         else
         {
            localEndpoint = _config.LocalAiEndpoint;
         }
         #pragma warning restore CA1848
         
         // Empty and null both fail here, before any provider is built.
         if (string.IsNullOrEmpty(localEndpoint))
         {
            throw new InvalidOperationException("Local AI endpoint is not configured");
         }
         
         // A relative value such as "localhost:1234/v1" without a scheme is rejected, since the
         // provider needs an absolute base URI.
         if (!Uri.TryCreate(localEndpoint, UriKind.Absolute, out var localUri))
         {
            throw new InvalidOperationException($"Invalid local AI endpoint: '{localEndpoint}'");
         }
         
         logger.Debug(Sys.Logging.LogMessage.Create($"Creating {model.ProviderType} provider with custom endpoint: {localUri}"));
         
         // Only the OpenAI-compatible types can target a local endpoint; an Anthropic local model
         // throws.
         var providerLocal = model.ProviderType switch
         {
            AiProviderType.OpenAI => (IAiModelProvider)new OpenAiProvider(_config, localUri, null, _proxyTransport),
            AiProviderType.OpenAIResponses => new OpenAiResponseProvider(_config, localUri, null, _proxyTransport),
            _ => throw new ArgumentException($"Local model has invalid provider type: {model.ProviderType}", nameof(model))
         };
         return providerLocal;
      }

      // Modèles cloud : providers partagés + wrapper optionnel
      IAiModelProvider provider2 = model.ProviderType switch
      {
         AiProviderType.Anthropic => _anthropicProvider,
         AiProviderType.OpenAI => _openAiProvider,
         AiProviderType.OpenAIResponses => _openAiResponseProvider,
         _ => throw new ArgumentException($"Unknown provider type: {model.ProviderType}", nameof(model))
      };
      IAiModelProvider finalProvider = provider2;
      // The wrapper may return a different provider, and its result is returned as is.
      if (_providerWrapper != null)
      {
         finalProvider = _providerWrapper(model, provider2);
      }
      return finalProvider;
   }

   /// <summary>
   /// Obtenir le provider approprié en fonction de l'ID du modèle
   /// Lookup dans le registre des modèles avec fallback par préfixe si modèle inconnu (compatibilité)
   /// </summary>
   public IAiModelProvider GetProvider(string modelId)
   {
      if (string.IsNullOrEmpty(modelId))
      {
         throw new ArgumentException("Model ID cannot be null or empty", nameof(modelId));
      }
      
      // Pas de normalisation - ID exact attendu
      var model = AiModels.GetById(modelId);
      
      if (model != null)
      {
         logger.Debug(Sys.Logging.LogMessage.Create($"Found model '{modelId}' in registry, routing to {model.ProviderType}"));
         // Registry hits go through the full routing, so local models and the wrapper apply to
         // them as well.
         return GetProvider(model);
      }
      
      // Fallback : pattern matching pour modèles inconnus (préfixes uniquement)
      logger.Debug(Sys.Logging.LogMessage.Create($"Model '{modelId}' not found in registry, using legacy string matching"));
      // This path never applies the wrapper and never reaches a local endpoint.
      return GetProviderByLegacyStringMatching(modelId);
   }
   
   /// <summary>
   /// Fallback pattern matching pour modèles inconnus (préfixes uniquement)
   /// Utilise la logique legacy de GetProvider(string) pour compatibilité
   /// </summary>
   private IAiModelProvider GetProviderByLegacyStringMatching(string modelId)
   {
      // Lower-cased so "Claude-..." and "GPT-..." match the same prefixes.
      var lowerModelId = modelId.ToLowerInvariant();
      
      // Claude (Anthropic)
      if (lowerModelId.StartsWith("claude-") || lowerModelId.StartsWith("claude_"))
      {
#pragma warning disable CA1848
         logger.Debug(Sys.Logging.LogMessage.Create($"Routing model '{modelId}' to Anthropic provider (legacy match)" ));
#pragma warning restore CA1848
         return _anthropicProvider;
      }
      
      // GPT (OpenAI)
      if (lowerModelId.StartsWith("gpt-"))
      {
         // Small models without reasoning support (e.g. gpt-4.1-mini) use Chat API provider
         // Modern models with reasoning (gpt-5.x) use Responses API provider
         if (IsReasoningModel(lowerModelId))
         {
#pragma warning disable CA1848
            logger.Debug(Sys.Logging.LogMessage.Create($"Routing model '{modelId}' to OpenAI Responses provider (legacy match - reasoning model)" ));
#pragma warning restore CA1848
            return _openAiResponseProvider;
         }
         else
         {
#pragma warning disable CA1848
            logger.Debug(Sys.Logging.LogMessage.Create($"Routing model '{modelId}' to OpenAI Chat provider (legacy match)"));
#pragma warning restore CA1848
            return _openAiProvider;
         }
      }
      
      // Aucun match trouvé
#pragma warning disable CA1848
      var errorMessage = $"Unknown model ID '{modelId}'. Supported prefixes: 'claude-', 'gpt-'";
      // Logged before throwing so the rejected ID is recorded even if the caller swallows the
      // exception.
      logger.Error(Sys.Logging.LogMessage.Create(errorMessage));
#pragma warning restore CA1848
      throw new ArgumentException(errorMessage, nameof(modelId));
   }
   
   /// <summary>
   /// Déterminer si un modèle gpt-* supporte le reasoning (Responses API)
   /// </summary>
   private bool IsReasoningModel(string normalizedModelId)
   {
      // gpt-5.x : support reasoning → Responses API
      return normalizedModelId.StartsWith("gpt-5");
   }

}
