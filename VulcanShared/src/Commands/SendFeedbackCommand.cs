/*
 * Opens the feedback forum in the browser, for every deployment except an enterprise server.
 */
using System.IO.Compression;
using CommunityToolkit.Maui.Core;
using DotNet.Globbing;
using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;
using SkiaSharp;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Search;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using Plugin.StoreReview;
using VulcanShared.Pages;
using ICircuitMessageBus = VulcanShared.Services.ICircuitMessageBus;
using CircuitMessageSource = VulcanShared.Services.CircuitMessageSource;
using ICircuitContext = VulcanShared.Services.ICircuitContext;

namespace VulcanShared.Commands;

public class SendFeedbackCommand : VulcanCommandBase
{
    static SendFeedbackCommand()
    {
        CommandBase.Ids[typeof(SendFeedbackCommand)] = "Account.SendFeedback";
    }

    public SendFeedbackCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    /// <summary>
    /// Visible everywhere except the enterprise (self-hosted) app.
    /// </summary>
    public override bool IsVisible()
    {
        return !IsEnterpriseServer;
    }

    protected override void Execute()
    {
        string url = "https://forums.vendor.example/";
        // The task from OpenUrlAsync is not awaited. Execute returns before the URL has opened,
        // and any error surfaces on that task instead of here.
        UrlOpener.OpenUrlAsync(url);
    }
}
