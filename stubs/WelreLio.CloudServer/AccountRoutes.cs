// Part of the cloud server stand-in (see Program.cs): availability, accounts, sign-in, sessions,
// account information, mails, messages of the day and update checks.
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Metrics;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.AI;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace WelreLio.CloudServer;

public static class AccountRoutes
{
    public static void Map(WebApplication app)
    {
        var services = app.Services;
        var userManager = services.GetRequiredService<IUserManager>();
        var serverLogic = services.GetRequiredService<ServerLogic>();
        var database = services.GetRequiredService<CloudServerDatabase>();

        app.MapServerLogic("IsAvailable", ServerLogicAccess.Open, _ => Task.FromResult(BasicResponse.CreateSuccess()));

        app.MapServerLogic("GetFrontEndBaseUrl", ServerLogicAccess.Open, _ => Task.FromResult(serverLogic.GetFrontEndBaseUrl()));

        app.MapServerLogic("CreateAccount", ServerLogicAccess.SignedRequest, request => userManager.CreateAccountAsync("Deku", request.IpAddress,
            request.HttpContext.Request.Headers, request.Get<string>("email")!, request.Get<string>("password")!, request.Get<string>("firstName")!,
            request.Get<string>("lastName")!, request.Get<string>("username")!, request.Get<bool?>("newsletter"), request.Get<bool?>("teamInterest"), null,
            request.Get<string>("startingGroup"), null));

        // A successful sign-in gives an authentication token bound to the calling machine, from which
        // the app starts its sessions.
        app.MapServerLogic("Auth", ServerLogicAccess.SignedRequest, async request =>
        {
            var loginResponse = await userManager.AuthenticateAsync(UserSession.NewLogicSession(request.IpAddress.ToString()),
                request.Get<string>("usernameOrEmailAddress") ?? "", request.Get<string>("password") ?? "", request.Get<string>("signature"),
                request.IpAddress, AuthenticationSourceType.MobileApp);
            if (!loginResponse.IsSuccess())
            {
                var failure = loginResponse.ConvertTo<AuthenticationResponse>();
                failure.FailureReason = loginResponse.FailureReason;
                return failure;
            }

            var token = new AuthenticationToken
            {
                Id = Guid.NewGuid(), MachineId = request.MetaData!.MachineId, UserId = loginResponse.UserId!.Value,
                CreationDateTime = DateTime.UtcNow, LastUsedDateTime = DateTime.UtcNow
            };
            await using (ServerDataConnection conn = database.GetConnection())
            {
                await conn.InsertAsync(token);
                await conn.SaveChangesAsync();
            }
            return new AuthenticationResponse
            {
                AccountInfo = FullAccountInfo.FromLoginResponse(loginResponse),
                AuthenticationTokenId = token.Id,
                IsTwoFactorAuthEnabled = loginResponse.IsTwoFactorAuthEnabled
            };
        });

        app.MapServerLogic("StartNewSession", ServerLogicAccess.SignedRequest, request =>
            serverLogic.StartNewSessionAsync(request.Get<Guid>("authenticationTokenId"), request.IpAddress, request.MetaData!.MachineId));

        app.MapServerLogic("GetFullAccountInfo", ServerLogicAccess.Session, request =>
            Task.FromResult(userManager.GetFullAccountInfo(request.UserId, request.Get<string>("machineSignature")!)));

        app.MapServerLogic("GetAccountInfo", ServerLogicAccess.Session, request => userManager.GetAccountInfoAsync(request.UserId));

        app.MapServerLogic("UpdateAccountStatus", ServerLogicAccess.Session, request =>
            serverLogic.UpdateAccountStatusAsync(request.Session!, request.Get<bool>("isActive")));

        app.MapServerLogic("DeleteAccount", ServerLogicAccess.Session, request =>
            request.Get<Guid>("userId") == request.UserId
                ? serverLogic.DeleteAccountAsync(request.UserId)
                : Task.FromResult(Response<GenericResponse<bool>>.CreateUnauthorizedError()));

        app.MapServerLogic("SendPasswordResetEmail", ServerLogicAccess.SignedRequest, request =>
            userManager.SendPasswordResetEmailAsync(request.Get<string>("username") ?? "", false));

        app.MapServerLogic("SendVerificationLink", ServerLogicAccess.SignedRequest, request =>
            userManager.ResendActivationEmailByUserIdAsync(request.Get<Guid>("userId"), false));

        var motdManager = services.GetRequiredService<IMotdManager>();
        app.MapServerLogic("GetMotdMessages", ServerLogicAccess.Session, request =>
            Task.FromResult(GenericResponse<List<MotdMessageInfo>>.CreateSuccess(motdManager.GetActiveMessages(AiPlatform.Deku, request.MetaData!.ApplicationVersion))));

        // The stand-in has no update feed: each check is recorded as the project's server records it
        // and answered with no version on the channel, which the app reads as "up to date".
        var updateCheckService = services.GetRequiredService<UpdateCheckService>();
        app.MapServerLogic("GetUnauthenticatedUpdateInfo", ServerLogicAccess.SignedRequest, request =>
        {
            updateCheckService.RecordUpdateCheck(request.MetaData!, null, request.Get<DistributionChannel>("distributionChannel"), false, false,
                request.Get<bool>("hasPerpetualLicense"), request.IpAddress.ToString());
            return Task.FromResult(GenericResponse<UpdateInfo>.CreateSuccess(null!));
        });
        app.MapServerLogic("GetAuthenticatedUpdateInfo", ServerLogicAccess.Session, request =>
        {
            var user = userManager.GetUserById(request.UserId);
            updateCheckService.RecordUpdateCheck(request.MetaData!, request.UserId, request.Get<DistributionChannel>("distributionChannel"), true,
                user.ServicesExpiry > DateTime.UtcNow, request.Get<bool>("hasPerpetualLicense"), request.IpAddress.ToString());
            return Task.FromResult(GenericResponse<UpdateInfo>.CreateSuccess(null!));
        });
    }
}
