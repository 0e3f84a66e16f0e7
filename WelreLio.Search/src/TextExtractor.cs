using System.Collections.Concurrent;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using HtmlAgilityPack;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using WelreLio.Core;
using WelreLio.Core.AI;
using WelreLio.Sys.Logging;

namespace WelreLio.Search;

/// <summary>
/// Reads the searchable text of an attachment file: plain text and markup as they are, HTML
/// without its tags, PDF pages through PdfPig, and Word, Excel and PowerPoint files through
/// DocumentFormat.OpenXml. Limits come from CoreConfiguration.
/// </summary>
public class TextExtractor : ITextExtractor
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Search.TextExtractor");

    private static readonly HashSet<string> PlainTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".json", ".xml", ".log", ".ini", ".yaml", ".yml", ".rtf", ".opml"
    };

    private static readonly HashSet<string> HtmlExtensions = new(StringComparer.OrdinalIgnoreCase) { ".html", ".htm" };

    private static readonly HashSet<string> OpenXmlExtensions = new(StringComparer.OrdinalIgnoreCase) { ".docx", ".xlsx", ".pptx" };

    private readonly CoreConfiguration _coreConfiguration;

    /// <summary>Attachments whose extraction failed, with the file's modification time and when it failed.</summary>
    private readonly ConcurrentDictionary<Guid, (DateTime? modificationDateTime, DateTime failedAt)> _failedExtractions = new();

    public TextExtractor(CoreConfiguration coreConfiguration)
    {
        _coreConfiguration = coreConfiguration;
    }

    public long MaxFileSizeToExtractFrom => _coreConfiguration.MaxFileSizeToExtractFrom;

    public bool CanExtractText(string filename)
    {
        var extension = Path.GetExtension(filename ?? "");
        return PlainTextExtensions.Contains(extension) || HtmlExtensions.Contains(extension) ||
               OpenXmlExtensions.Contains(extension) || string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<string> ExtractTextAsync(string filename, Stream stream, Action? heartbeat = null, Guid? attachmentId = null, DateTime? modificationDateTime = null)
    {
        // An attachment that failed before is retried only once it has changed or the retry period has passed.
        if (attachmentId.HasValue && _failedExtractions.TryGetValue(attachmentId.Value, out var failure) &&
            failure.modificationDateTime == modificationDateTime &&
            DateTime.UtcNow - failure.failedAt < TimeSpan.FromDays(_coreConfiguration.FailedExtractionRetryAfterDays))
        {
            return "";
        }

        try
        {
            var extension = Path.GetExtension(filename ?? "");
            string text;
            if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                var extraction = Task.Run(() => ExtractPdfText(buffer.ToArray(), heartbeat));
                text = _coreConfiguration.PdfExtractionTimeoutSeconds > 0
                    ? await extraction.WaitAsync(TimeSpan.FromSeconds(_coreConfiguration.PdfExtractionTimeoutSeconds))
                    : await extraction;
            }
            else if (OpenXmlExtensions.Contains(extension))
            {
                var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                buffer.Position = 0;
                text = ExtractOpenXmlText(extension, buffer, heartbeat);
            }
            else
            {
                using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
                text = await reader.ReadToEndAsync();
                if (HtmlExtensions.Contains(extension))
                {
                    var html = new HtmlDocument();
                    html.LoadHtml(text);
                    text = HtmlEntity.DeEntitize(html.DocumentNode.InnerText);
                }
            }

            if (attachmentId.HasValue)
                _failedExtractions.TryRemove(attachmentId.Value, out _);
            return Truncate(text, filename);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to extract text from \"{filename}\": {ex.Message}"));
            if (attachmentId.HasValue)
                _failedExtractions[attachmentId.Value] = (modificationDateTime, DateTime.UtcNow);
            return "";
        }
    }

    private string Truncate(string text, string filename)
    {
        long max = _coreConfiguration.MaxApproxExtractedTextLength;
        if (max > 0 && text.Length > max)
        {
            logger.Warn(LogMessage.Create($"Text extracted from \"{filename}\" was truncated from {text.Length} to {max} characters."));
            return text.Substring(0, (int)Math.Min(max, int.MaxValue));
        }
        return text;
    }

    private static string ExtractPdfText(byte[] bytes, Action? heartbeat)
    {
        var text = new StringBuilder();
        using var document = PdfDocument.Open(bytes);
        foreach (var page in document.GetPages())
        {
            heartbeat?.Invoke();
            text.AppendLine(ContentOrderTextExtractor.GetText(page));
        }
        return text.ToString();
    }

    private static string ExtractOpenXmlText(string extension, Stream stream, Action? heartbeat)
    {
        var text = new StringBuilder();
        switch (extension.ToLowerInvariant())
        {
            case ".docx":
                using (var word = WordprocessingDocument.Open(stream, false))
                    text.Append(word.MainDocumentPart?.Document?.Body?.InnerText);
                break;
            case ".xlsx":
                using (var excel = SpreadsheetDocument.Open(stream, false))
                {
                    var sharedStrings = excel.WorkbookPart?.SharedStringTablePart?.SharedStringTable;
                    if (sharedStrings != null)
                        foreach (var item in sharedStrings.ChildElements)
                            text.AppendLine(item.InnerText);
                    foreach (var sheet in excel.WorkbookPart?.WorksheetParts ?? [])
                    {
                        heartbeat?.Invoke();
                        foreach (var cell in sheet.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                            if (cell.DataType?.Value != DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString && cell.CellValue != null)
                                text.AppendLine(cell.CellValue.Text);
                    }
                }
                break;
            case ".pptx":
                using (var presentation = PresentationDocument.Open(stream, false))
                    foreach (var slide in presentation.PresentationPart?.SlideParts ?? [])
                    {
                        heartbeat?.Invoke();
                        foreach (var t in slide.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
                            text.Append(t.Text).Append(' ');
                        text.AppendLine();
                    }
                break;
        }
        return text.ToString();
    }
}
