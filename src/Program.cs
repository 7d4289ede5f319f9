/*
 * Starts the WinForms app. It sets process-wide TLS and certificate checks, writes an autostart
 * entry for the current user, reads the API base URL from config, then picks the first form from
 * the stored token. Forms run one after another: when a form's loop ends, the form left in
 * PendingForm runs next, and the app exits once it is null.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using Microsoft.Win32;
using ScaleTool.Core;
using ScaleTool.Api;
using ScaleTool.Http;
using AppContext = ScaleTool.Core.AppContext;

namespace ScaleTool
{
    static class Program
    {
        /// <summary>
        /// A form sets this before closing to choose the next form; Main reads it and clears it on
        /// each turn of the loop.
        /// </summary>
        internal static Form PendingForm;
        private const string AppName = "都域工具箱";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 强制启用 TLS 1.2（.NET 4.6.2 默认禁用，连 HTTPS 接口会握手失败）
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;

            // Accepts a server certificate only when the platform reports no policy errors for it.
            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None;

            // 确保开机自启，指向当前这个 exe
            RegisterAutoStart();

            AppContext.BaseUrl = ConfigurationManager.AppSettings["API_URL"];

            // For example, the login form closes after setting PendingForm to a MainForm, so the
            // loop runs MainForm next; if nothing is set, the loop ends.
            for (Form current = BuildStartupForm(); current != null; current = PendingForm)
            {
                // Cleared before each run, so a form that closes without choosing a successor ends
                // the app instead of rerunning the previous form.
                PendingForm = null;
                // Mono's Application.Run does not put the UI sync context back after the first
                // loop ends, so each form's awaits would resume on a pool thread without this.
                System.Threading.SynchronizationContext.SetSynchronizationContext(
                    new WindowsFormsSynchronizationContext());
                Application.Run(current);
            }
        }

        private static void RegisterAutoStart()
        {
            try
            {
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // 删除旧版注册项（如果有）
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key != null)
                    {
                        // Removes the value under the older name, then writes the current name
                        // with the exe path in quotes, so paths with spaces still launch.
                        key.DeleteValue("都域传秤工具", false);
                        key.SetValue(AppName, "\"" + exePath + "\"");
                    }
                }
            }
            catch { /* 权限不足不阻塞启动 */ }
        }

        private static Form BuildStartupForm()
        {
            string token = Storage.GetToken();
            if (!string.IsNullOrEmpty(token))
            {
                AppContext.Token = token;
                try
                {
                    AppContext.UserInfo = UserApi.GetUserInfo();
                    // A failure to load config is ignored so the main form still opens;
                    // AppContext.Config keeps whatever value it held before.
                    try { AppContext.Config = SupermarketApi.GetConfig(); } catch { }
                    return new MainForm(AppContext.UserInfo != null ? AppContext.UserInfo.name : "");
                }
                catch (TokenExpiredException)
                {
                    // token 过期：清掉本地 token，让用户重新登录
                    AppContext.ClearAuth();
                }
                catch { /* token 无效或网络异常，跳回登录 */ }
            }
            return new LoginForm();
        }
    }
}
