/*
 * Store settings from the config endpoint, bound by exact lower-case JSON key names.
 */
namespace ScaleTool.Models
{
    public class SupermarketConfig
    {
        public int supermarket_id { get; set; }
        public string supermarket_name { get; set; }
        public int price_precise { get; set; }
        public int num_precise { get; set; }
    }
}
