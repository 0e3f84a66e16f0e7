/*
 * Loads HTML message templates by type from a MessageTemplates folder under the configured base
 * data directory, using a fixed map from template type to file name. Every call reads the file
 * again, so edits on disk apply to the next message.
 */
namespace WelreLio.Cloud.Core;

public sealed class FileSystemMessageTemplateProvider : IMessageTemplateProvider
{
    private readonly CloudConfiguration cloudConfiguration;

    /// <summary>
    /// File names do not always match the type names: Activation maps to Welcome.html, and the
    /// TwoFactorAuth types map to TwoFactorAuthentication files. A type missing from this map
    /// cannot be loaded.
    /// </summary>
    private static readonly Dictionary<MessageTemplateType, string> fileNameMap = new()
    {
        { MessageTemplateType.Activation, "Welcome.html" },
        { MessageTemplateType.NewUserLicenseAssigned, "NewUserLicenseAssigned.html" },
        { MessageTemplateType.LicenseAssigned, "LicenseAssigned.html" },
        { MessageTemplateType.TeamBrainTrialAssigned, "TeamBrainTrialAssigned.html" },
        { MessageTemplateType.AccountCreated, "AccountCreated.html" },
        { MessageTemplateType.PasswordReset, "PasswordReset.html" },
        { MessageTemplateType.InviteViewBrain, "InviteViewBrain.html" },
        { MessageTemplateType.AccessGranted, "AccessGrantedToBrain.html" },
        { MessageTemplateType.VerifyEmailAddress, "VerifyEmailAddress.html" },
        { MessageTemplateType.EmailAddressVerificationSuccessful, "EmailAddressVerificationSuccessful.html" },
        { MessageTemplateType.ActivationSuccessful, "ActivationSuccessful.html" },
        { MessageTemplateType.AccountSetupFromSale, "AccountSetupFromSale.html" },
        { MessageTemplateType.AccountSetupFromTeamBrainTrial, "AccountSetupFromTeamBrainTrial.html" },
        { MessageTemplateType.LinkInvalidOrAlreadyUsed, "LinkInvalidOrAlreadyUsed.html" },
        { MessageTemplateType.TwoFactorAuthEnabled, "TwoFactorAuthenticationEnabled.html" },
        { MessageTemplateType.TwoFactorAuthDisabled, "TwoFactorAuthenticationDisabled.html" },
        { MessageTemplateType.TwoFactorAuthUpdated, "TwoFactorAuthenticationUpdated.html" },
        { MessageTemplateType.WelcomeToTeamBrainTrial, "WelcomeToTeamBrainTrial.html" },
        { MessageTemplateType.WelcomeToTeamBrainTrialWithOtherMembers, "WelcomeToTeamBrainTrialWithOtherMembers.html" },
        { MessageTemplateType.AccountSetupFromTeamBrainPurchase, "AccountSetupFromTeamBrainPurchase.html" },
        { MessageTemplateType.AddedToTeamBrainPurchase, "AddedToTeamBrainPurchase.html" },
        { MessageTemplateType.WelcomeToTeamBrainWithOtherMembers, "WelcomeToTeamBrainWithOtherMembers.html" },
        { MessageTemplateType.WelcomeToTeamBrain, "WelcomeToTeamBrain.html" },
        { MessageTemplateType.AddedToTeamBrainOrganization, "AddedToTeamBrainOrganization.html" },
        { MessageTemplateType.AddedToTeamBrainOrganizationWithCustomMessage, "AddedToTeamBrainOrganizationWithCustomMessage.html" },
    };

    #region Constructors

    public FileSystemMessageTemplateProvider(CloudConfiguration cloudConfiguration)
    {
        this.cloudConfiguration = cloudConfiguration;
    }

    #endregion

    #region Public Methods

    public string GetMessageTemplate(MessageTemplateType templateType)
    {
        // Indexing the dictionary throws KeyNotFoundException for an unmapped type instead of
        // returning null.
        var fileName = fileNameMap[templateType];
        // For Activation the path is the base data directory, then MessageTemplates, then
        // Welcome.html.
        var fullPath = Path.Combine(cloudConfiguration.BaseDataDirectory, "MessageTemplates", fileName);
        // Reads the whole file as text; a missing file throws to the caller, since nothing here
        // catches it.
        return File.ReadAllText(fullPath);
    }

    #endregion
}
