/*
 * Body of the client lookup call. Besides the search mode and value, it can carry the order's
 * lines and coupons. Its nullable fields let a request leave those values unset.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.talvedor.Models
{
    #region Json to C#
    public class SearchClientRequest
    {
        public int search_mode { get; set; }
        public string search_value { get; set; }
        public List<GoodsDatum> goods_data { get; set; }
        public PromoCodes promo_codes { get; set; }
        public string card_apply_dt { get; set; }
        public bool? full_data { get; set; }
        public int? pos_discounts_are_used { get; set; }
    }
    #endregion
}
