/*
 * Sends JSON requests to paths under AppContext.BaseUrl with the session token in a header, and
 * turns the reply envelope into a typed value or an exception. Get and Post both go through Send,
 * which builds the request, writes any body, reads the response text even for HTTP error statuses,
 * and hands it to ParseResponse. ParseResponse picks the result by the envelope's code and clears
 * AppContext on the token-expiry codes before throwing. Transport and format failures surface as
 * ApiException with code -1.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScaleTool.Core;

namespace ScaleTool.Http
{
    /// 封装了扫地秤工具对接服务器的HTTP调用
    public static class ApiClient
    {
        /// Get提交，返回T类型对象
        public static T Get<T>(string path)
        {
            return Send<T>("GET", path, null);
        }

        /// Post提交，返回T类型对象
        public static T Post<T>(string path, object body)
        {
            return Send<T>("POST", path, body);
        }

        private static T Send<T>(string method, string path, object body)
        {
            // The call is synchronous and blocks the calling thread until the whole response is
            // read.
            var request = (HttpWebRequest)WebRequest.Create(BuildUrl(path));
            request.Method = method;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            // 不能作为开发人员将自定义的标头添加到WebHeaderCollection类的实例中。以下标头是受限制的标头:Accept、Connection、Content-Length、Content-Type、Date、Expect、Host、If-Modified-Since、Range、Referer、Transfer-Encoding、User-Agent及Proxy-Connection。
            // 不能将Content-Length设置成此方法,以另一种方法进行设置
            request.Headers["charset"] = "UTF-8";   // 也不能使用"Content-Encoding"
            request.Headers["X-Requested-With"] = "XMLHttpRequest";
            // With no token, an empty token header is still sent.
            request.Headers["token"] = ScaleTool.Core.AppContext.Token ?? string.Empty;

            string responseText;
            // A non-null body is serialized with Json.NET. A null body, as with every Get, sends
            // Content-Length 0.
            if (body != null)
            {
                var bodyString = JsonConvert.SerializeObject(body);
                var bytes = Encoding.UTF8.GetBytes(bodyString);
                request.ContentLength = bytes.Length;
                try
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (WebException e)
                {
                    throw new ApiException(-1, e.Message);
                }
            }
            else
            {
                request.ContentLength = 0;
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    responseText = sr.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                // An HTTP error status still carries the server's envelope, so its body is parsed
                // like a success and its code decides the outcome.
                if (e.Response != null)
                {
                    using (var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseText = sr.ReadToEnd();
                    }
                }
                else
                {
                    throw new ApiException(-1, e.Message);
                }
            }

            return ParseResponse<T>(responseText);
        }

        private static T ParseResponse<T>(string responseText)
        {
            JObject response;
            try
            {
                response = JObject.Parse(responseText);
            }
            catch (Exception)
            {
                throw new ApiException(-1, "响应格式错误: " + responseText);
            }

            var data = response["data"];
            // A reply without a code field is treated as a bare data envelope: it returns data, or
            // the default when data is absent or null.
            if (response["code"] == null)
            {
                if (data == null || data.Type == JTokenType.Null)
                {
                    return default(T);
                }
                return data.ToObject<T>();
            }

            var code = response["code"].Value<int>();
            var msg = response["msg"] != null ? response["msg"].ToString() : null;
            switch (code)
            {
                // When data is empty, code 1 falls back to the message field, so a reply with only
                // text still returns it as T.
                case 1:
                    if (data == null || data.Type == JTokenType.Null)
                    {
                        var message = response["message"];
                        if (message != null && message.Type != JTokenType.Null)
                        {
                            return message.ToObject<T>();
                        }
                        return default(T);
                    }
                    return data.ToObject<T>();
                case 200:
                    if (data == null || data.Type == JTokenType.Null)
                    {
                        return default(T);
                    }
                    return data.ToObject<T>();
                case 0:
                    // The exception carries the server's msg, which may be null.
                    throw new ApiException(0, msg);
                case -2:
                case -4:
                    // The session and the stored token are wiped before throwing, so the caller
                    // has no token afterwards.
                    ScaleTool.Core.AppContext.ClearAuth();
                    throw new TokenExpiredException(code);
                default:
                    // Any other code becomes an ApiException with that code; for example, 500 with
                    // no msg gets the fallback text.
                    throw new ApiException(code, msg ?? "未知错误");
            }
        }

        /// <summary>
        /// Joins base and path with one slash as long as the base has at most one trailing slash: a
        /// base ending in / plus path v2/x gives base/v2/x.
        /// </summary>
        private static string BuildUrl(string path)
        {
            var baseUrl = ScaleTool.Core.AppContext.BaseUrl ?? string.Empty;
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            }
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            return baseUrl + path;
        }
    }

    public class ApiException : Exception
    {
        public int Code { get; private set; }
        public ApiException(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    public class TokenExpiredException : ApiException
    {
        /// <summary>
        /// Code -4 gets the expired-login message, and every other code, -2 included, gets the
        /// please-log-in message.
        /// </summary>
        public TokenExpiredException(int code) : base(code, code == -4 ? "登录已过期" : "请先登录")
        {
        }
    }
}
