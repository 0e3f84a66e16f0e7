using Newtonsoft.Json;

namespace VulcanShared.Model;

/// <summary>
/// The user's AI scripts and script categories, stored as JSON in the meta brain's
/// "aiScripts.json" attachment.
/// </summary>
public class AiScriptsConfig
{
    public List<AiScript> Scripts { get; set; } = [];

    public List<ScriptCategory> Categories { get; set; } = [];

    /// <summary>The <see cref="PrebuiltAiScripts.VERSION"/> whose scripts were last merged in.</summary>
    public string? PrebuiltVersion { get; set; }

    public AiScript? GetScript(Guid id) => Scripts.FirstOrDefault(s => s.Id == id);

    /// <summary>Replaces the script with the same id, or adds it.</summary>
    public void SetScript(AiScript script)
    {
        var index = Scripts.FindIndex(s => s.Id == script.Id);
        if (index >= 0)
            Scripts[index] = script;
        else
            Scripts.Add(script);
    }

    public void RemoveScript(Guid id) => Scripts.RemoveAll(s => s.Id == id);

    /// <summary>Replaces the category with the same id, or adds it.</summary>
    public void SetCategory(ScriptCategory category)
    {
        var index = Categories.FindIndex(c => c.Id == category.Id);
        if (index >= 0)
            Categories[index] = category;
        else
            Categories.Add(category);
    }

    /// <summary>Removes the category; its scripts are kept, without a category.</summary>
    public void RemoveCategory(Guid id)
    {
        Categories.RemoveAll(c => c.Id == id);
        foreach (var script in Scripts.Where(s => s.CategoryId == id))
            script.CategoryId = null;
    }

    public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

    public static AiScriptsConfig FromStream(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return JsonConvert.DeserializeObject<AiScriptsConfig>(reader.ReadToEnd()) ?? new AiScriptsConfig();
    }
}
