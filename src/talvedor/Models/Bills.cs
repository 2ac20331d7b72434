/*
 * Request and reply bodies for the sale calculation call, with property names that match the
 * service's JSON fields. ProcessSaleRequest carries the order lines as GoodsDatum plus optional
 * coupons. ProcessSaleResponse returns lines with discounted prices, bill text, coupons to print
 * and messages for the cashier. GoodsDatum is also sent in SearchClientRequest, and Item in the
 * client lookup reply extends it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.Plugins.Common.Storage.Interfaces;

namespace Resto.Front.Api.talvedor.Models
{
    #region ProcessSaleRequest
    public class PromoCodes
    {
        public List<Coupon> coupons { get; set; }
    }

    public class ProcessSaleRequest
    {
        public string client_id { get; set; }
        public int type { get; set; }
        public decimal bonus_out { get; set; }
        public decimal max_bonus_out { get; set; }
        public List<GoodsDatum> goods_data { get; set; }
        public string move_id { get; set; }
        public string doc_open_dt { get; set; }
        /// <summary>
        /// Typed as object, so any JSON value, including null, passes through without a fixed
        /// shape.
        /// </summary>
        public object return_move_id { get; set; }
        public object return_doc_dt { get; set; }
        public bool is_offline { get; set; }
        public PromoCodes promo_codes { get; set; }
        public string card_apply_dt { get; set; }
        public int shift_number { get; set; }
        public int client_search_mode { get; set; }
        public string client_search_value { get; set; }
        public bool is_reserved { get; set; }
        public int pos_discounts_are_used { get; set; }
    }
    #endregion
    #region ProcessSaleResponse
    public class BillBody
    {
        public string text { get; set; }
        public string align { get; set; }
    }

    public class CashierMessage
    {
        public List<string> msg_text { get; set; }
        public string msg_type { get; set; }
        public string msg_header { get; set; }
    }

    public class Coupon
    {
        public string coupon { get; set; }
    }

    public class CouponsOut
    {
        public string coupon { get; set; }
        public string coupon_text { get; set; }
        public object coupon_format { get; set; }
        public string coupon_header { get; set; }
        public int coupon_number_print_type { get; set; }
    }

    public class GoodsDatum
    {
        public string code { get; set; }
        public string barcode { get; set; }
        public string vendor_code { get; set; }
        public string name { get; set; }
        public string variant { get; set; }
        public decimal price { get; set; }
        public decimal quantity { get; set; }
        public decimal total { get; set; }
        public decimal minPrice { get; set; }
        /// <summary>
        /// Nullable, so a missing or null value stays distinct from a zero limit.
        /// </summary>
        public decimal? maxDiscount { get; set; }
        public decimal discounted_price { get; set; }
        public decimal discounted_total { get; set; }
        public string parent_code { get; set; }
        public string parent_vendor_code { get; set; }
        public List<string> good_promo { get; set; }
    }

    public class ProcessSaleResponse
    {
        /// <summary>
        /// MenuSender treats a value above zero as a failed upload.
        /// </summary>
        public int result_code { get; set; }
        public string result_text { get; set; }
        /// <summary>
        /// BillData is the same type the client lookup reply uses: bill items plus a bill-level
        /// discount.
        /// </summary>
        public BillData _bill_data { get; set; }
        public List<BillBody> _bill_body { get; set; }
        public string _bill_header { get; set; }
        public string _bill_footer { get; set; }
        /// <summary>
        /// Coupons returned for printing, each with its own text, header and number print type.
        /// </summary>
        public List<CouponsOut> coupons_out { get; set; }
        public List<CashierMessage> cashier_messages { get; set; }
        public List<GoodsDatum> goods_data { get; set; }
    }
    #endregion
}
