/*
 * Declares the Account.NoteRecoveryFiles menu section. It is shown only on the mobile backend
 * while NoteRecoveryFileLocator finds at least one recovery file.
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

public class NoteRecoveryFilesCommand : MenuSectionCommandBase
{
    static NoteRecoveryFilesCommand()
    {
        CommandBase.Ids[typeof(NoteRecoveryFilesCommand)] = "Account.NoteRecoveryFiles";
    }

    public NoteRecoveryFilesCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // The platform check comes first, so the directory scan runs only on the mobile backend.
        // The condition matches ClearNoteRecoveryFilesCommand's visibility.
        return BackendPlatformInfo.IsDekuMobile
            && NoteRecoveryFileLocator.HasRecoveryFiles(InteractionManager);
    }
}
