/*
 * Registers the core services in a TinyIoC container: a resolver adapter, the given configuration
 * instance and a set of singletons.
 */
using WelreLio.Core.DataExchange;
using WelreLio.Core.Data;
using WelreLio.Core.Data.Implementation;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Undo;

namespace WelreLio.Core;

public static class CoreServiceRegistration
{
    public static void Register(TinyIoC.TinyIoCContainer container, CoreConfiguration coreConfiguration)
    {
        // Register IDependencyResolver (adapts TinyIoCContainer to IDependencyResolver)
        IDependencyResolver resolver = new TinyIocDependencyResolver(container);
        // Registering the adapter as an instance lets services resolve dependencies through
        // IDependencyResolver instead of the container type.
        container.Register<IDependencyResolver>(resolver);
        
        container.Register<CoreConfiguration>(coreConfiguration); // The coreConfiguration is an exception, since it's a Core class.

        // Interface registrations map to in-memory implementations, and AsSingleton gives one
        // shared instance per container.
        container.Register<ICoreQueue, InMemoryCoreQueue>().AsSingleton();
        container.Register<ICoreCache, InMemoryCoreCache>().AsSingleton();
        container.Register<NotificationManager>().AsSingleton();
        container.Register<FileManager>().AsSingleton();
        container.Register<JsonImporter>().AsSingleton();
        container.Register<JsonExporter>().AsSingleton();
        container.Register<SyncMerger>().AsSingleton();
        container.Register<UndoRedoManager>().AsSingleton();
        container.Register<BrainLogic>().AsSingleton();
        
        container.Register<WelreLio.OffscreenStage.StageDiskImageGenerator>().AsSingleton();
    }
}
