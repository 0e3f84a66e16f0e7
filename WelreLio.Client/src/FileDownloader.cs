using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public class FileDownloader
{
    private readonly IDependencyResolver dependencyResolver;
    private readonly ICoreBlobStore blobStore;
    private readonly BrainLogic brainLogic;
    private readonly ICoreQueue queue;
    private readonly CoreFilePathResolver coreFilePathResolver;
    private readonly BackendPlatformInfo _backendPlatformInfo;

    public FileDownloader(IDependencyResolver dependencyResolver, ICoreBlobStore blobStore, BrainLogic brainLogic, ICoreQueue queue, CoreFilePathResolver coreFilePathResolver, BackendPlatformInfo backendPlatformInfo)
    {
        this.dependencyResolver = dependencyResolver;
        this.blobStore = blobStore;
        this.brainLogic = brainLogic;
        this.queue = queue;
        this.coreFilePathResolver = coreFilePathResolver;
        _backendPlatformInfo = backendPlatformInfo;

        // Registering here means constructing the object is enough for it to start receiving
        // requests from the queue.
        queue.AddFileDownloaderHandler(FileDownloaderHandlerAsync);
    }
    
    private async Task FileDownloaderHandlerAsync(UrlInfoUpdateRequest request)
    {
        // A provider is resolved for each request and given the request's access context. Its
        // brain key delegate returns the request's brain key for whatever brain id it is asked
        // about.
        BrainTransactionProvider brainTransactionProvider = dependencyResolver.Resolve<BrainTransactionProvider>();
        
        brainTransactionProvider.SetupAccessContext(new(request.AccessContext.GroupIds), request.AccessContext.UserId, AccountType.User, request.AccessContext.AccountKey, _ => Task.FromResult(request.AccessContext.BrainKey));
        
        string domainName = Utils.GetDomain(request.Url);
        // A URL with no domain is dropped before any transaction is opened.
        if (domainName == "")
        {
            return;
        }

        // FaviconOnly requests do nothing further in this handler.
        if (request.UrlUpdateType != UrlUpdateType.FaviconOnly)
        {
            // The transaction is disposed at the end of this block. Changes are committed only by
            // the explicit CommitAsync below.
            await using BrainTransaction tx = await brainTransactionProvider.CreateAsync(request.AccessContext.BrainId);
            
            string title = await GetTitleFromBrainUrlAsync(request.Url, request.AccessContext);
            if (title == null)
            {
                // Blocks the handler's thread synchronously until the title download finishes.
                title = WebUtilities.DownloadUrlTitleAsync(request.Url, 2000).Result;
            }

            if (title == null)
            {
                title = domainName;
            }
                
            if (title != null)
            {
                int retryCount = 0;
                AttachmentsResponse resp;
                
                // Up to 5 attempts with a 50 ms blocking sleep before each retry, so at most 200
                // ms of sleep, stopping as soon as the first attachment is present.
                do
                {
                    if (retryCount > 0)
                    {
                        Thread.Sleep(50);
                    }
                    resp = await brainLogic.GetAttachmentAsync(tx.AccessContext, request.EntityId);
                    retryCount++;
                    if (resp.IsSuccess() && resp.Data.Attachments[0] != null)
                    {
                        break;
                    }
                } while (retryCount < 5);

                if(resp.IsSuccess() && resp.Data.Attachments[0] != null)
                {
                    AttachmentsResponse response = null;
                    // FaviconAndAttachmentNameOnly renames only the attachment. Other types rename
                    // the attachment's thought and also try to set its icon from the page's main
                    // image.
                    if (request.UrlUpdateType == UrlUpdateType.FaviconAndAttachmentNameOnly)
                    {
                        response = await brainLogic.SetAttachmentNameAsync(tx, request.EntityId, title, false);
                    }
                    else
                    {
                        response = await brainLogic.SetAttachmentThoughtNameAsync(tx, request.EntityId, title);

                        var imageStream = await WebUtilities.GetMainImageFromUrlAsync(request.Url, 5000);
                        if (imageStream != null)
                        {
                            // The attachment's SourceId from the rename response is used as the
                            // thought id. An icon failure is only logged and does not stop the
                            // commit.
                            var iconResponse = await brainLogic.ChangeThoughtIconAsync(tx, response.Data.Attachments[0].SourceId, imageStream);

                            if (!iconResponse.IsSuccess())
                            {
                                logger.Error(LogMessage.Create($"Failed to set thought icon for thought {response.Data.Attachments[0].SourceId} from URL {request.Url}: {iconResponse.Errors[0]}"));
                            }

                            await imageStream.DisposeAsync();
                        }
                    }

                    // Whether to commit depends only on the rename response, not on the icon
                    // result.
                    if (response != null && response.IsSuccess())
                    {
                        await tx.CommitAsync();
                    }
                }
                else
                {
                    logger.Error(LogMessage.Create($"Failed set attachment name for {request.EntityId} because the attachment does not exist"));
                }
            }
        }
    }

    private Task<string> BrainKeyDelegateAsync(Guid brainId)
    {
        // Supplies the brain id's own string form as the brain key.
        return Task.FromResult(brainId.ToString());
    }
    
    public async Task<string> GetTitleFromBrainUrlAsync(string url, AccessContext currentAccessContext)
    {
        // Returns null for non-brain URLs so the caller falls back to downloading the page title.
        if (!url.StartsWith("brain://"))
        {
            return null;
        }

        string[] urlParts = url.Substring("brain://".Length).Split('/');
        string title = null;
        if (urlParts.Length >= 3)
        {
            title = urlParts[^1];

            // Only links naming both a brain and a thought are looked up. Other link kinds keep
            // the last segment as the title.
            if (CoreUtilities.ParseNotesLink(url, out var brainId, out var thoughtId, out var radius) == NotesLinkType.BrainAndThoughtLink)
            {
                BrainTransactionProvider brainTransactionProvider = dependencyResolver.Resolve<BrainTransactionProvider>();
                
                brainTransactionProvider.SetupAccessContext(new(currentAccessContext.GroupIds), currentAccessContext.UserId, AccountType.User, currentAccessContext.AccountKey, BrainKeyDelegateAsync);
                
                var accessContext = await brainTransactionProvider.GetAccessContextAsync(brainId);
                // With AccessType.NoValue, no lookup is done and the last segment remains the
                // title.
                if (accessContext.AccessType != AccessType.NoValue)
                {
                    var thoughtResponse = await brainLogic.GetThoughtAsync(accessContext, thoughtId);

                    // The id is tried as a thought first, then as a link. If neither is found, the
                    // last segment stays.
                    if (thoughtResponse.Thought != null)
                    {
                        title = thoughtResponse.Thought.CleanedUpName;
                    }
                    else
                    {
                        var linkResponse = await brainLogic.GetLinkAsync(accessContext, thoughtId);

                        if (linkResponse.Link != null)
                        {
                            title = linkResponse.Link.CleanedUpName;
                        }
                    }
                }
            }
        }

        return title;
    }

    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.FileDownloader");

    /// <summary>
    /// The prefix "&lt;head" without "&gt;" also matches opening tags that carry attributes, such
    /// as &lt;head lang="en"&gt;.
    /// </summary>
    private const string HEADER = "<head";
    private const string HEADER_START = "<head>";
    private const string HEADER_END = "</head>";

    /// <summary>
    /// Splits on newlines, takes the first line containing "&lt;head" in any case, and returns what
    /// follows the opening tag up to &lt;/head&gt;, joining later lines with single spaces after
    /// trimming. For example, "&lt;head&gt;&lt;title&gt;X&lt;/title&gt;&lt;/head&gt;" gives
    /// "&lt;title&gt;X&lt;/title&gt;". It returns null when no line has a head tag, and the rest of
    /// the document when &lt;/head&gt; never appears.
    /// </summary>
    private string GetHtmlHeader(string htmlDocument)
    {
        string[] lines = htmlDocument.Split("\n".ToCharArray());
        string header = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.ToLower().IndexOf(HEADER) != -1)
            {
                int ind;
                if (line.ToLower().IndexOf(HEADER_START) == -1)
                {
                    // Without a literal "<head>", the first ">" on the line is taken as the end of
                    // the opening tag, so content starts after it.
                    int hstart = line.ToLower().IndexOf(HEADER);
                    int str_start = line.ToLower().IndexOf(">");
                    if (str_start < hstart)
                    {
                        return null; //head is inside some element
                    }

                    header = line.Substring(str_start + 1);
                }
                else
                {
                    int hstart = line.ToLower().IndexOf(HEADER_START);
                    header = line.Substring(hstart + HEADER_START.Length);
                    header = header.Trim();
                }

                // If the closing tag is on the same line, the result is complete and the later
                // lines are not read.
                ind = header.ToLower().IndexOf(HEADER_END);
                if (ind != -1)
                {
                    header = header.Substring(0, ind);
                    header = header.Trim();
                    return header;
                }

                for (int j = i + 1; j < lines.Length; j++)
                {
                    line = lines[j];
                    int ind2 = line.ToLower().IndexOf(HEADER_END);
                    if (ind2 != -1)
                    {
                        line = line.Substring(0, ind2);
                        header = header + " " + line.Trim();
                        break;
                    }
                    else
                    {
                        header = header + " " + line.Trim();
                    }
                }

                break;
            }
        }

        return header;
    }
}
