/*
 * Current user record, bound to JSON keys by matching property names.
 */
namespace ScaleTool.Models
{
    public class UserInfoModel
    {
        public int id { get; set; }
        public string name { get; set; }
        public string header { get; set; }
    }
}
