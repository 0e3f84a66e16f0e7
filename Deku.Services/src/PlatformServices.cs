/*
 * Describes which concrete types a platform provides for its services, as a set of init-only Type
 * properties that are fixed once the object is created. The properties marked required must be set
 * in the object initializer, or the code does not compile. The remaining properties are optional
 * and stay null when they are left out.
 */
namespace Deku.Services;

public class PlatformServices
{
    public required Type HttpClientFactoryType { get; init; }
    public required Type ClipboardServiceType { get; init; }
    public required Type UrlOpenerType { get; init; }
    public required Type DekuBridgeType { get; init; }
    public required Type NativeCoreUtilitiesType { get; init; }
    public required Type NativeClientUtilitiesType { get; init; }
    public required Type PlatformUtilitiesType { get; init; }
    public required Type WindowTabManagerAccessorType { get; init; }
    public required Type DekuContainerLocatorType { get; init; }
    public required Type LocalizerHelperType { get; init; }
    /// <summary>
    /// From here on the properties are optional, so code that reads them must handle a null Type.
    /// </summary>
    public Type ClientSyncOrchestratorType { get; init; }
    public Type RecentSyncsInfoType { get; init; }
    public Type AttachmentSourceDirectoryVerifierType { get; init; }
    public Type FileSystemEventProcessorType { get; init; }
    public Type AllowProProviderType { get; init; }
    public Type PersistentApplicationStateType { get; init; }
    public Type WindowManagerType { get; init; }
    public Type InteractionManagerType { get; init; }
    public Type DeepLinkServiceType { get; init; }
    public Type UpdateHelperType { get; init; }
    public Type BackgroundSyncExecutorType { get; init; }
    public Type MainPageLocatorType { get; init; }
    public Type LocatorManagerType { get; init; }
    public Type PlatformAppType { get; init; }
    public Type BundledResourceProviderType { get; init; }
    public Type NotificationManagerServiceType { get; init; }
    public Type NativeHandlersBaseType { get; init; }
    public Type AttachmentSourceDirectoryVerifierHelperType { get; init; }
    public Type DeepLinkCoordinatorType { get; init; }
}
