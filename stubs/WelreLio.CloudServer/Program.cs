// Stand-in for the cloud server (the "ServerLogic/..." routes the app signs in and syncs through),
// which is not part of this source tree. A small working server on this machine: the project's own
// server pieces (WelreLio.Cloud.Core's ServerLogic and UserManagementUtils, the WelreLio.Cloud.Core
// and WelreLio.Cloud.UserManagement.Vulcan entities) do the work where they can, with accounts,
// sessions and tokens in SQLite. It grants no licence, trial or subscription.
// Address: setting CloudServer:Address (default http://127.0.0.1:5100/); data: WelreLio:BaseDataDirectory.
using WelreLio.CloudServer;

var app = await CloudServerHost.CreateAsync(args);
await app.RunAsync();
