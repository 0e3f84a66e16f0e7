/*
 * Builds a fixed, in-memory catalog of 7 script categories and 24 AI scripts once, in the static
 * constructor, and exposes both as read-only dictionaries keyed by a short string key. Categories
 * are built first. Each category then receives its key and a Guid hashed from that key. Only then
 * are the scripts built, because each script copies its category's Guid, and the scripts are then
 * given keys and Guids the same way. Each script holds a list of instruction blocks (plain text,
 * or If/ElseIf/Else blocks whose conditions compare a parameter Id with a value), the parameters
 * the user fills in, optional web search and reasoning settings, and one creation timestamp shared
 * by all scripts. Guids come out the same on every run, while the timestamp depends on when the
 * class is first initialized.
 */
using WelreLio.Core;
using WelreLio.Core.AI;
using ModelRegistry = WelreLio.Core.AI.ModelRegistry;

namespace VulcanShared.Model;

/// <summary>
/// Versioned catalog of prebuilt AI scripts and their categories.
/// Catalog items are identified by a stable <see cref="AiScript.PrebuiltId"/>, which the runtime resolves to a
/// deterministic Guid derived from that ID.
/// </summary>
public static class PrebuiltAiScripts
{
    /// <summary>
    /// Version of the prebuilt script catalog.
    /// </summary>
    public const string VERSION = "1.1";

    /// <summary>
    /// Filled once by the static constructor and never reassigned afterwards. The ScriptCategory
    /// values are created without keys or Guids and are filled in place. Any code that reads
    /// category Ids from this field must run after that step, which is why CreateScripts reads the
    /// field only after the first loop has finished.
    /// </summary>
    private static readonly Dictionary<string, ScriptCategory> _categories;
    /// <summary>
    /// Holds the scripts after the constructor has given each one its key and Guid. Each AiScript's
    /// CategoryId is a copy of a Guid already stored on a value in _categories, so the two
    /// dictionaries are linked by Guid rather than by key or object reference. The read-only
    /// Scripts view blocks adding or removing entries. It still returns these same instances, whose
    /// PrebuiltId and Id are settable, as the constructor shows.
    /// </summary>
    private static readonly Dictionary<string, AiScript> _scripts;

    /// <summary>
    /// All prebuilt script categories, keyed by their PrebuiltId.
    /// </summary>
    public static IReadOnlyDictionary<string, ScriptCategory> Categories => _categories;

    /// <summary>
    /// All prebuilt scripts, keyed by their PrebuiltId.
    /// </summary>
    public static IReadOnlyDictionary<string, AiScript> Scripts => _scripts;

    /// <summary>
    /// Runs at most once, before the first use of any static member of the class, and the runtime
    /// lets only one thread execute it. The four steps must keep this order: build the categories,
    /// give them Guids, build the scripts (which read those Guids), then give the scripts their
    /// Guids. If any step throws, for example a KeyNotFoundException from a misspelled category
    /// key, every later access to the class throws TypeInitializationException.
    /// </summary>
    static PrebuiltAiScripts()
    {
        // Assigned before anything else because CreateScripts reads the _categories field itself,
        // not a local or parameter. Indexing the field while it is still null would throw
        // NullReferenceException inside the type initializer.
        _categories = CreateCategories();

        // Deconstructs each KeyValuePair into key and value. The loop only sets properties on the
        // values and never adds or removes entries, so the dictionary is not modified and the
        // enumeration stays valid.
        foreach (var (prebuiltId, category) in _categories)
        {
            // Copies the dictionary key onto the object, so the identifier is spelled in only one
            // place, CreateCategories. For example, the "research" entry ends up with PrebuiltId
            // "research".
            category.PrebuiltId = prebuiltId;
            // The Guid depends only on the key string, so the "research" category gets the same Id
            // on every run and on every machine. CreateScripts copies these values into each
            // script, so this assignment must finish for every category before CreateScripts is
            // called.
            category.Id = CategoryId(prebuiltId);
        }

        // Called only now, when every category already has its final Id. Moving this call above
        // the loop would let each script copy a category Id that CategoryId had not yet set.
        _scripts = CreateScripts();

        // Mirrors the category loop, but the Guids come from Id, so scripts and categories are
        // hashed under different prefixes.
        foreach (var (prebuiltId, script) in _scripts)
        {
            // After this line the key is both the dictionary key and the value's PrebuiltId. The
            // two cannot differ as long as scripts enter the catalog only through CreateScripts.
            // For example, the "smart-tagging" entry gets PrebuiltId "smart-tagging".
            script.PrebuiltId = prebuiltId;
            // Renaming a script key in CreateScripts changes this Guid. Anything that holds the
            // Guid derived from the old key will no longer equal the renamed entry's Id.
            script.Id = Id(prebuiltId);
        }
    }

    /// <summary>
    /// Resolves a prebuilt script ID to a deterministic Guid.
    /// Stable for the same prebuiltId.
    /// </summary>
    private static Guid Id(string prebuiltId)
    {
        // The hash input is the prefix followed by the key, UTF-8 encoded. For example,
        // "WelreLio.AiScript.smart-tagging" hashes to 32 bytes. The same key always gives the same
        // bytes, on any machine and in any process, so Ids stay stable across runs. Keys are
        // compared as exact strings, so "Smart-Tagging" would give a different Guid. Editing the
        // "WelreLio.AiScript." prefix changes every script Id at once.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"WelreLio.AiScript.{prebuiltId}"));
        // Guid's span constructor needs exactly 16 bytes, so it uses the first half of the 32-byte
        // digest and drops the rest. The bytes go in unchanged, with no bits rewritten. Guid reads
        // its first three fields in little-endian order, so ToString does not show the bytes in
        // array order. Two different keys would get the same Guid only if their digests matched in
        // all 16 of these bytes.
        return new Guid(bytes.AsSpan(0, 16));
    }

    /// <summary>
    /// Same derivation as Id, but with the prefix "WelreLio.AiScriptCategory.". A category and a
    /// script with the same key therefore still get different Guids. The two prefixes must stay
    /// distinct for that to hold.
    /// </summary>
    private static Guid CategoryId(string prebuiltId)
    {
        // Changing this prefix gives every category a new Guid. Because CreateScripts copies
        // category Guids into each script's CategoryId, it also changes that value on every
        // script.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"WelreLio.AiScriptCategory.{prebuiltId}"));
        // Takes the first 16 bytes of the digest, exactly as Id does. A different slice would give
        // every category a new Guid even though the prefix and keys are unchanged.
        return new Guid(bytes.AsSpan(0, 16));
    }

    /// <summary>
    /// Returns new category objects with only display data set. PrebuiltId and Id are left for the
    /// static constructor, which derives both from the keys used here. Every entry sets IsBuiltIn,
    /// and each of the seven keys is looked up by at least one script in CreateScripts.
    /// </summary>
    private static Dictionary<string, ScriptCategory> CreateCategories()
    {
        // Index initializers call the dictionary's indexer setter, so a key written twice would
        // replace the earlier entry without throwing. The lowercase keys are what the scripts look
        // up through cats[...], and Name is the separate display text.
        return new Dictionary<string, ScriptCategory>
        {
            ["analysis"] = new() { Name = "Analysis", Icon = "chart-simple", IsBuiltIn = true },
            ["writing"] = new() { Name = "Writing", Icon = "pen", IsBuiltIn = true },
            ["research"] = new() { Name = "Research", Icon = "magnifying-glass", IsBuiltIn = true },
            ["organization"] = new() { Name = "Organization", Icon = "sitemap", IsBuiltIn = true },
            ["learning"] = new() { Name = "Learning", Icon = "graduation-cap", IsBuiltIn = true },
            ["productivity"] = new() { Name = "Productivity", Icon = "briefcase", IsBuiltIn = true },
            ["transform"] = new() { Name = "Transform", Icon = "wand-magic-sparkles", IsBuiltIn = true },
        };
    }

    /// <summary>
    /// Builds every script with its display data, instruction blocks, parameters and category Guid,
    /// but without PrebuiltId or Id; the static constructor adds those afterwards. It relies on
    /// _categories already being assigned and filled. Called any earlier, the category lookups
    /// would either throw or copy Ids that were never set.
    /// </summary>
    private static Dictionary<string, AiScript> CreateScripts()
    {
        // Read once, so every script carries the same UTC instant as both CreatedDateTime and
        // ModifiedDateTime. Unlike the Guids, this value differs between processes because it is
        // taken when the class is first initialized.
        var now = DateTime.UtcNow;
        // Short local alias for the category lookups below. Each cats[key] goes through the
        // dictionary indexer, so a key missing from CreateCategories throws KeyNotFoundException
        // during type initialization instead of leaving a script without a category.
        var cats = _categories;

        // Each key here becomes the dictionary key and, after the constructor's second loop, the
        // script's PrebuiltId and the input to its Guid. As with categories, the index-initializer
        // syntax means a repeated key would silently overwrite the earlier script.
        return new Dictionary<string, AiScript>
        {
            ["summarize-active-thought"] = new()
            {
                Name = "Summarize Active Thought",
                InstructionBlocks =
                [
                    new()
                    {
                        // This script sets no Parameters list. {ActiveThought} is the only
                        // placeholder in its text, and it is not declared as a parameter anywhere
                        // in this catalog, unlike names such as {topic} or {depth}, which match
                        // parameter Ids.
                        Type = InstructionBlockType.Text,
                        Text = "Summarize the content and notes of {ActiveThought} in 2-3 paragraphs.",
                    },
                ],
                Icon = "file-lines",
                CategoryId = cats["analysis"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["extract-action-items"] = new()
            {
                Name = "Extract Action Items",
                InstructionBlocks =
                [
                    new()
                    {
                        // An unconditional opening instruction. The If and Else blocks that follow
                        // hold the two possible next sentences, one for each value of the "action"
                        // parameter.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Review {ActiveThought} and extract all action items into a to-do list with checkboxes.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new() { Operator = ConditionOperator.Equals, ParameterId = "action", Value = "Add to note" },
                        Children =
                        [
                            new()
                            {
                                // Child of an If whose Value "Add to note" is spelled exactly like
                                // the first option of the "action" parameter below. Conditions
                                // name a parameter by its Id string and compare against the option
                                // text, so renaming either the option or the Id needs a matching
                                // edit here.
                                Type = InstructionBlockType.Text,
                                Text = "Add this to-do list as a new section in the note titled '## Action Items'.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // This Else directly follows the If, and no condition names
                                // "Respond in conversation", the second option. That option is the
                                // case this text is written for.
                                Type = InstructionBlockType.Text,
                                Text = "Respond with the action items in the conversation.",
                            },
                        ],
                    },
                ],
                Icon = "square-check",
                CategoryId = cats["analysis"].Id,
                Parameters =
                [
                    new()
                    {
                        // This Id is the string the condition's ParameterId refers to. Other
                        // scripts also use the Id "action" with different options, but each script
                        // carries its own Parameters list, so the same Id in different scripts
                        // names different parameters.
                        Id = "action",
                        Label = "Action",
                        Type = ScriptParameterType.Choice,
                        Options = ["Add to note", "Respond in conversation"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["compare-with-topic"] = new()
            {
                Name = "Compare With Topic",
                InstructionBlocks =
                [
                    new()
                    {
                        // {topic} matches the Id of the free-text parameter declared below. The
                        // escaped quotes put the entered value inside double quotes, so for a
                        // topic of Stoicism the sentence reads: Compare {ActiveThought} with
                        // "Stoicism".
                        Type = InstructionBlockType.Text,
                        Text = "Compare {ActiveThought} with \"{topic}\".",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new() { Operator = ConditionOperator.Equals, ParameterId = "format", Value = "Table" },
                        Children =
                        [
                            new()
                            {
                                // First link of a chain on "format". Its three blocks name
                                // "Table", then "Pros/Cons", and end in an Else.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Present the comparison as a markdown table with columns for each item and rows for different aspects/criteria.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "format",
                            Value = "Pros/Cons",
                        },
                        Children =
                        [
                            new()
                            {
                                // The Value includes the slash, and the operator is Equals, so it
                                // must match the "Pros/Cons" option below character for character.
                                Type = InstructionBlockType.Text,
                                Text = "Present the comparison as pros and cons lists for each item.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // "Narrative" is the one format option that no condition names,
                                // and this Else is written for it. Renaming "Narrative" needs no
                                // change in the chain, but renaming "Table" or "Pros/Cons" must be
                                // mirrored in the conditions above. The plain Text block after
                                // this Else has no condition and sits outside the chain.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Present the comparison as a flowing narrative that discusses similarities, differences, and relative strengths.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Text,
                        Text = "Add this comparison to the note as a new section.",
                    },
                ],
                Icon = "code-compare",
                CategoryId = cats["analysis"].Id,
                Parameters =
                [
                    new()
                    {
                        // The only parameter in the catalog typed Text rather than Choice, so it
                        // has a Placeholder and no Options. Every other parameter offers a fixed
                        // option list.
                        Id = "topic",
                        Label = "Compare With",
                        Type = ScriptParameterType.Text,
                        Placeholder = "Enter a topic, concept, or search for a thought...",
                        Required = true,
                    },
                    new()
                    {
                        Id = "format",
                        Label = "Comparison Format",
                        Type = ScriptParameterType.Choice,
                        Options = ["Table", "Pros/Cons", "Narrative"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["find-wikipedia-article"] = new()
            {
                Name = "Find Wikipedia Article",
                InstructionBlocks =
                [
                    new()
                    {
                        // Sets no Parameters list but turns on WebSearchEnabled. The
                        // active-thought placeholder is wrapped in escaped double quotes, the same
                        // pattern research-and-expand uses.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Find the Wikipedia article for \"{ActiveThought}\", attach it to this thought, and write a brief summary note.",
                    },
                ],
                Icon = "wikipedia-w",
                WebSearchEnabled = true,
                CategoryId = cats["research"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["research-and-expand"] = new()
            {
                Name = "Research & Expand",
                InstructionBlocks =
                [
                    new()
                    {
                        // {depth} sits mid-sentence, and the depth options are phrases written to
                        // fit there. Filled with the first option, the clause reads "with Brief
                        // (2-3 paragraphs) additional information".
                        Type = InstructionBlockType.Text,
                        Text =
                            "Research \"{ActiveThought}\" on the web and expand the existing note with {depth} additional information. Find authoritative sources and add relevant URLs as attachments. Cite your sources inline using markdown links.",
                    },
                ],
                Icon = "magnifying-glass-plus",
                WebSearchEnabled = true,
                CategoryId = cats["research"].Id,
                Parameters =
                [
                    new()
                    {
                        // The Id "depth" also appears in create-thought-structure with
                        // numeric-range options; they are separate parameters on separate scripts.
                        // No condition in this script refers to it, so its only use here is the
                        // {depth} placeholder.
                        Id = "depth",
                        Label = "Research Depth",
                        Type = ScriptParameterType.Choice,
                        Options =
                        [
                            "Brief (2-3 paragraphs)",
                            "Standard (comprehensive overview)",
                            "Deep Dive (exhaustive research)",
                        ],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["connect-related-thoughts"] = new()
            {
                Name = "Connect Related Thoughts",
                InstructionBlocks =
                [
                    new()
                    {
                        // A single Text block with no parameters and no web search flag. The
                        // linking task is described entirely in the instruction text.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Look at {ActiveThought} and find other thoughts in my brain that should be connected to it. Create the appropriate links.",
                    },
                ],
                Icon = "diagram-project",
                CategoryId = cats["organization"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["create-thought-structure"] = new()
            {
                Name = "Create Thought Structure",
                InstructionBlocks =
                [
                    new()
                    {
                        // The two placeholders, {branches} and {depth}, match the Ids of the two
                        // Choice parameters below. The text names jump, child and parent links as
                        // the kinds of connection to create.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Analyze {ActiveThought} and break it down into {branches} logical subtopics or components. For each subtopic, create some child thoughts with a brief description note. The resulting structure should be {depth} levels deep. Link related subtopics together with jump/child/parent links where appropriate. Subtopics should include specific knowledge about that subtopic, not just general structure/categorization. Add relevant URL attachments, icons, and more in-depth notes where appropriate.",
                    },
                ],
                Icon = "sitemap",
                WebSearchEnabled = true,
                CategoryId = cats["organization"].Id,
                Parameters =
                [
                    new()
                    {
                        // Options are range strings such as "5-7" or "8+", not numbers. Nothing in
                        // this code parses them, so they remain phrases that appear in the
                        // sentence as written.
                        Id = "branches",
                        Label = "Number of Branches",
                        Type = ScriptParameterType.Choice,
                        Options = ["3-4", "5-7", "8+"],
                        Required = true,
                    },
                    new()
                    {
                        Id = "depth",
                        Label = "Structure Depth",
                        Type = ScriptParameterType.Choice,
                        Options = ["1-2", "3-4", "5+"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["generate-child-thoughts"] = new()
            {
                Name = "Generate Child Thoughts",
                InstructionBlocks =
                [
                    new()
                    {
                        // {count} matches the "count" parameter. A chain on "focus" follows this
                        // block, and a closing Text block with no condition comes after that
                        // chain.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Analyze {ActiveThought} and generate {count} new child thoughts that are directly relevant to it. Each child should represent a distinct aspect, component, example, or related concept.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "focus",
                            Value = "Subtopics",
                        },
                        Children =
                        [
                            new()
                            {
                                // The chain on "focus" starts here. Its three conditions name
                                // "Subtopics", "Examples" and "Related concepts", in the same
                                // order as those options appear in the list below.
                                Type = InstructionBlockType.Text,
                                Text = "Focus on breaking down {ActiveThought} into its main subtopics or categories.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "focus",
                            Value = "Examples",
                        },
                        Children =
                        [
                            new()
                            {
                                // The Value "Examples" pairs with the third "focus" option and
                                // must keep exactly that spelling.
                                Type = InstructionBlockType.Text,
                                Text = "Focus on creating concrete examples or instances of {ActiveThought}.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "focus",
                            Value = "Related concepts",
                        },
                        Children =
                        [
                            new()
                            {
                                // "Related concepts" has a space and a lowercase c. The same
                                // string is spelled identically here and in the option list below,
                                // and any edit must keep the two equal.
                                Type = InstructionBlockType.Text,
                                Text = "Focus on related concepts, ideas, or topics that connect to {ActiveThought}.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // "Auto" is the first "focus" option and the only one that no
                                // condition names, so it is the case this Else text is written
                                // for.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Use your judgment to create the most useful mix of subtopics, examples, and related concepts.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Text,
                        Text =
                            "For each child thought, add a brief note about that topic/example. Add appropriate icons and URL attachments where suitable.",
                    },
                ],
                Icon = "diagram-next",
                WebSearchEnabled = true,
                CategoryId = cats["organization"].Id,
                Parameters =
                [
                    new()
                    {
                        // Range strings such as "10+" are plain text and are never converted to a
                        // number in this code.
                        Id = "count",
                        Label = "Number of Children",
                        Type = ScriptParameterType.Choice,
                        Options = ["3-5", "6-10", "10+"],
                        Required = true,
                    },
                    new()
                    {
                        Id = "focus",
                        Label = "Focus",
                        Type = ScriptParameterType.Choice,
                        Options = ["Auto", "Subtopics", "Examples", "Related concepts"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["smart-tagging"] = new()
            {
                Name = "Smart Tagging",
                InstructionBlocks =
                [
                    new()
                    {
                        // The "action" chain below has an If and an ElseIf but no Else. Its two
                        // conditions name both options of this script's "action" parameter,
                        // "Suggest only" and "Apply tags", so each option has its own text.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Analyze the content of {ActiveThought} and identify appropriate tags based on the subject matter, themes, and keywords.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "action",
                            Value = "Suggest only",
                        },
                        Children =
                        [
                            new()
                            {
                                // Matches the first "action" option, "Suggest only". This text
                                // asks for tags to be listed in the reply and not applied.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "List the suggested tags in your response with explanations for each, but do NOT apply them yet. Let me review first.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "action",
                            Value = "Apply tags",
                        },
                        Children =
                        [
                            new()
                            {
                                // Matches the second "action" option, "Apply tags". This text asks
                                // for tags to be applied, including new ones where needed.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Apply the most relevant tags directly to this thought. Create new tags if existing ones don't fit well.",
                            },
                        ],
                    },
                ],
                Icon = "tags",
                WebSearchEnabled = true,
                ReasoningEffort = ModelRegistry.ReasoningEffortLevel.Medium,
                CategoryId = cats["organization"].Id,
                Parameters =
                [
                    new()
                    {
                        // Smart Tagging is one of three scripts that set ReasoningEffort, here to
                        // Medium. The other two, organize-brainbox and learning-path-creator, use
                        // High.
                        Id = "action",
                        Label = "Action",
                        Type = ScriptParameterType.Choice,
                        Options = ["Suggest only", "Apply tags"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["knowledge-builder"] = new()
            {
                Name = "Knowledge Builder",
                InstructionBlocks =
                [
                    new()
                    {
                        // Two separate chains follow: one on "source", and one on "structure" that
                        // starts with a new If right after the first chain's Else. Each chain
                        // holds one sentence per case, and a closing Text block asks for at least
                        // five new thoughts.
                        Type = InstructionBlockType.Text,
                        Text = "Build out the knowledge structure around {ActiveThought}.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new() { Operator = ConditionOperator.Equals, ParameterId = "source", Value = "Web research" },
                        Children =
                        [
                            new()
                            {
                                // The "Web research" case, the first "source" option. Its text
                                // asks for web research and attached URLs.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Research this topic on the web to gather comprehensive information. Find authoritative sources and attach relevant URLs.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "source",
                            Value = "Existing brain content",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Existing brain content" case. The Value must match the
                                // option text exactly, including spaces.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Search through my existing brain content to find related thoughts and information that should be connected.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // "Both" is never named in a condition. This Else text, which asks
                                // for web research and brain content together, is written for it.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Use both web research AND existing brain content to build a comprehensive knowledge structure.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "structure",
                            Value = "Hierarchical",
                        },
                        Children =
                        [
                            new()
                            {
                                // This If starts the second chain, on "structure". It is not part
                                // of the "source" chain even though it directly follows that
                                // chain's Else.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Organize the knowledge in a strict parent-child hierarchy with clear categories and subcategories.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "structure",
                            Value = "Network",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Network" case, the second "structure" option. Its text asks
                                // for jump links rather than a strict hierarchy.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Create a web of interconnected thoughts using jump links to show relationships, without strict hierarchy.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // "Hybrid" is not named in any condition. This Else text describes
                                // the hybrid mix of parent-child links and jump links.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Use a combination of parent-child relationships for main structure and jump links for cross-references.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Text,
                        Text =
                            "Create at least 5 new thoughts with detailed notes. Explain your organization strategy in a brief summary.",
                    },
                ],
                Icon = "building",
                WebSearchEnabled = true,
                CategoryId = cats["organization"].Id,
                Parameters =
                [
                    new()
                    {
                        // Both parameters are Required Choice lists. Their Ids, "source" and
                        // "structure", are the ParameterId strings used by the two chains above.
                        Id = "source",
                        Label = "Information Source",
                        Type = ScriptParameterType.Choice,
                        Options = ["Web research", "Existing brain content", "Both"],
                        Required = true,
                    },
                    new()
                    {
                        Id = "structure",
                        Label = "Organization Style",
                        Type = ScriptParameterType.Choice,
                        Options = ["Hierarchical", "Network", "Hybrid"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["organize-brainbox"] = new()
            {
                Name = "Organize BrainBox",
                ReasoningEffort = ModelRegistry.ReasoningEffortLevel.High,
                WebSearchEnabled = true,
                InstructionBlocks =
                [
                    new()
                    {
                        // A raw string literal: the indentation in front of the closing quotes is
                        // stripped from every line, blank lines are kept, and quotes inside need
                        // no escaping. The Markdown bold markers, numbered steps and dashes end up
                        // in the instruction text as written. The text has no placeholder braces,
                        // so unlike most scripts it does not use {ActiveThought}.
                        Type = InstructionBlockType.Text,
                        Text =
                            """
                            Organize the items in my BrainBox by filing them into the best locations in my brain. Only process 10 items at a time for best results.

                            **Process each item as follows:**

                            1. **Analyze**: Look at the item's name, URL, and type to understand what it's about.

                            2. **Search**: Search my brain thoroughly to find where this item belongs. **Do not give up after one search.** Try multiple searches using synonyms, related terms, and alternate phrasings (e.g., if "Cooking" returns nothing, also try "Recipes", "Food", "Kitchen", etc.). Think about what category names a user might have used — broader terms, narrower terms, and different vocabulary. Only conclude there's no match after at least 3-4 varied searches. The deeper and more specific the match, the better.

                            3. **Categorize**: File the item based on what you find.
                               - **Perfect match** — An existing thought is about the exact same specific topic → attach the BrainBox item directly to that thought.
                               - **Good match** — An existing thought is closely related and specific enough to be a direct parent → create a new child thought for the item under that thought, and attach the BrainBox item to it.
                               - **Distant/broad match only** — The closest existing thought is too general for the item (e.g., a broad "Music" thought for an article about jazz piano improvisation) → create one or more intermediate child thoughts to build proper hierarchy depth first (e.g., "Jazz" under "Music", then "Jazz Piano" under "Jazz"), then create the item thought as a child of the most specific intermediate thought and attach the BrainBox item to it. Never attach specific items directly to overly broad thoughts.
                               - **No match at all** — Create an appropriate category thought, then create the item thought under it.

                            Always prefer deeper, more specific placement. The goal is a well-organized knowledge graph, not a flat dump. Give new thoughts clear, concise names that reflect the item's content.
                            """,
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new() { Operator = ConditionOperator.Equals, ParameterId = "cleanup", Value = "Remove from BrainBox" },
                        Children =
                        [
                            new()
                            {
                                // The backticks mark removeFromBrainBox as literal text in the
                                // instruction. The If names "Remove from BrainBox", which is also
                                // this parameter's DefaultValue.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "When filing items, set `removeFromBrainBox` to `true` so items are automatically removed from the BrainBox after being organized.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // "Keep in BrainBox" is the only other cleanup option and no
                                // condition names it. This Else text, which asks for the flag to
                                // be false, is written for that case.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "When filing items, set `removeFromBrainBox` to `false` so items stay in the BrainBox for manual review/removal later.",
                            },
                        ],
                    },
                ],
                Icon = "box-open-full",
                CategoryId = cats["organization"].Id,
                Parameters =
                [
                    new()
                    {
                        // The only parameter in the catalog with a DefaultValue. That value equals
                        // both the first option and the Value of the If above, so the default is
                        // the option the If condition names.
                        Id = "cleanup",
                        Label = "After Organizing",
                        Type = ScriptParameterType.Choice,
                        Options = ["Remove from BrainBox", "Keep in BrainBox"],
                        Required = true,
                        DefaultValue = "Remove from BrainBox",
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["correct-spelling-grammar"] = new()
            {
                Name = "Correct Spelling/Grammar",
                InstructionBlocks =
                [
                    new()
                    {
                        // The writing-category scripts from here through complete-note set no
                        // Parameters list and use only {ActiveThought}. Rewrite-note adds a style
                        // parameter.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Review {ActiveThought} and correct any spelling and grammar errors. Preserve the original meaning and markdown formatting.",
                    },
                ],
                Icon = "spell-check",
                CategoryId = cats["writing"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["organize-note"] = new()
            {
                Name = "Organize Note",
                InstructionBlocks =
                [
                    new()
                    {
                        // No parameters and no conditions. The instruction asks to restructure the
                        // note while keeping all of its original information.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Reorganize the content of {ActiveThought} for better clarity, coherence, and logical flow. Maintain all original information but present it in a more structured manner.",
                    },
                ],
                Icon = "list-check",
                CategoryId = cats["writing"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["expand-note"] = new()
            {
                Name = "Expand Note",
                InstructionBlocks =
                [
                    new()
                    {
                        // A single-block writing script. Neither WebSearchEnabled nor
                        // ReasoningEffort is set here, so both keep whatever AiScript assigns when
                        // they are not given.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Expand and elaborate on the content of {ActiveThought}. Add more detail and depth while retaining the original essence.",
                    },
                ],
                Icon = "maximize",
                CategoryId = cats["writing"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["complete-note"] = new()
            {
                Name = "Complete Note",
                InstructionBlocks =
                [
                    new()
                    {
                        // Another single Text block. This one asks for the existing text to be
                        // continued rather than revised.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Continue writing {ActiveThought} where it leaves off. Add new content that flows naturally from the existing text.",
                    },
                ],
                Icon = "forward",
                CategoryId = cats["writing"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["rewrite-note"] = new()
            {
                Name = "Rewrite Note",
                InstructionBlocks =
                [
                    new()
                    {
                        // {style} matches the parameter below. The options are single adjectives,
                        // so for "Casual" the sentence reads "in a Casual style".
                        Type = InstructionBlockType.Text,
                        Text =
                            "Rewrite the content of {ActiveThought} in a {style} style while preserving the core information.",
                    },
                ],
                Icon = "pen-fancy",
                CategoryId = cats["writing"].Id,
                Parameters =
                [
                    new()
                    {
                        // Six single-word options. No condition refers to this parameter, so its
                        // only use is the {style} placeholder.
                        Id = "style",
                        Label = "Writing Style",
                        Type = ScriptParameterType.Choice,
                        Options = ["Professional", "Casual", "Academic", "Creative", "Concise", "Detailed"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["translate-note"] = new()
            {
                Name = "Translate Note",
                InstructionBlocks =
                [
                    new()
                    {
                        // {language} matches the first parameter below. The "action" chain after
                        // this block has no Else, and its two conditions name both "action"
                        // options.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Translate the content of {ActiveThought} into {language} while preserving markdown formatting.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "action",
                            Value = "Translate and replace note",
                        },
                        Children =
                        [
                            new()
                            {
                                // The chain tests "Translate and replace note" first, even though
                                // it is the second option in the list. The conditions compare
                                // exact strings, so the order of the options in the list does not
                                // decide which block matches.
                                Type = InstructionBlockType.Text,
                                Text = "Replace the note's content with the translated version.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "action",
                            Value = "Translate in conversation",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Translate in conversation" case, the first option in the
                                // list. Its text asks for the translation in the reply and leaves
                                // the note unchanged.
                                Type = InstructionBlockType.Text,
                                Text = "Provide the translated text in your response.",
                            },
                        ],
                    },
                ],
                Icon = "language",
                CategoryId = cats["transform"].Id,
                Parameters =
                [
                    new()
                    {
                        // Ten language names. They appear only through the {language} placeholder
                        // and are not named in any condition.
                        Id = "language",
                        Label = "Target Language",
                        Type = ScriptParameterType.Choice,
                        Options =
                        [
                            "Spanish",
                            "French",
                            "German",
                            "Italian",
                            "Portuguese",
                            "Japanese",
                            "Chinese",
                            "Korean",
                            "Russian",
                            "Arabic",
                        ],
                        Required = true,
                    },
                    new()
                    {
                        Id = "action",
                        Label = "Action",
                        Type = ScriptParameterType.Choice,
                        Options = ["Translate in conversation", "Translate and replace note"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["content-transformation-hub"] = new()
            {
                Name = "Content Transformation Hub",
                InstructionBlocks =
                [
                    new()
                    {
                        // Two chains follow, on "transform" and on "output". The "transform" chain
                        // has no Else because its four conditions name all four transform options.
                        // The "output" chain ends with an Else.
                        Type = InstructionBlockType.Text,
                        Text = "Transform the content of {ActiveThought} in the following manner:",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new() { Operator = ConditionOperator.Equals, ParameterId = "transform", Value = "Blog post" },
                        Children =
                        [
                            new()
                            {
                                // The "Blog post" case. Each Value in this chain must match one of
                                // the four "Transform Into" options exactly.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Convert this into an engaging blog post with an attention-grabbing introduction, clear sections with headers, and a compelling conclusion with a call to action.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "transform",
                            Value = "Executive summary",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Executive summary" case, the second transform option. Its
                                // text limits the result to one page.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Create a concise executive summary with key points, implications, and recommended actions. Keep it to one page maximum.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "transform",
                            Value = "Presentation outline",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Presentation outline" case. Its text asks for slide titles,
                                // bullet points and speaker notes.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Create a presentation outline with slide titles, key bullet points for each slide, and speaker notes. Suggest where visuals would be helpful.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "transform",
                            Value = "Tutorial",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Tutorial" case, the last transform option. A fifth option
                                // added to the list would match none of these four conditions.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Convert this into a step-by-step tutorial with numbered instructions, tips, warnings, and expected outcomes for each step.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "output",
                            Value = "Replace note",
                        },
                        Children =
                        [
                            new()
                            {
                                // A new If, which starts a second chain, on "output", separate
                                // from the transform chain above. "Replace note" is the first
                                // output option.
                                Type = InstructionBlockType.Text,
                                Text = "Replace the current note content with the transformed version.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "output",
                            Value = "New child thought",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "New child thought" case. Its text asks for a child thought
                                // and keeps the original note unchanged.
                                Type = InstructionBlockType.Text,
                                Text = "Create a new child thought with the transformed content, preserving the original.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // "Append to note" is the one output option that no condition
                                // names. This Else text, which asks for a new section under the
                                // original, is written for it.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Add the transformed content as a new section in the current note, keeping the original above it.",
                            },
                        ],
                    },
                ],
                Icon = "wand-magic-sparkles",
                CategoryId = cats["transform"].Id,
                Parameters =
                [
                    new()
                    {
                        // Both parameters are Required. The two chains above refer to them by the
                        // Ids "transform" and "output".
                        Id = "transform",
                        Label = "Transform Into",
                        Type = ScriptParameterType.Choice,
                        Options = ["Blog post", "Executive summary", "Presentation outline", "Tutorial"],
                        Required = true,
                    },
                    new()
                    {
                        Id = "output",
                        Label = "Output Location",
                        Type = ScriptParameterType.Choice,
                        Options = ["Replace note", "New child thought", "Append to note"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["generate-flashcards"] = new()
            {
                Name = "Generate Flashcards",
                InstructionBlocks =
                [
                    new()
                    {
                        // The \n\n escapes put the Q/A template on its own lines, with blank lines
                        // around it, and the asterisks are Markdown bold markers. The text also
                        // sets a range of 5-10 cards and names the heading to add.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Analyze the content of {ActiveThought} and create a set of flashcards for studying. Format each flashcard as:\n\n**Q:** [Question]\n**A:** [Answer]\n\nCreate 5-10 flashcards that cover the key concepts. Add these flashcards as a new section in the note titled '## Flashcards'.",
                    },
                ],
                Icon = "clone",
                CategoryId = cats["learning"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["explain-like-im-5"] = new()
            {
                Name = "Explain Like I'm 5",
                InstructionBlocks =
                [
                    new()
                    {
                        // No parameters, web search flag or reasoning setting. The script is only
                        // a category, an icon and one instruction.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Take the content of {ActiveThought} and explain it in the simplest possible terms, as if explaining to a young child. Use analogies, simple words, and concrete examples.",
                    },
                ],
                Icon = "child",
                CategoryId = cats["learning"].Id,
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["generate-study-questions"] = new()
            {
                Name = "Generate Study Questions",
                InstructionBlocks =
                [
                    new()
                    {
                        // {difficulty} comes right after a colon, and the \n\n escapes separate
                        // that sentence from the formatting rules. The two headings named in the
                        // text are at different Markdown levels, ## and ###.
                        Type = InstructionBlockType.Text,
                        Text =
                            "Based on the content of {ActiveThought}, generate study questions according to the following difficulty level: {difficulty}.\n\nInclude a mix of question types (multiple choice, short answer, essay). Add the questions to the note in a new section titled '## Study Questions' with answers in a separate section below titled '### Answers'. ",
                    },
                ],
                Icon = "circle-question",
                CategoryId = cats["learning"].Id,
                Parameters =
                [
                    new()
                    {
                        // Options are full phrases such as "Basic recall questions", so the chosen
                        // phrase reads as a complete clause after the colon.
                        Id = "difficulty",
                        Label = "Difficulty Level",
                        Type = ScriptParameterType.Choice,
                        Options =
                        [
                            "Basic recall questions",
                            "Intermediate analysis questions",
                            "Advanced synthesis questions",
                        ],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["learning-path-creator"] = new()
            {
                Name = "Learning Path Creator",
                InstructionBlocks =
                [
                    new()
                    {
                        // The chain that follows uses And conditions on two parameters, "level"
                        // and "style". A plain Text block after the chain lists the child-thought
                        // structure to create.
                        Type = InstructionBlockType.Text,
                        Text = "Create a structured learning path for mastering {ActiveThought}.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.And,
                            Conditions =
                            [
                                new() { Operator = ConditionOperator.Equals, ParameterId = "level", Value = "Beginner" },
                                new()
                                {
                                    Operator = ConditionOperator.Equals,
                                    ParameterId = "style",
                                    Value = "Hands-on projects",
                                },
                            ],
                        },
                        Children =
                        [
                            new()
                            {
                                // And holds only when every sub-condition in Conditions holds;
                                // here that means level "Beginner" together with style "Hands-on
                                // projects". A Beginner who picks "Mixed approach" meets neither
                                // this condition nor the next one.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Start with the absolute basics and create simple, guided projects that build foundational skills step by step. Each module should have a small practical exercise.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.And,
                            Conditions =
                            [
                                new() { Operator = ConditionOperator.Equals, ParameterId = "level", Value = "Beginner" },
                                new()
                                {
                                    Operator = ConditionOperator.Equals,
                                    ParameterId = "style",
                                    Value = "Theory first",
                                },
                            ],
                        },
                        Children =
                        [
                            new()
                            {
                                // Beginner together with "Theory first". This condition and the
                                // first one are the only ones that name Beginner.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Create a comprehensive theoretical foundation with clear explanations, definitions, and conceptual frameworks before any practical application.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.And,
                            Conditions =
                            [
                                new()
                                {
                                    // First half of the third pair: level "Intermediate", combined
                                    // with style "Hands-on projects". This is the only condition
                                    // that names Intermediate, so Intermediate with "Theory first"
                                    // or "Mixed approach" meets none of the four conditions.
                                    Operator = ConditionOperator.Equals,
                                    ParameterId = "level",
                                    Value = "Intermediate",
                                },
                                new()
                                {
                                    Operator = ConditionOperator.Equals,
                                    ParameterId = "style",
                                    Value = "Hands-on projects",
                                },
                            ],
                        },
                        Children =
                        [
                            new()
                            {
                                // The text for Intermediate with Hands-on projects. It asks for
                                // projects that combine several concepts.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Create challenging projects that require applying multiple concepts together. Focus on real-world scenarios and best practices.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new() { Operator = ConditionOperator.Equals, ParameterId = "level", Value = "Advanced" },
                        Children =
                        [
                            new()
                            {
                                // A single Equals on "level" with no style check, so Advanced with
                                // any of the three styles meets this condition.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Focus on edge cases, optimization, advanced patterns, and cutting-edge developments in the field. Include research papers or advanced resources.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // Of the nine level and style pairs, three meet no condition:
                                // Beginner with Mixed approach, and Intermediate with Theory first
                                // or with Mixed approach. This Else text, a balanced curriculum at
                                // intermediate level, is the one written for those three pairs.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Create a balanced curriculum mixing theory with practice at an intermediate level.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Text,
                        Text =
                            "Create the following structure as child thoughts:\n1. 'Prerequisites' - what to know before starting\n2. 'Module 1, 2, 3...' - sequential learning modules\n3. 'Resources' - curated learning materials\n4. 'Milestones' - checkpoints to validate understanding\n\nEach module should have clear learning objectives in its notes. Connect related modules with jump links to show dependencies.",
                    },
                ],
                Icon = "graduation-cap",
                WebSearchEnabled = true,
                ReasoningEffort = ModelRegistry.ReasoningEffortLevel.High,
                CategoryId = cats["learning"].Id,
                Parameters =
                [
                    new()
                    {
                        // The Values in the And conditions above must match these option strings
                        // exactly: "Beginner", "Intermediate" and "Advanced" for level, plus the
                        // three style options.
                        Id = "level",
                        Label = "Current Level",
                        Type = ScriptParameterType.Choice,
                        Options = ["Beginner", "Intermediate", "Advanced"],
                        Required = true,
                    },
                    new()
                    {
                        Id = "style",
                        Label = "Learning Style",
                        Type = ScriptParameterType.Choice,
                        Options = ["Hands-on projects", "Theory first", "Mixed approach"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["meeting-notes-processor"] = new()
            {
                Name = "Meeting Notes Processor",
                InstructionBlocks =
                [
                    new()
                    {
                        // Two chains follow, on "extract" and on "link". Neither chain has an
                        // Else.
                        Type = InstructionBlockType.Text,
                        Text = "Process the meeting notes in {ActiveThought}.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "extract",
                            Value = "Action items",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Action items" case. The three extract conditions name all
                                // three extract options, so each option has its own text.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Extract all action items and create a child thought called 'Action Items' with a checklist. Assign owners if mentioned.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "extract",
                            Value = "Decisions",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Decisions" case, the second extract option. Its text asks
                                // for a Key Decisions child thought.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Extract all decisions made and create a child thought called 'Key Decisions' documenting each decision and its rationale.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "extract",
                            Value = "Full breakdown",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Full breakdown" case. Its text asks for four child thoughts
                                // at once, including the two that the other cases create one at a
                                // time.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Create separate child thoughts for: Action Items, Key Decisions, Discussion Topics, and Follow-ups. Organize all meeting content accordingly.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "link",
                            Value = "Link to people",
                        },
                        Children =
                        [
                            new()
                            {
                                // Second chain, on "link". It names three of the four options.
                                // "Don't link" matches none of its conditions and, with no Else,
                                // has no text of its own.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Search for thoughts representing people mentioned in the notes and create jump links to connect the meeting to those people.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "link",
                            Value = "Link to projects",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Link to projects" case. Its text asks for jump links to
                                // thoughts for projects or topics.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Search for thoughts representing projects or topics mentioned and create jump links to connect the meeting to relevant projects.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "link",
                            Value = "Link to both",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Link to both" case. Its text combines the people and
                                // project searches.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Search for both people and projects mentioned, creating appropriate jump links to connect the meeting to all relevant thoughts.",
                            },
                        ],
                    },
                ],
                Icon = "users",
                CategoryId = cats["productivity"].Id,
                Parameters =
                [
                    new()
                    {
                        // The Ids "extract" and "link" are the ParameterId strings of the two
                        // chains. "Don't link" is the first of the link options.
                        Id = "extract",
                        Label = "Extract",
                        Type = ScriptParameterType.Choice,
                        Options = ["Action items", "Decisions", "Full breakdown"],
                        Required = true,
                    },
                    new()
                    {
                        Id = "link",
                        Label = "Auto-Link",
                        Type = ScriptParameterType.Choice,
                        Options = ["Don't link", "Link to people", "Link to projects", "Link to both"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
            ["weekly-review-assistant"] = new()
            {
                Name = "Weekly Review Assistant",
                InstructionBlocks =
                [
                    new()
                    {
                        // {BrainName} is a second placeholder that, like {ActiveThought}, is not
                        // declared as a parameter of this script. The only declared parameter is
                        // "scope".
                        Type = InstructionBlockType.Text,
                        Text =
                            "Perform a weekly review of my brain \"{BrainName}\" focused on {ActiveThought} and related content.",
                    },
                    new()
                    {
                        Type = InstructionBlockType.If,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "scope",
                            Value = "This thought only",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "This thought only" case, the first scope option. Its text
                                // limits the review to the active thought.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Focus only on {ActiveThought}, reviewing its notes, connections, and completeness.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.ElseIf,
                        Condition = new()
                        {
                            Operator = ConditionOperator.Equals,
                            ParameterId = "scope",
                            Value = "Include children",
                        },
                        Children =
                        [
                            new()
                            {
                                // The "Include children" case. Its text widens the review to the
                                // active thought's child thoughts.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Review {ActiveThought} and all its child thoughts, checking for completeness and consistency.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Else,
                        Children =
                        [
                            new()
                            {
                                // "Entire brain recent activity" is not named in any condition.
                                // This Else text, which asks for a review of recent changes across
                                // the whole brain, is written for it.
                                Type = InstructionBlockType.Text,
                                Text =
                                    "Review recent modifications across welrelio and summarize what's changed, what needs attention, and any orphaned or incomplete thoughts.",
                            },
                        ],
                    },
                    new()
                    {
                        Type = InstructionBlockType.Text,
                        Text =
                            "Generate a review report covering:\n- **Completed items** - What's been finished\n- **In progress** - What needs more work\n- **Stale content** - What hasn't been touched and might be outdated\n- **Missing links** - Connections that should exist\n- **Suggested actions** - Prioritized next steps\n\nAdd this review as a dated note in a 'Weekly Reviews' section, or create a child thought for it.",
                    },
                ],
                Icon = "calendar-week",
                CategoryId = cats["productivity"].Id,
                Parameters =
                [
                    new()
                    {
                        // This script sets neither web search nor a reasoning level. "scope" is
                        // its only parameter, and the chain above refers to it by this Id.
                        Id = "scope",
                        Label = "Review Scope",
                        Type = ScriptParameterType.Choice,
                        Options = ["This thought only", "Include children", "Entire brain recent activity"],
                        Required = true,
                    },
                ],
                CreatedDateTime = now,
                ModifiedDateTime = now,
            },
        };
    }
}
