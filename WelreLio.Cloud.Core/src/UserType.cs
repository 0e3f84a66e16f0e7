/*
 * User kinds with explicit stored values; Undefined (0) is the default.
 */
using WelreLio.Core.Model.Api;

namespace WelreLio.Cloud.Core
{
    public enum UserType
    {
        Undefined = 0,
        Admin = 1,
        Normal = 2,
        AdminReader = 3,
    }
}
