// Stand-in for GSF.Identity.UserInfo: the current user's login ID.
using System;

namespace GSF.Identity
{
    public static class UserInfo
    {
        public static string CurrentUserID => $"{Environment.UserDomainName}\\{Environment.UserName}";
    }
}
