using Lucene.Net.Documents;

namespace WelreLio.Search.Lucene;

/// <summary>
/// Document kinds and field names of the documents that DocBuilder writes.
/// </summary>
public static class SearchDef
{
    public enum DocType
    {
        Link = FieldEntityType.Link,
        Event = FieldEntityType.Event
    }

    public static class Field
    {
        public const string Id = LuceneSearcher.IdField;
        public const string BrainId = LuceneSearcher.BrainIdField;
        public const string SuggestionText = "SuggestionText";
        public const string ParentThoughtText = "ParentThoughtText";
        public const string ChildThoughtText = "ChildThoughtText";
        public const string ParentDescriptionMarkdown = "ParentDescriptionMarkdown";
        public const string ChildDescriptionMarkdown = "ChildDescriptionMarkdown";
        public const string Color = "Color";
        public const string FileName = "FileName";
        public const string Label = LuceneSearcher.LabelField;
        public const string EventType = "EventType";
        public const string From = "From";
        public const string To = "To";
    }
}

/// <summary>
/// Fills a new document from an object of type T.
/// </summary>
public abstract class DocBuilder
{
    public static DocBuilder<T> For<T>(Action<Document, T> build) => new(build);
}

public sealed class DocBuilder<T> : DocBuilder
{
    private readonly Action<Document, T> _build;

    internal DocBuilder(Action<Document, T> build) => _build = build;

    internal void Build(Document document, T obj) => _build(document, obj);
}

public static class DocBuilderExtensions
{
    /// <summary>
    /// A new document of the given kind (its entity type field set), filled by the builder.
    /// </summary>
    public static Document CreateDocumentFor<T>(this T obj, SearchDef.DocType docType, DocBuilder<T> builder)
    {
        var document = new Document { new Int32Field(LuceneSearcher.EntityTypeField, (int)docType, global::Lucene.Net.Documents.Field.Store.YES) };
        builder.Build(document, obj);
        return document;
    }

    /// <summary>
    /// Adds the suggestion text field unless the document already has one.
    /// </summary>
    public static void AddSuggestionTextOnceWelreLioLogic(this Document document, string text)
    {
        if (document.GetField(SearchDef.Field.SuggestionText) == null)
            document.Add(new TextField(SearchDef.Field.SuggestionText, text ?? "", global::Lucene.Net.Documents.Field.Store.YES));
    }
}
