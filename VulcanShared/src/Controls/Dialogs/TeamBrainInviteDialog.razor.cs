/*
 * Collects email addresses typed into a dialog, turns each valid address that is not yet in the
 * organization into a stored invitation, and emails that address a link built from the
 * invitation's token. SendInvitations drives the flow: ParseEmails filters the input, each address
 * is checked against the organization's users and saved, and then it is handed to
 * SendInvitationEmail, which runs the optional message through PrepareCustomMessageForEmail. The
 * private fields hold the form input and the outcome that SendInvitations sets and Hide resets.
 * OnInvitationsSent is raised when at least one email went out.
 */
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Microsoft.AspNetCore.Components;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs;

public partial class TeamBrainInviteDialog : VenusComponentBase
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Pages.TeamBrainInviteDialog");

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }

    [Inject]
    private MailManager MailManager { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }

    [Inject]
    private IServerDataConnectionManager ServerDataConnectionManager { get; set; }

    [Inject]
    private IUserManager UserManager { get; set; }

    private BaseDialog _baseDialog;
    private MenuControl _userRoleMenuControl;

    // Common state
    private bool _isSending;
    private string _emailsInput = "";
    private string _customMessage = "";
    /// <summary>
    /// Role given to every invitation in a run; ChangeUserRole replaces it and Hide puts it back to
    /// User.
    /// </summary>
    private OrganizationRole _selectedRole = OrganizationRole.User;
    private string _errorMessage = "";
    private bool _invitationComplete = false;
    private string _invitationSummary = "";
    /// <summary>
    /// Set false once a send run reaches its summary; Hide sets it back to true.
    /// </summary>
    private bool _showInviteForm = true;

    [Parameter]
    public CommonUser Invitor { get; set; }

    [Parameter]
    public Guid OrganizationId { get; set; }

    [Parameter]
    public string OrganizationName { get; set; }

    [Parameter]
    public EventCallback OnInvitationsSent { get; set; }

    public void Show()
    {
        _baseDialog.Show();
    }

    private void Hide()
    {
        _emailsInput = "";
        _customMessage = "";
        _errorMessage = "";
        _invitationComplete = false;
        _showInviteForm = true;
        _selectedRole = OrganizationRole.User;
        _baseDialog.Hide();
    }

    private async Task SendInvitations()
    {
        // Cleared first so an error from an earlier attempt does not stay on screen after a later
        // run.
        _errorMessage = "";

        // Parse and validate emails
        List<string> emailList = ParseEmails(_emailsInput);
        // The list is empty when the input is blank or no piece matches the pattern; returning
        // here means _isSending is never set.
        if (emailList.Count == 0)
        {
            _errorMessage = Localizer["TeamBrainInviteDialog.NoValidEmails"];
            logger.Warn(LogMessage.Create("No valid emails provided for invitation."));
            return;
        }

        // Stays true for the whole loop; the finally block clears it and calls StateHasChanged on
        // every path, exceptions included.
        _isSending = true;

        try
        {
            int successCount = 0;
            List<string> failedEmails = [];

            // Process each email
            foreach (string email in emailList)
            {
                // Check if user already exists in the organization
                List<CommonUser> existingUsersInOrg = [.. UserManager.GetUsersByOrganizationId(OrganizationId)];
                if (existingUsersInOrg.Any(u => u.EmailAddress.Equals(email, StringComparison.OrdinalIgnoreCase)))
                {
                    failedEmails.Add(email);
                    logger.Warn(LogMessage.Create($"User with email {email} already exists in the organization."));
                    continue;
                }

                using ServerDataConnection conn = ServerDataConnectionManager.GetConnection(nameof(SendInvitations));

                // Create and save the invitation
                TeamBrainInvitation invitation = TeamBrainInvitation.Create(OrganizationId, email, _selectedRole);
                // The invitation is saved before the email is tried, so an address whose email
                // fails still has a stored invitation.
                await conn.InsertAsync(invitation);
                await conn.SaveChangesAsync();

                // Send the invitation email
                bool emailSent = await SendInvitationEmail(invitation);
                // SendInvitationEmail returns false instead of throwing, so a mail failure is
                // counted and the loop goes on. A database exception instead jumps to the catch
                // and skips the remaining addresses.
                if (emailSent)
                {
                    successCount++;
                }
                else
                {
                    failedEmails.Add(email);
                }
            }

            // Create summary message
            _invitationComplete = true;
            _showInviteForm = false;

            if (successCount > 0)
            {
                // The singular or plural key is chosen by count. For example, with 2 sent and 1
                // existing member the summary reads "2 <InvitationsSent>. 1 <InvitationFailed>.".
                _invitationSummary = $"{successCount} {(successCount == 1 ? Localizer["TeamBrainInviteDialog.InvitationSent"] : Localizer["TeamBrainInviteDialog.InvitationsSent"])}";

                if (failedEmails.Count > 0)
                {
                    _invitationSummary += $". {failedEmails.Count} {(failedEmails.Count == 1 ? Localizer["TeamBrainInviteDialog.InvitationFailed"] : Localizer["TeamBrainInviteDialog.InvitationsFailed"])}.";
                }

                await OnInvitationsSent.InvokeAsync();
            }
            else
            {
                _invitationSummary = Localizer["TeamBrainInviteDialog.AllInvitationsFailed"];
            }
        }
        catch (Exception ex)
        {
            // An exception thrown inside the loop skips the summary, so the form stays visible
            // with this error.
            _errorMessage = Localizer["TeamBrainInviteDialog.ErrorSendingInvitations"];
            logger.Error(LogMessage.Create($"Error sending invitations: {ex.Message}", ex));
        }
        finally
        {
            _isSending = false;
            StateHasChanged();
        }
    }

    private List<string> ParseEmails(string input)
    {
        List<string> result = [];

        if (string.IsNullOrWhiteSpace(input))
        {
            return result;
        }

        // Split by commas, semicolons, or new lines
        string[] emails = input.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

        // Email validation regex
        Regex emailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);

        foreach (string email in emails)
        {
            string trimmedEmail = email.Trim();
            if (emailRegex.IsMatch(trimmedEmail))
            {
                result.Add(trimmedEmail);
            }
        }
        return result;
    }

    private async Task<bool> SendInvitationEmail(TeamBrainInvitation invitation)
    {
        try
        {
            // The link is the app's base URI without its trailing slash, followed by the account
            // path and the invitation token.
            string invitationUrl = $"{NavigationManager.BaseUri.TrimEnd('/')}/account/teambrain-invite/{invitation.Token}";
            string senderName = $"{Invitor.FirstName} {Invitor.LastName}";

            // Prepare the custom message - ensure proper HTML formatting
            string formattedMessage = PrepareCustomMessageForEmail(_customMessage);

            MailManager.SendInvitedToTeamBrainOrganizationEmail(
                invitation.Email,
                senderName,
                OrganizationName,
                formattedMessage,
                invitationUrl);

            return true;
        }
        catch
        {
            // Any exception while building the link or sending the mail is turned into false for
            // the caller's failure count.
            return false;
        }
    }

    /// <summary>
    /// Prepares custom message for email by HTML encoding it and converting line breaks
    /// </summary>
    private string PrepareCustomMessageForEmail(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return string.Empty;
        }

        // Simply HTML encode the message and convert line breaks
        // No Markdown conversion to keep things simple
        message = System.Web.HttpUtility.HtmlEncode(message);
        // Encoding happens first, so the inserted <br /> tags are the only raw markup. For
        // example, "a<b\nc" becomes "a&lt;b<br />c".
        return message.Replace("\n", "<br />");
    }

    private void ChangeUserRole(OrganizationRole role)
    {
        _selectedRole = role;
        // The menu is closed right after a role is picked.
        _userRoleMenuControl.HideMenu();
    }
}
