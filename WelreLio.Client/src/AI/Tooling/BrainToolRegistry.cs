using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// Every brain tool of this assembly, made once from the service provider (tools may take
/// services in their constructors) and found by name.
/// </summary>
public class BrainToolRegistry
{
    private readonly Dictionary<string, IBrainTool> tools;

    public BrainToolRegistry(IServiceProvider serviceProvider)
    {
        tools = typeof(IBrainTool).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IBrainTool).IsAssignableFrom(t))
            .Select(t => (IBrainTool)ActivatorUtilities.CreateInstance(serviceProvider, t))
            .ToDictionary(t => t.Name);
    }

    public IReadOnlyList<IBrainTool> GetAllBrainTools() => tools.Values.ToList();

    public IBrainTool? GetTool(string name) => tools.GetValueOrDefault(name);
}
