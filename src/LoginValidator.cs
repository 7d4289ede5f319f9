/*
 * Checks login and registration input before any request is made. On failure it returns false and
 * puts a user-facing message in the out parameter; on success it returns true with a null message.
 * Each method checks its fields in a fixed order, so only the first problem is reported.
 */
using System;
using System.Text.RegularExpressions;

namespace ScaleTool
{
    /// <summary>登录前置校验：拦截必填为空 / 手机号格式错误等常见输入问题。</summary>
    public static class LoginValidator
    {
        /// <summary>
        /// Matches exactly eleven digits: a 1, then a digit from 3 to 9, then nine more. The
        /// pattern is anchored, so "13812345678x" or a leading space fails.
        /// </summary>
        private static readonly Regex PhoneRegex = new Regex(@"^1[3-9]\d{9}$");

        public static bool Validate(string server, string username, string password, out string error)
        {
            if (string.IsNullOrWhiteSpace(server))   { error = "请填写服务器地址"; return false; }
            if (string.IsNullOrWhiteSpace(username)) { error = "请填写用户名";       return false; }
            if (string.IsNullOrWhiteSpace(password)) { error = "请填写密码";       return false; }
            error = null;
            return true;
        }

        public static bool ValidatePhone(string phone, string password, out string error)
        {
            if (string.IsNullOrWhiteSpace(phone)) { error = "请填写手机号"; return false; }
            if (!PhoneRegex.IsMatch(phone)) { error = "手机号格式不正确"; return false; }
            if (string.IsNullOrWhiteSpace(password)) { error = "请填写密码"; return false; }
            error = null;
            return true;
        }

        /// <summary>注册场景校验：账号必填且 2-20 字符；密码必填；店铺名必填。</summary>
        public static bool ValidateName(string name, string password, string supermarketName, out string error)
        {
            if (string.IsNullOrWhiteSpace(name)) { error = "请填写账号"; return false; }
            var n = name.Trim();
            // Length is measured after trimming, so " a " counts as one character and is rejected,
            // while a 20-character name with spaces around it passes.
            if (n.Length < 2 || n.Length > 20) { error = "账号长度需在 2-20 字符之间"; return false; }
            if (string.IsNullOrWhiteSpace(password)) { error = "请填写密码"; return false; }
            if (string.IsNullOrWhiteSpace(supermarketName)) { error = "请填写店铺名"; return false; }
            error = null;
            return true;
        }
    }
}
