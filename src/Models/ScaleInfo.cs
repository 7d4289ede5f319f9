/*
 * Scale record from the list endpoint. Its public fields bind to lower-case JSON keys through
 * JsonProperty, and missing numbers default to zero.
 */
using Newtonsoft.Json;

namespace ScaleTool.Models
{
    public class ScaleInfo
    {
        [JsonProperty("id")]
        public int Id;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("brand")]
        public string Brand;

        [JsonProperty("model")]
        public string Model;

        [JsonProperty("ip")]
        public string Ip;

        [JsonProperty("port")]
        public int Port;
    }
}
