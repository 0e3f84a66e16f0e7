/*
 * Partial component class whose code-behind holds only a framework-injected DekuUserManager.
 */
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Deku.Controls;

public partial class SyncToolbarButtons
{
    [Inject] private DekuUserManager DekuUserManager { get; set; }
}
