/*
 * Builds HTML emails from stored message templates and sends them over SMTP. Each public send
 * method picks a template type and subject, fetches the template from the provider and fills its
 * $Key$ tokens. It then adds a BCC for whitelisted types and, in development, redirects the mail
 * to the test address before handing it to SendSmtpMailMessage. That method chooses the primary or
 * alternate SMTP settings. Template lookup failures rethrow, while a missing SMTP host or a send
 * error comes back as an error inside a BasicResponse.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web;

namespace WelreLio.Cloud.Core
{
    public sealed class MailManager
    {
        /// <summary>
        /// Read on every send for the front-end URL, enterprise flag, BCC and sender addresses and
        /// both SMTP setting groups; only the development flag and test address are copied once in
        /// the constructor.
        /// </summary>
        readonly CloudConfiguration cloudConfiguration;
        readonly IMessageTemplateProvider messageTemplateProvider;

        readonly bool isDevelopment;
        readonly string testEmailAddress;

        static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.MailManager");

        /// <summary>
        /// BCC copies go only to these template types; both send paths check this list before the
        /// development override clears the BCC.
        /// </summary>
        static readonly MessageTemplateType[] WHITELISTED_BCC_MESSAGE_TYPES = [
            MessageTemplateType.LicenseAssigned,
            MessageTemplateType.AccessGranted
        ];

        /// <summary>
        /// Captures the development flag and test address at construction, so later changes to
        /// those configuration values do not affect an existing instance.
        /// </summary>
        public MailManager(CloudConfiguration cloudConfiguration, IMessageTemplateProvider messageTemplateProvider)
        {
            this.cloudConfiguration = cloudConfiguration;
            this.messageTemplateProvider = messageTemplateProvider;

            isDevelopment = cloudConfiguration.IsDevelopment;
            testEmailAddress = cloudConfiguration.TestEmailAddress ?? string.Empty;

            // In development every message is redirected to testEmailAddress, so a blank value is
            // replaced with a fixed fallback to keep the recipient non-empty.
            if (isDevelopment && string.IsNullOrWhiteSpace(testEmailAddress))
            {
                testEmailAddress = "support@vendor.example";
                logger.Warn(LogMessage.Create("A test email address has not been configured. Using support@vendor.example as fallback."));
            }
        }
        /// <summary>
        /// Keys starting with an underscore are inserted without HTML encoding, so _ServerAddress
        /// stays a usable link: FrontEndBaseUrl followed by /brains/ and the brain Guid.
        /// TeamBrainRequiredMessage maps to an empty string, which blanks that token in the
        /// template.
        /// </summary>
        public BasicResponse SendAccessGrantedEmail(string fromUser, Guid brainId, string brainName, string newUserEmailAddress, AccessType accessType, bool useSmtpAlt)
        {
            var map = new Dictionary<string, string> {
                { "FromUser", fromUser },
                { "AccessLevel", accessType.ToString()},
                { "BrainName", brainName },
                { "_ServerAddress", $"{cloudConfiguration.FrontEndBaseUrl}/brains/{brainId}" },
                { "PageName", "Brains" },
                { "TeamBrainRequiredMessage", "" }
            };

            return SendMessage(newUserEmailAddress,
                               MessageTemplateType.AccessGranted,
                               map,
                               useSmtpAlt);
        }

        /// <summary>
        /// _CustomMessage and _InviteLink are underscore-prefixed, so they go into the body raw
        /// rather than HTML-encoded. This invitation always uses the primary SMTP settings.
        /// </summary>
        public BasicResponse SendInvitedToTeamBrainOrganizationEmail(string emailAddress,
                                                                          string invitorName,
                                                                          string organizationName,
                                                                          string customMessage,
                                                                          string inviteLink)
        {
            var map = new Dictionary<string, string> {
                { "FromUser", invitorName },
                { "OrganizationName", organizationName },
                { "_CustomMessage", customMessage },
                { "_InviteLink", inviteLink }
            };

            // A null or empty custom message selects the plain invitation template; the map still
            // carries _CustomMessage either way.
            var templateType = string.IsNullOrEmpty(customMessage)
                ? MessageTemplateType.AddedToTeamBrainOrganization
                : MessageTemplateType.AddedToTeamBrainOrganizationWithCustomMessage;

            return SendMessage(emailAddress,
                               templateType,
                               map,
                               false);
        }

        /// <summary>
        /// Builds the subject and body for a template type, then sends it. Several subjects read
        /// map["FromUser"] or map["BrainName"], so callers must supply those keys or a
        /// KeyNotFoundException is thrown. Types not listed in the switch, such as
        /// WelcomeToTeamBrain and WelcomeToTeamBrainTrial, throw instead of sending.
        /// </summary>
        public BasicResponse SendMessage(string emailAddress,
                                         MessageTemplateType messageType,
                                         Dictionary<string, string> map,
                                         bool useSmtpAlt)
        {
            string subject;
            switch (messageType)
            {
                case MessageTemplateType.Activation:
                    subject = "Welcome to WelreLio";
                    break;
                case MessageTemplateType.NewUserLicenseAssigned:
                    // Outside an enterprise server this type gets the same subject as a created
                    // account; on an enterprise server it names the sender like LicenseAssigned.
                    if (!cloudConfiguration.IsEnterpriseServer)
                        subject = "WelreLio Account Created";
                    else
                        subject = "License for WelreLio from " + map["FromUser"];
                    break;
                case MessageTemplateType.LicenseAssigned:
                    subject = "License for WelreLio from " + map["FromUser"];
                    break;
                case MessageTemplateType.AddedToTeamBrainPurchase:
                    subject = map["FromUser"] + " has added you to a TeamBrain Organization";
                    break;
                case MessageTemplateType.AddedToTeamBrainOrganization:
                case MessageTemplateType.AddedToTeamBrainOrganizationWithCustomMessage:
                    subject = map["FromUser"] + " has invited you to a TeamBrain Organization";
                    break;
                case MessageTemplateType.TeamBrainTrialAssigned:
                    subject = map["FromUser"] + " has added you to a TeamBrain Trial";
                    break;
                case MessageTemplateType.AccountCreated:
                    subject = "WelreLio Account Created";
                    break;
                case MessageTemplateType.AccountSetupFromSale:
                    subject = "WelreLio Account Created";
                    break;
                case MessageTemplateType.AccountSetupFromTeamBrainTrial:
                    subject = map["FromUser"] + " has added you to a TeamBrain Trial";
                    break;
                case MessageTemplateType.AccountSetupFromTeamBrainPurchase:
                    subject = map["FromUser"] + " has added you to a TeamBrain Organization";
                    break;
                case MessageTemplateType.PasswordReset:
                    subject = "Password Reset";
                    break;
                case MessageTemplateType.InviteViewBrain:
                    subject = map["FromUser"] + " sent you " + map["BrainName"];
                    break;
                case MessageTemplateType.AccessGranted:
                    subject = map["FromUser"] + " has granted you access to " + map["BrainName"];
                    break;
                case MessageTemplateType.VerifyEmailAddress:
                    subject = "WelreLio Email Address Verification";
                    break;
                case MessageTemplateType.TwoFactorAuthEnabled:
                    subject = "Two-factor Authentication Enabled";
                    break;
                case MessageTemplateType.TwoFactorAuthDisabled:
                    subject = "Two-factor Authentication Disabled";
                    break;
                case MessageTemplateType.TwoFactorAuthUpdated:
                    subject = "Two-factor Authentication Updated";
                    break;
                default:
                    throw new Exception("Invalid message type: " + messageType.ToString());
            }

            string messageTemplate = null;

            // A lookup failure is logged with the full exception and rethrown, so the caller gets
            // an exception rather than an error response.
            try
            {
                messageTemplate = messageTemplateProvider.GetMessageTemplate(messageType);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error while getting message template for message type {messageType}: {ex}"));
                throw;
            }

            // Every key replaces all occurrences of $Key$. Values are HTML-encoded unless the key
            // starts with an underscore; for example, FromUser "A & B" becomes "A &amp; B", while
            // _InviteLink is inserted unchanged.
            foreach (var key in map.Keys)
            {
                string value = map[key];

                if (!key.StartsWith("_", StringComparison.InvariantCulture))
                    value = HttpUtility.HtmlEncode(value);

                messageTemplate = messageTemplate.Replace("$" + key + "$",
                                                        value);
            }

            var bccAddress = "";

            // Non-whitelisted types keep the empty string, which SendSmtpMailMessage treats as no
            // BCC.
            if (WHITELISTED_BCC_MESSAGE_TYPES.Contains(messageType))
            {
                bccAddress = cloudConfiguration.SmtpBccAddress;
            }

            // The redirect happens after the template is filled, so the test inbox sees the real
            // subject and body; the BCC is dropped so no copy leaves the test setup.
            if (isDevelopment)
            {
                emailAddress = testEmailAddress;
                bccAddress = null;
            }


            return SendSmtpMailMessage(emailAddress,
                                       cloudConfiguration.SmtpDefaultFromAddress,
                                       bccAddress,
                                       subject,
                                       messageTemplate,
                                       useSmtpAlt);
        }

        /// <summary>
        /// Skips SendMessage and its subject switch, choosing the subject from the trial flag. The
        /// template comes from the trial flag combined with whether otherTeamMembers has entries.
        /// For example, a trial with two members uses TeamBrainTrialAssigned, while a purchase with
        /// no members uses WelcomeToTeamBrain. otherTeamMembers must not be null, since Count is
        /// read.
        /// </summary>
        public BasicResponse SendWelcomeToTeamBrainMessage(string emailAddress,
                                                           string firstName,
                                                           List<string> otherTeamMembers,
                                                           bool isTeamBrainTrial,
                                                           bool useSmtpAlt)
        {
            var subject = isTeamBrainTrial
                ? "Welcome to your TeamBrain Trial"
                : "Welcome to your TeamBrain Organization";

            var hasOtherTeamMembers = otherTeamMembers.Count > 0;

            MessageTemplateType messageTemplateType;

            if (isTeamBrainTrial)
            {
                messageTemplateType = hasOtherTeamMembers
                    ? MessageTemplateType.TeamBrainTrialAssigned
                    : MessageTemplateType.WelcomeToTeamBrainTrial;
            }
            else
            {
                messageTemplateType = hasOtherTeamMembers
                    ? MessageTemplateType.AddedToTeamBrainPurchase
                    : MessageTemplateType.WelcomeToTeamBrain;
            }
            string messageTemplate = null;
            try
            {
                messageTemplate = messageTemplateProvider.GetMessageTemplate(messageTemplateType);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error while getting message template for message type {messageTemplateType}: {ex}"));
                throw;
            }

            // The list is built even when there are no members, producing an empty ul. Each
            // address is HTML-encoded here because the finished fragment is inserted without
            // further encoding.
            var sbOtherTeamMembers = new StringBuilder();
            sbOtherTeamMembers.Append(@"<ul style=""margin-top: 0; margin-bottom: 0;"">");
            foreach (var teamMemberEmail in otherTeamMembers)
            {
                sbOtherTeamMembers.Append($@"<li><span style=""color: #ffffff;"">{HttpUtility.HtmlEncode(teamMemberEmail)}</span></li>");
            }
            sbOtherTeamMembers.Append("</ul>");

            var teamMembersHtml = sbOtherTeamMembers.ToString();

            // Only $FirstName$ and $OtherTeamMembers$ are substituted on this path; any other
            // tokens in the template remain as written.
            messageTemplate = messageTemplate.Replace("$FirstName$",
                                      HttpUtility.HtmlEncode(firstName));

            messageTemplate = messageTemplate.Replace("$OtherTeamMembers$",
                                                      teamMembersHtml);

            var bccAddress = "";

            // With the whitelist as declared, none of the four template types chosen above is in
            // it, so bccAddress stays empty here outside the list check.
            if (WHITELISTED_BCC_MESSAGE_TYPES.Contains(messageTemplateType))
            {
                bccAddress = cloudConfiguration.SmtpBccAddress;
            }

            if (isDevelopment)
            {
                emailAddress = testEmailAddress;
                bccAddress = null;
            }

            return SendSmtpMailMessage(emailAddress,
                                       cloudConfiguration.SmtpDefaultFromAddress,
                                       bccAddress,
                                       subject,
                                       messageTemplate,
                                       useSmtpAlt);
        }

        /// <summary>
        /// Sends one HTML message and reports the outcome as a BasicResponse: errors are added to
        /// it rather than thrown for configuration and send failures, and success returns
        /// CreateSuccess(null).
        /// </summary>
        BasicResponse SendSmtpMailMessage(string toAddress,
                                          string fromAddress,
                                          string bccAddress,
                                          string subject,
                                          string body,
                                          bool useSmtpAlt)
        {
            var response = new BasicResponse();

            string host;
            int port;
            bool enableSsl;
            string user;
            string password;

            // useSmtpAlt switches the whole group of host, port, SSL and credentials together; the
            // two groups are never mixed.
            if (!useSmtpAlt)
            {
                host = cloudConfiguration.SmtpHost;
                port = cloudConfiguration.SmtpPort;
                enableSsl = cloudConfiguration.SmtpEnableSsl;
                user = cloudConfiguration.SmtpUser;
                password = cloudConfiguration.SmtpPassword;
            }
            else
            {
                host = cloudConfiguration.SmtpAltHost;
                port = cloudConfiguration.SmtpAltPort;
                enableSsl = cloudConfiguration.SmtpAltEnableSsl;
                user = cloudConfiguration.SmtpAltUser;
                password = cloudConfiguration.SmtpAltPassword;
            }

            // Only the host is checked; an empty host gives a logged warning and an error
            // response, and no send is attempted.
            if (string.IsNullOrEmpty(host))
            {
                logger.Warn(LogMessage.Create($"SMTP is not configured. Could not send message to \"{toAddress}\" with subject \"{subject}\"."));
                response.Errors.Add($"SMTP is not configured. Could not send message to \"{toAddress}\" with subject \"{subject}\".");
                return response;
            }

            var smtpClient = new SmtpClient(host, port);

            // MailAddress throws FormatException for a malformed address, and these lines are
            // outside the try below, so such errors reach the caller as exceptions.
            var from = new MailAddress(fromAddress);
            var to = new MailAddress(toAddress);

            var message = new MailMessage(from, to);

            // Both null, from the development override, and empty, from a non-whitelisted type,
            // mean no BCC recipient.
            if (!string.IsNullOrEmpty(bccAddress))
            {
                var bcc = new MailAddress(bccAddress);
                message.Bcc.Add(bcc);
            }

            message.Subject = subject;
            // UTF-8 subject encoding keeps non-ASCII sender or brain names in subjects intact.
            message.SubjectEncoding = Encoding.UTF8;
            message.IsBodyHtml = true;
            message.Body = body;

            smtpClient.EnableSsl = enableSsl;

            // Credentials are set when either the user or the password is non-empty; with both
            // empty the client's default credential setting is left as is.
            if (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password))
            {
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(user, password);
            }

            try
            {
                // Send failures are logged with the full exception, but the response carries only
                // the exception message.
                smtpClient.Send(message);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error while sending message to \"{toAddress}\" with subject \"{subject}\": {ex}"));
                response.Errors.Add($"Error while sending message to \"{toAddress}\" with subject \"{subject}\": {ex.Message}");
                return response;
            }

            var success = BasicResponse.CreateSuccess(null);

            return success;
        }
    }
}
