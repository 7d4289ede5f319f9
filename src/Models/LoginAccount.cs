/*
 * Sign-in account record whose lower-case property names bind directly to the JSON keys.
 */
namespace ScaleTool.Models
{
    public class LoginAccount
    {
        public string name { get; set; }
        public string supermarket_logo { get; set; }
        public string supermarket_name { get; set; }
        public string token { get; set; }
        public string[] roles { get; set; }
    }
}
