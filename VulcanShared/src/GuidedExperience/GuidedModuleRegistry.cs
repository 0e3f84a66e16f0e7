using System;
using System.Collections.Generic;
using WelreLio.Core.GuidedExperience;

namespace VulcanShared.GuidedExperience;

/// <summary>
/// Registry mapping module IDs to module factory functions.
/// New guided modules are registered here.
/// </summary>
public class GuidedModuleRegistry
{
    /// <summary>
    /// The dictionary stores factories rather than instances, so each GetModule call builds a new
    /// module.
    /// </summary>
    private readonly Dictionary<string, Func<IServiceProvider, GuidedModule>> _moduleFactories = new();

    public GuidedModuleRegistry()
    {
        RegisterBuiltInModules();
    }

    /// <summary>
    /// Registers all built-in guided modules.
    /// Called during initialization.
    /// </summary>
    private void RegisterBuiltInModules()
    {
        // Onboarding module
        Register("onboarding", Controls.GuidedExperience.Modules.OnboardingModule.Build);
    }

    /// <summary>
    /// Registers a module factory for the given module ID.
    /// </summary>
    public void Register(string moduleId, Func<IServiceProvider, GuidedModule> factory)
    {
        // Registering an existing ID replaces its factory without any error, so the last
        // registration wins.
        _moduleFactories[moduleId] = factory;
    }

    /// <summary>
    /// Creates a new instance of the guided module for the given ID.
    /// </summary>
    public GuidedModule GetModule(string moduleId, IServiceProvider serviceProvider)
    {
        // An unknown ID throws here, so call HasModule first when the ID may not be registered.
        if (!_moduleFactories.TryGetValue(moduleId, out var factory))
            throw new ArgumentException($"No guided module registered with ID: {moduleId}");

        return factory(serviceProvider);
    }

    /// <summary>
    /// Returns true if a module with the given ID is registered.
    /// </summary>
    public bool HasModule(string moduleId)
    {
        return _moduleFactories.ContainsKey(moduleId);
    }

    /// <summary>
    /// Returns all registered module IDs.
    /// </summary>
    public IReadOnlyList<string> GetRegisteredModuleIds()
    {
        // Returns a copy, so a caller changing the list leaves the registry untouched. The order
        // follows the dictionary.
        return new List<string>(_moduleFactories.Keys);
    }
}
