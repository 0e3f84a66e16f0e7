using Newtonsoft.Json;

namespace VulcanShared.Model;

/// <summary>
/// Brings the prebuilt scripts and categories (<see cref="PrebuiltAiScripts"/>) into a user's
/// script configuration: all of them for a new configuration, and those it lacks when the
/// catalog version has changed since the last merge (so scripts the user deleted stay deleted
/// until the catalog changes).
/// </summary>
public static class PrebuiltScriptReconciler
{
    public static AiScriptsConfig CreateFromPrebuilts()
    {
        var config = new AiScriptsConfig();
        Reconcile(config);
        return config;
    }

    /// <summary>True when the configuration was changed and should be saved.</summary>
    public static bool Reconcile(AiScriptsConfig config)
    {
        if (config.PrebuiltVersion == PrebuiltAiScripts.VERSION)
            return false;

        foreach (var category in PrebuiltAiScripts.Categories.Values)
        {
            if (config.Categories.All(c => c.Id != category.Id))
                config.Categories.Add(Clone(category));
        }

        foreach (var script in PrebuiltAiScripts.Scripts.Values)
        {
            if (config.Scripts.All(s => s.Id != script.Id))
                config.Scripts.Add(CloneScript(script));
        }

        config.PrebuiltVersion = PrebuiltAiScripts.VERSION;
        return true;
    }

    /// <summary>A deep copy, so editing it leaves the original (e.g. the catalog's) unchanged.</summary>
    public static AiScript CloneScript(AiScript script) => Clone(script);

    private static T Clone<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value))!;
}
