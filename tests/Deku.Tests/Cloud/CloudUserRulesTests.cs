using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Cloud;

public class CloudUserRulesTests
{
    private static UserManagementUtils CreateUtils(bool enterprise = false) => new(
        new CloudConfiguration { IsEnterpriseServer = enterprise },
        BackendPlatformInfo.Create("test-machine", new Version(15, 0), EnvironmentType.DekuClient, OsType.Unknown, new Version(1, 0), "test", "test"),
        new ServiceCollection().BuildServiceProvider());

    [Fact]
    public void PerpetualLicence_GrantsTheHighestVersionReleasedBeforeServicesExpired()
    {
        var utils = CreateUtils();
        var user = new CommonUser { HasPerpetualLicense = true, ServicesExpiry = new DateTime(2024, 1, 1) };

        Assert.Equal(new Version(14, 0), utils.GetMaxPerpetualVersion(user, false));
        Assert.True(utils.IsPerpetualLicenseValidFor(user, 14, 0));
        Assert.False(utils.IsPerpetualLicenseValidFor(user, 15, 0));

        user.HasPerpetualLicense = false;
        Assert.Equal(new Version(0, 0), utils.GetMaxPerpetualVersion(user, false));
    }

    [Fact]
    public void UserSession_KeepsTheThreeMostRecentAddressesAndFlagsNewOnes()
    {
        var session = new UserSession();
        foreach (var address in new[] { "A", "B", "C" })
            session.RegisterIpAddress(address);

        Assert.True(session.RegisterIpAddress("D"));
        Assert.Equal(new[] { "D", "C", "B" }, session.RecentIpAddresses);
        Assert.False(session.RegisterIpAddress("C"));
        Assert.Equal(new[] { "C", "D", "B" }, session.RecentIpAddresses);
    }

    // A session read back with its address but no recent list takes the same address again
    // unflagged, and keeps its address in the list when another one comes.
    [Fact]
    public void UserSession_WithItsAddressButNoRecentList_KeepsThatAddressAsKnown()
    {
        var same = new UserSession { IpAddress = "A" };
        Assert.False(same.RegisterIpAddress("A"));

        var moved = new UserSession { IpAddress = "A" };
        Assert.True(moved.RegisterIpAddress("B"));
        Assert.Equal(new[] { "B", "A" }, moved.RecentIpAddresses);
    }

    [Fact]
    public void LicenceSkus_MapToAccountTypesAndProducts()
    {
        Assert.Equal(AccountType.TeamBrain, LicenseManager.GetAccountTypeFromSku("TBYRSUB"));
        Assert.Equal(AccountType.Pro, LicenseManager.GetAccountTypeFromSku("BrSYr"));
        Assert.Equal(AccountType.Free, LicenseManager.GetAccountTypeFromSku("unknown"));
        Assert.Equal("Pro License", LicenseManager.GetProductNameFromSku("BrLEx"));
        Assert.Throws<ArgumentException>(() => LicenseManager.GetProductNameFromSku("unknown"));
    }

    // A server run in the Development environment sends its mail to its test address instead of the
    // recipient; with no SMTP host here, the reply names the address it would have sent to.
    [Fact]
    public void MailInDevelopment_GoesToTheTestAddress()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(directory, "MessageTemplates"));
        File.WriteAllText(Path.Combine(directory, "MessageTemplates", "PasswordReset.html"), "Reset");
        var configuration = CloudConfiguration.GetConfiguration(WebApplication.CreateBuilder(
            ["--environment=Development", "--WelreLio:TestEmailAddress=test@example.com", "--WelreLio:BaseDataDirectory=" + directory]).Configuration);
        var mail = new MailManager(configuration, new FileSystemMessageTemplateProvider(configuration));

        var response = mail.SendMessage("someone@example.com", MessageTemplateType.PasswordReset, [], false);

        Assert.Contains("\"test@example.com\"", Assert.Single(response.Errors));
    }
}
