/*
 * Renders a small account summary: the organisation name on enterprise servers, the account's name
 * and username, the Pro or TeamBrain services expiry date, and an upgrade prompt for free users.
 * The Account parameter drives what is shown; when it is null on a non-enterprise server, only the
 * expiry line for ClientInfo's user appears. Initialize loads the logged-in user from UserManager,
 * and that user's AccountType decides whether the upgrade prompt appears. Platform purchasing
 * flags choose among three prompt forms: an in-app purchase dialog, an emailed upgrade request, or
 * an external store link. All three forms also notify OnClick.
 */
using System;
using System.Threading.Tasks;
using Venus;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using System.Diagnostics;
using VulcanShared.Control;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Model;

namespace VulcanShared.Controls;

public class AccountInfoWidget : VenusComponentBase
{
    [Inject] private IUserManager UserManager { get; set; }
    [Inject] private IServiceProvider ServiceProvider { get; set; }
    [Inject] private CloudConfiguration CloudConfiguration { get; set; }
    [Inject] private PageContainerLocator PageContainerLocator { get; set; }
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private IAllowProProvider AllowProProvider { get; set; }

    /// <summary>
    /// When set, the name, username and plan details of this account are shown; when null, only the
    /// expiry line for ClientInfo's user appears, and only on non-enterprise servers.
    /// </summary>
    [Parameter] public Account Account { get; set; }
    /// <summary>
    /// Raised when an upgrade action is clicked: before the dialog or email in the two handlers,
    /// and alongside navigation for the store link.
    /// </summary>
    [Parameter] public Action OnClick { get; set; }

    private Account _account;
    /// <summary>
    /// Null when nobody is logged in; a null user is handled like a free account, so the upgrade
    /// prompt is shown.
    /// </summary>
    private CommonUser _user;

    protected override void Initialize()
    {
        // Clears cached state when logged out, so rendering sees no user.
        if (!ClientInfo.IsLoggedIn)
        {
            _account = null;
            _user = null;
            return;
        }

        _account = ClientInfo.Account;
        // Relies on ClientInfo.Account being present whenever IsLoggedIn is true, since UserId is
        // read from it directly.
        _user = UserManager.GetUserById(_account.UserId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "-ml-2 pl-2 py-1 bg-vapp-surface-1 text-vapp-text-primary");
        if (Account != null)
        {
            // Enterprise servers show the licensed organisation name from the registered
            // TeamBrainLicense service; GetRequiredService throws if none is registered.
            if (CloudConfiguration.IsEnterpriseServer)
            {
                var license = ServiceProvider.GetRequiredService<TeamBrainLicense>();
                builder.OpenElement(2, "div");
                builder.AddContent(3, license.OrganizationName);
                builder.CloseElement();
            }

            builder.OpenElement(4, "div");
            builder.OpenElement(5, "b");
            builder.AddContent(6, Account.FirstName);
            builder.AddContent(7, " ");
            builder.AddContent(8, Account.LastName);
            builder.CloseElement();
            builder.AddContent(9, " (");
            builder.AddContent(10, Account.Username);
            builder.AddContent(11, ")");
            builder.CloseElement();
            // Expiry and upgrade details appear only outside enterprise servers.
            if (!CloudConfiguration.IsEnterpriseServer)
            {
                var licenseExpiry = AllowProProvider.GetServicesExpiry(Account.UserId);
                // The store link carries the email of ClientInfo's account rather than of the
                // Account parameter, URL-escaped, with an empty value when there is none.
                string upgradeUrl = $"https://vendor.example/store?email={Uri.EscapeDataString(ClientInfo.Account.EmailAddress ?? "")}";

                // A future expiry, compared in UTC, means services are still active. The label
                // names TeamBrain or Pro according to the account's entitlement.
                if (licenseExpiry > DateTime.UtcNow)
                {
                    var licenseText = AllowProProvider.GetAllowTeamBrain(Account.UserId)
                        ? Localizer["AccountDialog.TeamBrainServicesExpire"]
                        : Localizer["AccountDialog.ProServicesExpire"];

                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "text-sm text-vapp-text-primary");
                    builder.AddContent(14, licenseText);
                    builder.AddContent(15, ": ");
                    builder.AddContent(16, licenseExpiry.ToShortDateString());
                    builder.CloseElement();
                }

                // Only free accounts, or a missing user record, get an upgrade prompt. The lead
                // text reads as a free trial while services have not expired and as free services
                // otherwise.
                if (_user == null || _user.AccountType == AccountType.Free)
                {
                    var upgradeText = licenseExpiry > DateTime.UtcNow
                        ? Localizer["AccountDialog.FreeTrial"]
                        : Localizer["AccountDialog.FreeServices"];

                    // EnableInAppPurchasing is checked first, so it wins over
                    // HideLinksForPurchasing when both are set. The final branch falls back to an
                    // external link that opens in a new tab.
                    if (BackendPlatformInfo.EnableInAppPurchasing)
                    {
                        builder.OpenElement(17, "div");
                        builder.AddAttribute(18, "class", "text-sm text-vapp-text-primary");
                        builder.AddContent(19, upgradeText);
                        builder.AddContent(20, " - ");
                        builder.OpenElement(21, "span");
                        builder.AddAttribute(22, "class", "text-link");
                        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPurchaseDialog));
                        builder.AddContent(24, Localizer["Commands.Account.UpgradeNow"]);
                        builder.CloseElement(); // span
                        builder.CloseElement(); // content div
                    }
                    else if (BackendPlatformInfo.HideLinksForPurchasing)
                    {
                        // With purchase links hidden, clicking sends an upgrade request email
                        // instead of navigating anywhere.
                        builder.OpenElement(25, "div");
                        builder.AddAttribute(26, "class", "text-sm text-vapp-text-primary");
                        builder.AddContent(27, upgradeText);
                        builder.AddContent(28, " - ");
                        builder.OpenElement(29, "span");
                        builder.AddAttribute(30, "class", "text-link");
                        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestUpgradeAsync));
                        builder.AddContent(32, Localizer["Commands.Account.UpgradeNow"]);
                        builder.CloseElement(); // span
                        builder.CloseElement(); // content div
                    }
                    else
                    {
                        builder.OpenElement(33, "div");
                        builder.AddAttribute(34, "class", "text-sm text-vapp-text-primary");
                        builder.AddContent(35, upgradeText);
                        builder.AddContent(36, " - ");
                        builder.OpenElement(37, "a");
                        builder.AddAttribute(38, "class", "text-link");
                        builder.AddAttribute(39, "href", upgradeUrl);
                        builder.AddAttribute(40, "target", "_blank");
                        // The anchor both navigates in a new tab and raises OnClick through a
                        // component event callback.
                        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
                        builder.AddContent(42, Localizer["Commands.Account.UpgradeNow"]);
                        builder.CloseElement(); // a
                        builder.CloseElement(); // content div
                    }
                }
            }
        }
        else if (!CloudConfiguration.IsEnterpriseServer)
        {
            // Without an Account parameter, the expiry is looked up by ClientInfo's user id, and
            // no name or upgrade prompt is rendered.
            var licenseExpiry = AllowProProvider.GetServicesExpiry(ClientInfo.UserId);
            if (licenseExpiry > DateTime.UtcNow)
            {
                var licenseText = AllowProProvider.GetAllowTeamBrain(ClientInfo.UserId)
                    ? Localizer["AccountDialog.TeamBrainServicesExpire"]
                    : Localizer["AccountDialog.ProServicesExpire"];

                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "text-sm text-vapp-text-primary");
                builder.AddContent(45, licenseText);
                builder.AddContent(46, ": ");
                builder.AddContent(47, licenseExpiry.ToShortDateString());
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Notifies OnClick first, then asks the current page container to send an upgrade email for
    /// the logged-in address, marked as user-requested, with a stack trace captured at this call.
    /// </summary>
    private async Task RequestUpgradeAsync()
    {
        OnClick?.Invoke();
        await PageContainerLocator.Current.SendProUpgradeEmailAsync(ClientInfo.Account.EmailAddress, ProUpgradeReason.UserRequested, new StackTrace());
    }

    /// <summary>
    /// Notifies OnClick, then opens the purchase dialog of the current page container.
    /// </summary>
    private void ShowPurchaseDialog()
    {
        OnClick?.Invoke();
        PageContainerLocator.Current.ShowPurchaseDialog();
    }
}
