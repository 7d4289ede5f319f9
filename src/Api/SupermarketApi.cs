/*
 * Fetches the supermarket settings, or null when the reply carries no data.
 */
using ScaleTool.Http;
using ScaleTool.Models;

namespace ScaleTool.Api
{
    public static class SupermarketApi
    {
        public static SupermarketConfig GetConfig()
        {
            return ApiClient.Get<SupermarketConfig>("/v2/supermarket/config");
        }
    }
}
