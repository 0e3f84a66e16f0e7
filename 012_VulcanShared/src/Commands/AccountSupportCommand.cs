using System.IO.Compression;
using CommunityToolkit.Maui.ApplicationModel;
using CommunityToolkit.Maui.Core;
using DotNet.Globbing;
using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;
using SkiaSharp;
using WelreLio.Client.Model;
using WelreLio.Cloud.ApiKeys;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.DataExchange;
using WelreLio.Cloud.Management;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Cloud.Utils;
using WelreLio.Core;
using WelreLio.Core.Api;
using WelreLio.Core.Api.Factories;
using WelreLio.Core.CloudLogin.TfaLogin;
using WelreLio.Core.Exceptions;
using WelreLio.Core.Graph.Memory;
using WelreLio.Core.Graph.Memory.Serialization;
using WelreLio.Core.Graph.Search;
using WelreLio.Core.Optionals;
using WelreLio.Core.Thought;
using WelreLio.Core.Thought.AttachmentsLookup;
using WelreLio.Core.Thought.AttributeSafeValues;
using WelreLio.Core.Thought.ExportLookup;
using WelreLio.Core.Utils;
using WelreLio.Search;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Sys.TaskHandling;
using Venus;
using Venus.Commands;
using Venus.Model;
using Venus.Search.Commands.Search;
using Venus.Search.Settings;
using Plugin.StoreReview;
using ICircuitMessageBus = VulcanShared.Services.ICircuitMessageBus;
using CircuitMessageSource = VulcanShared.Services.CircuitMessageSource;
using ICircuitContext = VulcanShared.Services.ICircuitContext;

namespace VulcanShared.Commands;

/// <summary>
/// Menu section header for support items. It only registers an id and relies on the section base
/// for behaviour.
/// </summary>
public class AccountSupportCommand : MenuSectionCommandBase
{
    static AccountSupportCommand()
    {
        // Id string that groups the support entries under the account menu.
        CommandBase.Ids[typeof(AccountSupportCommand)] = "Account.Support";
    }

    public AccountSupportCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }
}
