/*
 * Represents one entry in a search list, built only through static factories for a local entity, a
 * notes file, an attachment file, an app command or a result from another brain. Each factory
 * picks a SearchResultType, and DisplayString uses it to decide how the brain name, the source's
 * label and the result's own Name are joined into the shown text. The command id and key binding
 * are kept only for AppCommand results. Equals and GetHashCode cover the same fields and treat
 * strings case-insensitively under the invariant culture.
 */
using System;

namespace WelreLio.Core;

using Model;

public class SearchResult : IEquatable<SearchResult>
{
    /// <summary>
    /// Joins the parts of DisplayString, and is also checked as a suffix so the label never gets
    /// two separators in a row.
    /// </summary>
    public static readonly string PartSeparatorString = " • ";

    private string? commandIdString;

    private string? commandKeyBindingString;

    private string? displayString;

    /// <summary>
    /// Private, so every instance comes from a factory, which fixes SearchResultType before any
    /// property is assigned.
    /// </summary>
    private SearchResult(Guid thoughtId, SearchResultType type)
    {
        SourceId = thoughtId;
        SearchResultType = type;
    }

    public Guid SourceId { get; set; }

    public ISearchableEntity? Source { get; set; }

    public string? SourceName { get; set; }

    public SearchResultType SearchResultType { get; set; }

    public bool IsFromOtherBrain { get; set; }

    public string? Name { get; set; }

    public Guid AttachmentId { get; private set; }

    public string? BrainName { get; set; }

    public Guid BrainId { get; set; }

    public EntityType EntityType { get; private set; }

    public Model.Attachment.EntityType SourceType { get; private set; }

    public AccessType AccessType { get; set; }

    public string? DisambiguationContext { get; set; }

    public string? CommandIdString
    {
        get => commandIdString;
        set
        {
            // Values given to a non-command result are dropped silently, so the field stays null
            // and takes no part in equality.
            if (SearchResultType == SearchResultType.AppCommand)
            {
                commandIdString = value;
            }
        }
    }

    public string? CommandKeyBindingString
    {
        get => commandKeyBindingString;
        set
        {
            if (SearchResultType == SearchResultType.AppCommand)
            {
                commandKeyBindingString = value;
            }
        }
    }

    public string? DisplayString
    {
        get
        {
            // The label starts with "BrainName • " for foreign results; a null BrainName leaves
            // just the separator.
            string part0 = "";
            if (IsFromOtherBrain)
            {
                part0 = BrainName + PartSeparatorString;
            }

            // Falls back from the explicit override, to SourceName, to the source's own search
            // name. A calendar event source is skipped because FromSearchableEntity already stores
            // that name in Name, which the CalendarEvent case appends, so it would otherwise show
            // twice.
            part0 += !string.IsNullOrEmpty(displayString)
                ? displayString
                : !string.IsNullOrEmpty(SourceName)
                    ? SourceName
                    : Source is not null && Source.SearchableEntityType != EntityType.CalendarEvent
                        ? Source.NameForSearch
                        : "";

            switch (SearchResultType)
            {
                case SearchResultType.Name:
                    return part0;
                case SearchResultType.Note:
                    return part0;
                case SearchResultType.CalendarEvent:
                case SearchResultType.Attachment:
                    // Adds a separator only when there is text before Name that doesn't already
                    // end with one. For example "Project X" with Name "spec.pdf" gives "Project X
                    // • spec.pdf", an empty prefix gives "spec.pdf", and "Work • " gives "Work •
                    // spec.pdf".
                    return part0 + (part0.Length > 0 && !part0.EndsWith(PartSeparatorString)
                        ? PartSeparatorString
                        : "") + Name;
                case SearchResultType.AppCommand:
                    // Commands show only their Name, without the brain prefix or the source label.
                    return Name;
                default:
                    // Any other SearchResultType value gets a localized fallback label.
                    return Localization.GetText("SearchResult.Unknown File");
            }
        }
        // Sets only the middle part of the label; the getter still adds the brain prefix and, for
        // attachments and events, the Name.
        set => displayString = value;
    }

    public static SearchResult FromSearchableEntity(ISearchableEntity attachmentSource)
    {
        // Calendar events become CalendarEvent results so their name is appended through Name;
        // every other entity becomes a Name result.
        return new SearchResult(attachmentSource.Id,
            attachmentSource.SearchableEntityType == EntityType.CalendarEvent
                ? SearchResultType.CalendarEvent
                : SearchResultType.Name)
        {
            Source = attachmentSource,
            EntityType = attachmentSource.SearchableEntityType,
            Name = attachmentSource.NameForSearch
        };
    }

    public static SearchResult FromNotesFile(ISearchableEntity attachmentSource, Guid attachmentId,
        Model.Attachment.EntityType sourceType = Model.Attachment.EntityType.Unknown)
    {
        // Sets no Name, so the label comes entirely from the source.
        return new SearchResult(attachmentSource.Id, SearchResultType.Note)
        {
            AttachmentId = attachmentId,
            EntityType = EntityType.Attachment,
            SourceType = sourceType,
            Source = attachmentSource
        };
    }

    public static SearchResult FromAttachmentFile(ISearchableEntity attachmentSource, string? name, Guid attachmentId,
        Model.Attachment.EntityType sourceType = Model.Attachment.EntityType.Unknown)
    {
        return new SearchResult(attachmentSource.Id, SearchResultType.Attachment)
        {
            Name = name,
            AttachmentId = attachmentId,
            EntityType = EntityType.Attachment,
            SourceType = sourceType,
            Source = attachmentSource
        };
    }

    public static SearchResult FromCommand(string name)
    {
        // A command has no source, so SourceId is Guid.Empty and Source stays null.
        return new SearchResult(Guid.Empty, SearchResultType.AppCommand)
        {
            Name = name
        };
    }

    public static SearchResult FromOtherBrain(ExternalSearchResult externalSearchResult)
    {
        // For attachment entities Name takes the attachment's name, otherwise the source's name,
        // so SourceName and Name may be equal.
        return new SearchResult(externalSearchResult.SourceId, externalSearchResult.SearchResultType)
        {
            IsFromOtherBrain = true,
            BrainName = externalSearchResult.BrainName,
            Name = externalSearchResult.EntityType == EntityType.Attachment
                ? externalSearchResult.AttachmentName
                : externalSearchResult.SourceName,
            BrainId = externalSearchResult.BrainId,
            EntityType = externalSearchResult.EntityType,
            SourceName = externalSearchResult.SourceName,
            SourceType = externalSearchResult.SourceType,
            AccessType = externalSearchResult.AccessType,
            AttachmentId = externalSearchResult.AttachmentId
        };
    }

    public bool Equals(SearchResult? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Compares the backing fields rather than the computed DisplayString. Source goes through
        // the static object.Equals, so two null sources count as equal.
        return string.Equals(commandIdString, other.commandIdString, StringComparison.InvariantCultureIgnoreCase) &&
               string.Equals(commandKeyBindingString, other.commandKeyBindingString,
                   StringComparison.InvariantCultureIgnoreCase) &&
               string.Equals(displayString, other.displayString, StringComparison.InvariantCultureIgnoreCase) &&
               SourceId.Equals(other.SourceId) && Equals(Source, other.Source) &&
               string.Equals(SourceName, other.SourceName, StringComparison.InvariantCultureIgnoreCase) &&
               SearchResultType == other.SearchResultType && IsFromOtherBrain == other.IsFromOtherBrain &&
               string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase) &&
               AttachmentId.Equals(other.AttachmentId) &&
               string.Equals(BrainName, other.BrainName, StringComparison.InvariantCultureIgnoreCase) &&
               BrainId.Equals(other.BrainId) && EntityType == other.EntityType && SourceType == other.SourceType &&
               AccessType == other.AccessType;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact same runtime type, so a subclass instance is never equal to a base
        // instance.
        return obj.GetType() == GetType() && Equals((SearchResult)obj);
    }

    public override int GetHashCode()
    {
        HashCode hashCode = new HashCode();
        // Uses the same case-insensitive comparer as Equals, so "Foo" and "foo" hash alike, as the
        // Equals/GetHashCode contract requires.
        hashCode.Add(commandIdString, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(commandKeyBindingString, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(displayString, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(SourceId);
        hashCode.Add(Source);
        hashCode.Add(SourceName, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add((int)SearchResultType);
        hashCode.Add(IsFromOtherBrain);
        hashCode.Add(Name, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(AttachmentId);
        hashCode.Add(BrainName, StringComparer.InvariantCultureIgnoreCase);
        hashCode.Add(BrainId);
        hashCode.Add((int)EntityType);
        hashCode.Add((int)SourceType);
        hashCode.Add((int)AccessType);
        return hashCode.ToHashCode();
    }

    public static bool operator ==(SearchResult? left, SearchResult? right)
    {
        // The static object.Equals handles null on either side before calling the override.
        return Equals(left, right);
    }

    public static bool operator !=(SearchResult? left, SearchResult? right)
    {
        return !Equals(left, right);
    }
}
