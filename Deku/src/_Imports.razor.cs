/*
 * Declares the imports and the aliases toolkit, Vulcan and BrainTab used within the Deku
 * namespace. The aliases point at the CommunityToolkit behaviors, the shared pages and the Deku
 * model's BrainTab.
 */
using Deku.Services;
using Deku.Pages;
using Deku.Services.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Controls;
using toolkit=CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Storage;
using System.Net.Http;
using Vulcan = VulcanShared.Pages;
using WelreLio.Client;
using WelreLio.Sys;
using VulcanShared.Services;
using VulcanShared.Pages;
using BrainTab = Deku.Model.BrainTab;

namespace Deku;

public class _Imports
{
    protected void Execute() { }
}
