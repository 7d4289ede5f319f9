/*
 * Wraps the scale endpoints: it fetches the scale list, passes it to ScaleRegistry.Update, and
 * pushes a sync job for one scale.
 */
using System.Collections.Generic;
using ScaleTool.Http;
using ScaleTool.Models;
using ScaleTool.Scale;

namespace ScaleTool.Api
{
    public static class ScaleApi
    {
        public static List<ScaleInfo> GetScales()
        {
            // A reply without data comes back as null, so it is replaced with an empty list and
            // neither ScaleRegistry.Update nor the caller receives null.
            var list = ApiClient.Get<List<ScaleInfo>>("/v2/scale/list?per_page=200");
            if (list == null)
            {
                list = new List<ScaleInfo>();
            }
            ScaleRegistry.Update(list);
            return list;
        }

        /// <summary>推送指定秤的同步任务，返回服务器返回的内容。</summary>
        public static string Sync(int scaleId)
        {
            // A null body makes ApiClient send a POST with Content-Length 0.
            var result = ApiClient.Post<object>("/v2/scale/" + scaleId + "/sync", null);
            return result != null ? result.ToString() : string.Empty;
        }
    }
}
