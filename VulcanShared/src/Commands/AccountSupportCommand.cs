/*
 * Declares the Account.Support entry as a menu section. It adds no behavior beyond registering its
 * id and passing the interaction manager to MenuSectionCommandBase.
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

public class AccountSupportCommand : MenuSectionCommandBase
{
    static AccountSupportCommand()
    {
        // The id is stored per type in CommandBase.Ids by the static constructor, so it is set
        // before any instance is built.
        CommandBase.Ids[typeof(AccountSupportCommand)] = "Account.Support";
    }

    public AccountSupportCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }
}
