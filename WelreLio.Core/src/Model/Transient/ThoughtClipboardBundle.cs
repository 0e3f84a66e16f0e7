using System.Text;
using Newtonsoft.Json;

namespace WelreLio.Core.Model.Transient;

/// <summary>
/// Copied thoughts with what they need to be pasted elsewhere: the links among them, their types
/// and tags (with the links up their hierarchies), the link types and the attachments. Thoughts
/// come in groups; the copy order is kept in <see cref="OrderedThoughtIdList"/>.
/// </summary>
public class ThoughtClipboardBundle
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public IEnumerable<Guid> OrderedThoughtIdList { get; set; } = [];

    public AccessContext SourceAccessContext { get; set; }

    public List<HashSet<Thought>> ThoughtGroups { get; set; } = new();

    public HashSet<Thought> TypesAndTags { get; set; } = new();

    public HashSet<Link> Links { get; set; } = new();

    public HashSet<Link> LinkTypes { get; set; } = new();

    public HashSet<Attachment> Attachments { get; set; } = new();

    /// <summary>
    /// The copied thoughts themselves, group after group.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Thought> NormalThoughts => ThoughtGroups.SelectMany(g => g);

    /// <summary>
    /// The copied thoughts and their types and tags.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Thought> AllThoughts => NormalThoughts.Concat(TypesAndTags);

    /// <summary>
    /// The bundle as UTF-8 JSON, for the clipboard.
    /// </summary>
    public byte[] GetSerializedBytes() => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));

    /// <summary>
    /// Reads a bundle written by <see cref="GetSerializedBytes"/>; null when the bytes are not one.
    /// </summary>
    public static ThoughtClipboardBundle? DeserializeFromBytes(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return null;
        try
        {
            return JsonConvert.DeserializeObject<ThoughtClipboardBundle>(Encoding.UTF8.GetString(bytes));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
