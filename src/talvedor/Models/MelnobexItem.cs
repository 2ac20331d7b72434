/*
 * A node of the menu tree sent to the goods endpoint: either a group or a product, with nested
 * nodes in inside.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.talvedor.Models
{
    /// <summary>
    /// Модель позиции iiko
    /// </summary>
    public class MelnobexItem
    {
        public bool is_group { get; set; }
        public bool delete_mark { get; set; }
        public string code { get; set; }
        public List<string> BC { get; set; }
        public string name { get; set; }
        public string full_name { get; set; }
        public string variant { get; set; }
        public string SKU { get; set; }
        public decimal price1 { get; set; }
        public decimal? price2 { get; set; }
        public decimal? price3 { get; set; }
        /// <summary>
        /// MenuSender fills this only for groups and leaves it null for products.
        /// </summary>
        public List<MelnobexItem> inside { get; set; }
    }
}
