namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Identifies which outgoing message template to use, covering account activation, password
    /// reset, licensing, brain access, email verification, two-factor notices and TeamBrain setup
    /// or welcome messages. The values start at 1 with no zero member, so
    /// default(MessageTemplateType) matches no named template.
    /// </summary>
    public enum MessageTemplateType
    {
        Activation = 1,
        PasswordReset = 2,
        NewUserLicenseAssigned = 3,
        LicenseAssigned = 4,
        AccountCreated = 5,
        InviteViewBrain = 6,
        AccessGranted = 7,
        VerifyEmailAddress = 8,
        EmailAddressVerificationSuccessful = 9,
        ActivationSuccessful = 10,
        AccountSetupFromSale = 11,
        LinkInvalidOrAlreadyUsed = 12,
        TwoFactorAuthEnabled = 13,
        TwoFactorAuthDisabled = 14,
        TwoFactorAuthUpdated = 15,
        AccountSetupFromTeamBrainTrial = 16,
        TeamBrainTrialAssigned = 17,
        WelcomeToTeamBrainTrial = 18,
        WelcomeToTeamBrainTrialWithOtherMembers = 19,
        AccountSetupFromTeamBrainPurchase = 20,
        AddedToTeamBrainPurchase = 21,
        WelcomeToTeamBrainWithOtherMembers = 22,
        WelcomeToTeamBrain = 23,
        AddedToTeamBrainOrganization = 24,
        AddedToTeamBrainOrganizationWithCustomMessage = 25,
    }
}
