/*
 * Copies thoughts to the clipboard in several forms. A clipboard bundle is loaded for the ids, and
 * the copy stops if making its attachments local returns false. Otherwise the bundle, a
 * newline-separated name list and a Markdown link list are stored on ClientInfo. When IsDeku is
 * true, the serialized bundle, the names and an HTML link list go to the clipboard together
 * through DekuBridge; otherwise only the names are written as text.
 */
using System.Text;
using System.Web;
using Keza.Model;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus;

namespace VulcanShared.Commands;

internal static class ThoughtCopyHelper
{
    internal static async Task CopyThoughtsToClipboardAsync(
        List<Guid> thoughtIds,
        VulcanInteractionManager interactionManager,
        BrainContext brainContext,
        BackendPlatformInfo backendPlatformInfo)
    {
        var result = await brainContext.GetThoughtClipboardBundleAsync(thoughtIds, onlyTagAndTypeLinks: false);
        var bundle = result.Item;

        var clientLogic = interactionManager.ServiceProvider.GetRequiredService<IClientLogic>();
        var localizer = interactionManager.ServiceProvider.GetRequiredService<ILocalizer>();
        var attachmentHelper = new AttachmentDownloadHelper(
            interactionManager.ServiceProvider,
            interactionManager.ClientInfo,
            localizer,
            backendPlatformInfo,
            clientLogic);

        // A false result ends the copy before anything is stored on ClientInfo or placed on the
        // clipboard, so the values from the previous copy stay in place.
        var proceed = await attachmentHelper.EnsureBundleAttachmentsLocalAsync(bundle, brainContext, true);
        if (!proceed)
        {
            return;
        }

        interactionManager.ClientInfo.LastCopiedThoughtClipboardBundle = bundle;

        var nameSb = new StringBuilder();
        // Names follow the bundle's OrderedThoughtIdList. Ids with no matching entry in
        // NormalThoughts are skipped, so they add no empty line.
        foreach (var thoughtId in bundle.OrderedThoughtIdList)
        {
            var thought = bundle.NormalThoughts.FirstOrDefault(t => t.Id == thoughtId);
            if (thought is not null)
            {
                nameSb.AppendLine(thought.Name);
            }
        }

        // TrimEnd removes the newline left by the last AppendLine. For thoughts A and B, the
        // result is A, a newline, then B.
        interactionManager.ClientInfo.LastCopiedThoughtName = nameSb.ToString().TrimEnd();

        string remoteHost = await interactionManager.ClientInfo.GetBrainThoughtLinkRemoteHostAsync();
        var markdownSb = new StringBuilder();
        var htmlSb = new StringBuilder();

        foreach (var thoughtId in bundle.OrderedThoughtIdList)
        {
            var thought = bundle.NormalThoughts.FirstOrDefault(t => t.Id == thoughtId);
            if (thought is null) continue;

            // The link carries the cleaned-up name as an escaped name query parameter, so a name
            // like "a b" is appended as "?name=a%20b".
            string url = brainContext.MakeBrainThoughtLinkURL(thought, remoteHost, true) + "?name=" + Uri.EscapeDataString(thought.CleanedUpName);
            string escaped = MarkdownParseUtilities.EscapeMarkdownCharacters(thought.CleanedUpName, true);
            string htmlName = HttpUtility.HtmlEncode(thought.CleanedUpName);

            markdownSb.AppendLine($"[{escaped}]({url})");
            // Each HTML link ends with a br tag, so pasted links fall on separate lines. The name
            // is HTML-encoded before insertion.
            htmlSb.Append($"<a href=\"{url}\">{htmlName}</a><br>");
        }

        interactionManager.ClientInfo.LastCopiedThoughtMarkdown =
            markdownSb.ToString().TrimEnd();

        string htmlString = htmlSb.ToString().TrimEnd();

        if (backendPlatformInfo.IsDeku)
        {
            await interactionManager.DekuBridge.SetClipboardAllFormatsAsync(
                VulcanCommandBase.ThoughtTransferTypeId,
                bundle.GetSerializedBytes(),
                interactionManager.ClientInfo.LastCopiedThoughtName!,
                htmlString);
        }
        else
        {
            await interactionManager.ServiceProvider.GetRequiredService<IClipboardService>()
                .SetTextAsync(interactionManager.ClientInfo.LastCopiedThoughtName!);
        }
    }
}
