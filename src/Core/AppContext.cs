/*
 * Holds process-wide session state in static properties that ApiClient and others read. It derives
 * the two websocket addresses from BaseUrl and Token, and clears the session on logout or token
 * expiry. None of this state is synchronized.
 */
using ScaleTool.Models;

namespace ScaleTool.Core
{
    public static class AppContext
    {
        public static string BaseUrl { get; set; }
        public static string Token { get; set; }
        public static UserInfoModel UserInfo { get; set; }
        public static SupermarketConfig Config { get; set; }

        public static string WsUrl
        {
            get
            {
                // BaseUrl must be an absolute URI, because null or empty reaches the Uri
                // constructor as an empty string, which throws. Only the host is kept, so any port
                // in BaseUrl is dropped.
                var uri = new System.Uri((BaseUrl ?? string.Empty).TrimEnd('/'));
                // Escaping keeps characters such as + or & in the token from breaking the query
                // string.
                var query = "?token=" + System.Uri.EscapeDataString(Token ?? string.Empty) + "&type=scale_tool";
                if (uri.Scheme.Equals("https", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "wss://" + uri.Host + "/ws_scale" + query;
                }
                return "ws://" + uri.Host + ":6003" + query;
            }
        }

        /// <summary>打印工具长连接地址（ws://{domain}:9000，type=print_tool）。</summary>
        public static string PrintWsUrl
        {
            get
            {
                var uri = new System.Uri((BaseUrl ?? string.Empty).TrimEnd('/'));
                var query = "?token=" + System.Uri.EscapeDataString(Token ?? string.Empty) + "&type=print_tool";
                if (uri.Scheme.Equals("https", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "wss://" + uri.Host + "/ws_proxy" + query;
                }
                return "ws://" + uri.Host + ":9000" + query;
            }
        }

        /// <summary>
        /// ApiClient calls this on the token-expiry codes. BaseUrl is left as it is, so the next
        /// login goes to the same server.
        /// </summary>
        public static void ClearAuth()
        {
            Token = null;
            UserInfo = null;
            Config = null;
            Storage.ClearToken();
        }
    }
}
