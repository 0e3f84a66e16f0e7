/*
 * Renders one account's user summary and a card for each license group the user can administer or
 * is assigned to, with controls to manage seats, roles, voiding and payment info.
 * RefreshLicenseGroups loads the data: it reloads the user, merges adminable and assigned groups
 * into one list, hides old or voided groups unless ShowAdminInfo is set, and requests a re-render.
 * Every action that changes data (role change, member removal, void, adding a user) ends by
 * calling it. BuildRenderTree draws from those cached lists, and its helpers query members and
 * users while rendering. Dialog references exist only after a render, and _licenseGroupToAddTo
 * carries the chosen group from AddUser to the dialog's submit callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls
{
    public class SubscriptionManagementControl : ComponentBase
    {
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.SubscriptionManagementControl");

        /// <summary>
        /// Groups whose seats and members this account may manage; membership here decides whether
        /// a card shows management controls or only an "assigned by" line.
        /// </summary>
        private List<LicenseGroup> _adminableLicenseGroups = new List<LicenseGroup>();
        private List<LicenseGroup> _assignedLicenseGroups = new List<LicenseGroup>();
        private List<LicenseGroup> _hiddenLicenseGroups = new List<LicenseGroup>();
        /// <summary>
        /// Adminable groups followed by assigned groups not already present by Id, minus hidden
        /// ones; RefreshLicenseGroups clears and refills this same instance rather than replacing
        /// it.
        /// </summary>
        private List<LicenseGroup> _unionLicenseGroups = new List<LicenseGroup>();
        private VulcanInteractionManager _interactionManager;
        private CommonUser _user;

        [CascadingParameter] 
        public IPageContext PageContext { get; set; }

        [Parameter]
        public WelreLio.Client.Model.Account Account { get; set; }

        [Parameter]
        public bool ShowAdminInfo { get; set; }

        /// <summary>
        /// Rebuilt on every access; MemberTypeChanged relies on the Admin entry's text matching the
        /// localized Admin string exactly.
        /// </summary>
        private List<string> MemberTypes => new List<string> { Localizer["SubscriptionManagementDialog.Admin"], Localizer["SubscriptionManagementDialog.User"] };

        [Inject]
        private IServiceProvider ServiceProvider { get; set; }

        [Inject]
        private UserManagementUtils UserManagementUtils { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private SubscriptionManager SubscriptionManager { get; set; }

        [Inject]
        private LicenseManager LicenseManager { get; set; }

        [Inject]
        private ILocalizer Localizer { get; set; }

        [Inject]
        private Venus.VenusSession VenusSession { get; set; }

        [Inject]
        private IUserManager UserManager { get; set; }

        /// <summary>
        /// Set by component reference capture in BuildRenderTree, so these stay null until the
        /// first render has completed.
        /// </summary>
        private SelectUserByEmailDialog _selectUserDialog;
        private PaymentInfoDialog _paymentInfoDialog;
        private LicenseGroup _licenseGroupToAddTo;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // _user is assigned only in RefreshLicenseGroups, which OnParametersSet runs before
            // each render, so null here means no user was found for Account.UserId.
            if (_user == null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "h3");
                builder.AddContent(2, Account.EmailAddress);
                builder.CloseElement();
                // Returning early also skips both dialogs, so no group actions are possible for a
                // missing user.
                builder.AddMarkupContent(3, "<div class=\"pt-2\">Could not find user.</div>");
                return;
            }

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "pb-8 text-center");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "h3");
            builder.AddContent(14, Account.EmailAddress);
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "pt-2");
            builder.AddContent(17, "Account Type: ");
            builder.AddContent(18, _user.AccountType);
            builder.AddContent(19, ". ");
            builder.AddContent(20, _user.ServicesInfoText);
            builder.AddMarkupContent(21, ".<br>Perpetual License: ");
            builder.AddContent(22, _user.GetPerpetualVersionInfoText(UserManagementUtils));
            builder.AddContent(23, ".");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "flex flex-col gap-4");

            // Sequence numbers 100 and up belong to RenderLicenseGroup and 200 and up to
            // RenderMember, keeping them apart from this method's 0 to 44 range.
            foreach (var group in _unionLicenseGroups)
            {
                RenderLicenseGroup(builder, group);
            }

            if (_unionLicenseGroups.Count == 0)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "text-center");
                builder.AddContent(34, Localizer["SubscriptionManagementDialog.NoSubscriptionsOrLicenses"]);
                builder.CloseElement();
            }

            // Only non-empty when ShowAdminInfo is false, because the admin branch of
            // RefreshLicenseGroups clears this list.
            if (_hiddenLicenseGroups.Count > 0)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "text-center");
                builder.AddContent(37, _hiddenLicenseGroups.Count);
                builder.AddContent(38, " service only subscriptions that expired more than a year ago are not shown.");
                builder.CloseElement();
            }

            builder.CloseElement();

            // The dialog's submit is routed to AddUserToGroupAsync, which reads the group that
            // AddUser stored before opening it.
            builder.OpenComponent<SelectUserByEmailDialog>(40);
            builder.AddComponentParameter(41, "OnSubmitAsync", new Func<string, Task>(AddUserToGroupAsync));
            builder.AddComponentReferenceCapture(42, value => _selectUserDialog = (SelectUserByEmailDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<PaymentInfoDialog>(43);
            builder.AddComponentReferenceCapture(44, value => _paymentInfoDialog = (PaymentInfoDialog)value);
            builder.CloseComponent();
        }

        private void RenderLicenseGroup(RenderTreeBuilder builder, LicenseGroup group)
        {
            // Expiration is compared against UTC now, so a stored local time would shift the
            // expired/active boundary.
            bool isExpired = group.Expiration < DateTime.UtcNow;
            var members = LicenseManager.GetLicenseGroupMembers(group.Id);
            int usedSeats = members.Count;
            // Example: 3 members and 5 licenses give true; a group with 0 licenses can never have
            // free seats, so voided groups get no Add User button.
            bool hasFreeSeats = usedSeats < group.Licenses;

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "border border-vapp-border rounded-lg " + (isExpired ? "bg-vapp-surface-danger" : ""));

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "flex flex-row items-center gap-4 border-b border-vapp-border px-2");

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "grow-0");
            builder.AddContent(106, LicenseManager.GetProductNameFromSku(group.Sku));
            if (ShowAdminInfo)
            {
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", "pl-2 text-vapp-text-secondary text-sm");
                builder.AddContent(109, "(#");
                builder.AddContent(110, group.SubscriptionId);
                builder.AddContent(111, ")");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(112, "<div class=\"grow\"></div>");

            if (!isExpired)
            {
                // Highlighted only when under 15 days remain and the pay status is not "ACTIVE";
                // for example, 10 days left with an active payment stays unhighlighted.
                bool expiresSoon = group.Expiration - DateTime.UtcNow < TimeSpan.FromDays(15) && group.PayStatus != "ACTIVE";
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "grow-0 " + (expiresSoon ? "text-vapp-accent-danger" : ""));
                builder.AddContent(115, Localizer["SubscriptionManagementDialog.Expires"]);
                builder.AddContent(116, " ");
                builder.AddContent(117, $"{group.Expiration:yyyy-MM-dd}");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "grow-0");
                builder.AddContent(120, Localizer["SubscriptionManagementDialog.Expired"]);
                builder.AddContent(121, " ");
                builder.AddContent(122, $"{group.Expiration:yyyy-MM-dd}");
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "p-2");

            // A group that is both adminable and assigned appears once, in its management form,
            // because the union keeps the adminable copy.
            if (_adminableLicenseGroups.Any(g => g.Id == group.Id))
            {
                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "class", "flex place-items-center pb-2");

                // A license count of zero is treated as voided: seat usage and the Void button are
                // replaced by the voided label.
                if (group.Licenses > 0)
                {
                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "grow-0");
                    builder.AddContent(129, usedSeats);
                    builder.AddContent(130, "/");
                    builder.AddContent(131, group.Licenses);
                    builder.AddContent(132, " ");
                    builder.AddContent(133, Localizer["SubscriptionManagementDialog.SeatsUsed"]);
                    builder.CloseElement();

                    if (ShowAdminInfo)
                    {
                        builder.OpenElement(134, "div");
                        builder.AddAttribute(135, "class", "grow-0 btn-quiet px-2 py-0 w-16 ml-2");
                        // The Void action is offered only in the admin view and only for groups
                        // that still have licenses.
                        builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmVoid(group)));
                        builder.AddContent(137, Localizer["SubscriptionManagementDialog.Void"]);
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(138, "div");
                    builder.AddContent(139, Localizer["SubscriptionManagementDialog.Voided"]);
                    builder.CloseElement();
                }

                builder.AddMarkupContent(140, "<div class=\"grow\"></div>");

                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "grow-0");
                // The payment info button appears only for groups whose pay status is exactly
                // "ACTIVE"; otherwise the wrapper div stays empty.
                if (group.PayStatus == "ACTIVE")
                {
                    builder.OpenElement(143, "div");
                    builder.AddAttribute(144, "class", "btn px-2 py-0");
                    builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPaymentInfo(group)));
                    builder.AddContent(146, Localizer["SubscriptionManagementDialog.PaymentInfo"]);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();

                foreach (var member in members)
                {
                    // Null entries in the member list are skipped rather than rendered.
                    if (member != null)
                    {
                        RenderMember(builder, member);
                    }
                }

                if (hasFreeSeats)
                {
                    builder.OpenElement(147, "div");
                    builder.AddAttribute(148, "class", "flex justify-center");
                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "btn-quiet px-2 py-0 inline-block w-fit");
                    builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddUser(group)));
                    builder.AddContent(152, Localizer["SubscriptionManagementDialog.AddUser"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // Non-adminable groups show who assigned them, looked up through the group's owner
                // id.
                var owner = UserManager.GetUserById(group.OwnerId);
                // The localized template is split at its first "{0}" into at most two pieces so
                // the owner can be inserted as a clickable span; for example "Assigned by {0}."
                // gives "Assigned by " and ".". Without a placeholder there is one piece and the
                // owner follows the whole text.
                string[] parts = Localizer["SubscriptionManagementDialog.AssignedBy"].Split("{0}", 2, StringSplitOptions.None);

                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "text-vapp-text-secondary");
                builder.AddContent(155, parts[0]);
                if (owner != null)
                {
                    builder.OpenElement(156, "span");
                    builder.AddAttribute(157, "class", "text-link");
                    builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToUserAsync(owner.Id)));
                    builder.AddContent(159, owner.DisplayIdText);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(160, "[Deleted User]");
                }
                // Guards the single-piece case so an index past the end is never read.
                builder.AddContent(161, parts.Length > 1 ? parts[1] : "");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one member row in one of three forms: a deleted-user placeholder when the user
        /// lookup fails, plain text for the account this control shows, or a link that navigates to
        /// another user. Every row then gets a role dropdown and a remove button.
        /// </summary>
        private void RenderMember(RenderTreeBuilder builder, LicenseGroupMember member)
        {
            var user = UserManager.GetUserById(member.UserId);

            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "flex place-items-center");

            if (user == null)
            {
                builder.AddMarkupContent(202, "<div class=\"grow-0 break-words\" style=\"max-width: calc(100% - 150px);\">[Deleted User]</div>");
            }
            else if (member.UserId == _user.Id)
            {
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "grow-0 break-words");
                builder.AddAttribute(205, "style", "max-width: calc(100% - 150px);");
                builder.AddContent(206, user.DisplayIdText);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(207, "div");
                builder.AddAttribute(208, "class", "grow-0 break-words text-link");
                builder.AddAttribute(209, "style", "max-width: calc(100% - 150px);");
                builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToUserAsync(member.UserId)));
                builder.AddContent(211, user.DisplayIdText);
                builder.CloseElement();
            }

            builder.AddMarkupContent(212, "<div class=\"grow\"></div>");

            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "grow-0");
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "flex place-items-center ml-6 gap-2");

            builder.OpenComponent<SelectDropDownControl>(217);
            builder.AddComponentParameter(218, "Class", "py-1");
            // The label shows the member's current role; choosing an item sends its text to
            // MemberTypeChanged.
            builder.AddComponentParameter(219, "Label", member.IsAdmin ? Localizer["SubscriptionManagementDialog.Admin"] : Localizer["SubscriptionManagementDialog.User"]);
            builder.AddComponentParameter(220, "Items", MemberTypes);
            builder.AddComponentParameter(221, "OnItemClickedAsync", new Func<string, Task>(type =>
            {
                MemberTypeChanged(member, type);
                return Task.CompletedTask;
            }));
            builder.CloseComponent();

            builder.OpenComponent<CompactButton>(222);
            builder.AddComponentParameter(223, "Label", (string)Localizer["SubscriptionManagementDialog.RemoveUser"]);
            builder.AddComponentParameter(224, "FAIcon", "close");
            // The user passed here may be null for a deleted user; ConfirmRemoveMember substitutes
            // a placeholder for the email.
            builder.AddComponentParameter(225, "OnClickCallback", EventCallback.Factory.Create(this, () => ConfirmRemoveMember(member, user)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Runs before each render that follows a parameter change, so the cached lists and _user
        /// are populated before BuildRenderTree first reads them.
        /// </summary>
        protected override void OnParametersSet()
        {
            RefreshLicenseGroups();
        }

        /// <summary>
        /// The interaction manager is resolved once, after the first render; GetService returns
        /// null when the type is not registered, and GoToUserAsync then falls back to
        /// NavigationManager.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                _interactionManager = ServiceProvider.GetService<VulcanInteractionManager>();

                if (_interactionManager != null)
                {
                    _interactionManager.Initialize(PageContext);
                }
            }
        }

        /// <summary>
        /// Any selection whose text differs from the localized Admin label makes the member a
        /// regular user. The member object is changed in place and then persisted before the lists
        /// are reloaded.
        /// </summary>
        private void MemberTypeChanged(LicenseGroupMember member, string type)
        {
            bool isAdmin = type == Localizer["SubscriptionManagementDialog.Admin"];
            member.IsAdmin = isAdmin;
            LicenseManager.Update(member);
            RefreshLicenseGroups();
        }

        /// <summary>
        /// Shows an OK/Cancel alert whose callback array matches the buttons by position: OK
        /// removes the member and Cancel has no action. The returned task completes at once, before
        /// the user answers.
        /// </summary>
        private Task ConfirmRemoveMember(LicenseGroupMember member, CommonUser user)
        {
            var email = user != null ? user.EmailAddress : "[Deleted User]";

            VenusSession.DisplayAlert(Localizer.Format("SubscriptionManagementDialog.ConfirmLicenseRemoval", email), Localizer["SubscriptionManagementDialog.RemoveUser"], new[] { Localizer["Button.OK"], Localizer["Button.Cancel"] }, new Func<Task>[] { async () => RemoveMember(member), null }, true, false);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same confirmation pattern as member removal; the void runs only if OK is chosen.
        /// </summary>
        private void ConfirmVoid(LicenseGroup group)
        {
            VenusSession.DisplayAlert(Localizer.Format("SubscriptionManagementDialog.ConfirmVoid", group.SubscriptionId), Localizer["SubscriptionManagementDialog.Void"], new[] { Localizer["Button.OK"], Localizer["Button.Cancel"] }, new Func<Task>[] { async () => VoidLicenseGroupAsync(group), null }, true, false);
        }

        /// <summary>
        /// The removed user's license info is refreshed first, then RefreshLicenseGroups refreshes
        /// this account's own info and lists.
        /// </summary>
        private void RemoveMember(LicenseGroupMember member)
        {
            LicenseManager.Remove(member);
            UserManager.UpdateLicenseInfo(member.UserId);
            RefreshLicenseGroups();
        }

        private async Task VoidLicenseGroupAsync(LicenseGroup group)
        {
            // Lists are reloaded whatever the outcome, and the returned message is shown in a
            // follow-up alert.
            var (success, message) = await SubscriptionManager.VoidSubscriptionAsync(group.SubscriptionId);

            RefreshLicenseGroups();

            VenusSession.DisplayAlert(Localizer.Format("SubscriptionManagementDialog.VoidResult", message), Localizer["SubscriptionManagementDialog.Void"]);
        }

        /// <summary>
        /// Public so a parent can force a reload; it ends with StateHasChanged, so callers need no
        /// separate render request.
        /// </summary>
        public void RefreshLicenseGroups()
        {
            // License info is updated before the user is read, so the summary text and perpetual
            // license info reflect the current state.
            UserManager.UpdateLicenseInfo(Account.UserId);
            _user = UserManager.GetUserById(Account.UserId);

            _adminableLicenseGroups = LicenseManager.GetAdminableLicenseGroups(Account.UserId, ShowAdminInfo);
            _assignedLicenseGroups = LicenseManager.GetAssignedLicenseGroups(Account.UserId, ShowAdminInfo);

            // Order is adminable groups first, then new assigned groups; for example adminable {A,
            // B} and assigned {B, C} give {A, B, C}, compared by Id.
            _unionLicenseGroups.Clear();
            _unionLicenseGroups.AddRange(_adminableLicenseGroups);

            foreach (var group in _assignedLicenseGroups)
            {
                if (!_unionLicenseGroups.Any(g => g.Id == group.Id))
                {
                    _unionLicenseGroups.Add(group);
                }
            }

            if (!ShowAdminInfo)
            {
                // Hidden: groups that expired more than 365 days ago and do not allow perpetual
                // use, plus any group with zero licenses not already in the list.
                _hiddenLicenseGroups = _unionLicenseGroups.Where(g => (DateTime.UtcNow - g.Expiration) > TimeSpan.FromDays(365) && !g.AllowPerpetual).ToList();
                _hiddenLicenseGroups.AddRange(_unionLicenseGroups.Where(g => g.Licenses == 0 && !_hiddenLicenseGroups.Contains(g)).ToList());

                // Removal matches by reference, which works because the hidden entries were taken
                // from this same list.
                _unionLicenseGroups.RemoveAll(g => _hiddenLicenseGroups.Contains(g));
            }
            else
            {
                _hiddenLicenseGroups.Clear();
            }

            StateHasChanged();
        }

        private async Task AddUserToGroupAsync(string email)
        {
            // The adder is named with the localized administrator label for internal accounts and
            // with the account's first and last name otherwise. The target group is whatever
            // AddUser stored last.
            await LicenseManager.AddUserToGroupAsync(UserManager as VulcanUserManager, _licenseGroupToAddTo, email,
                Account.IsWelreLioInternalUser ? Localizer["SubscriptionManagementDialog.WelreLioAdministrator"] : Account.FirstName + " " + Account.LastName, false, false);

            RefreshLicenseGroups();
        }

        /// <summary>
        /// Stores the group for AddUserToGroupAsync before opening the dialog; this needs a
        /// completed render so that _selectUserDialog has been captured.
        /// </summary>
        private void AddUser(LicenseGroup group)
        {
            _licenseGroupToAddTo = group;
            _selectUserDialog.Show();
        }

        /// <summary>
        /// Needs a completed render, since the payment dialog reference is captured during
        /// rendering.
        /// </summary>
        private void ShowPaymentInfo(LicenseGroup group)
        {
            _paymentInfoDialog.Show(group);
        }

        /// <summary>
        /// Both paths target the route /user/{id}; the interaction manager is used when available,
        /// otherwise the browser navigates directly.
        /// </summary>
        private async Task GoToUserAsync(Guid userId)
        {
            if (_interactionManager != null)
            {
                await _interactionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs($"/user/{userId}", false, false, false));
            }
            else
            {
                NavigationManager.NavigateTo($"/user/{userId}");
            }
        }
    }
}
