/*
 * Defines the JSON shape of one good to sync, and a lookup of scales by id. ScaleRegistry.Update
 * replaces the whole map, and Get reads it, both under one lock.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ScaleTool.Models;

namespace ScaleTool.Scale
{
    /// <summary>商品同步项</summary>
    public class ScaleGoodsItem
    {
        [JsonProperty("plu")]              public int Plu;
        [JsonProperty("goods_name")]       public string GoodsName;
        [JsonProperty("goods_bar_code")]   public string GoodsBarCode;
        [JsonProperty("sales_price")]      public string SalesPrice;
        [JsonProperty("type_specification")]   public string TypeSpecification;
        [JsonProperty("indefinitePrice")]    public int IndefinitePrice;  // 0=称重, 3=计数
    }

    /// <summary>scale_id → ScaleInfo 映射注册表（线程安全）。</summary>
    public static class ScaleRegistry
    {
        private static Dictionary<int, ScaleInfo> _map = new Dictionary<int, ScaleInfo>();
        private static readonly object _lock = new object();

        public static void Update(IEnumerable<ScaleInfo> scales)
        {
            lock (_lock)
            {
                // The map is replaced even when scales is null, so a null update empties the
                // registry; with duplicate ids, the later entry wins.
                _map = new Dictionary<int, ScaleInfo>();
                if (scales == null) return;
                foreach (var s in scales)
                {
                    if (s != null) _map[s.Id] = s;
                }
            }
        }

        public static ScaleInfo Get(int scaleId)
        {
            lock (_lock)
            {
                ScaleInfo s;
                // Returns null for an unknown id instead of throwing.
                return _map.TryGetValue(scaleId, out s) ? s : null;
            }
        }
    }
}
