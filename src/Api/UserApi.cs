/*
 * Wraps the user endpoints: sign-in returning candidate accounts, fetching the current user, and a
 * best-effort login record.
 */
using System.Collections.Generic;
using ScaleTool.Http;
using ScaleTool.Models;
using ScaleTool.Core;

namespace ScaleTool.Api
{
    public static class UserApi
    {
        public static List<LoginAccount> SigninLogin(object loginForm)
        {
            return ApiClient.Post<List<LoginAccount>>("/v2/user/signin", loginForm);
        }

        public static UserInfoModel GetUserInfo()
        {
            return ApiClient.Get<UserInfoModel>("/v2/supermarket/user_info");
        }

        public static void LoginRecord()
        {
            // Every exception is swallowed here, but on the token-expiry codes ApiClient has
            // already cleared the auth state before throwing.
            try
            {
                ApiClient.Get<object>("/v2/user/record_login_log");
            }
            catch
            {
                // 登录日志记录失败不影响主流程
            }
        }
    }
}
