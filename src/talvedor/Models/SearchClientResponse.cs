/*
 * Reply of the client lookup, together with the BillData, Card, Interface and Item types that
 * other replies reuse, and SearchPromocodeRequest, the body that CheckPromocode sends. Many values
 * that look numeric are typed as string and are read as text.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.talvedor.Models
{
    #region Json to C#
    /// <summary>
    /// Used both by this reply and by ProcessSaleResponse.
    /// </summary>
    public class BillData
    {
        public List<Item> items { get; set; }
        public decimal discount { get; set; }
    }

    public class Card
    {
        public string code { get; set; }
        public string barcode { get; set; }
        public int card_id { get; set; }
        public object outer_systems_interface_name { get; set; }
        public object outer_systems_interface_type { get; set; }
    }

    public class Interface
    {
        public string interface_id { get; set; }
        public string interface_os { get; set; }
        public string interface_name { get; set; }
        public int interface_type { get; set; }
    }

    /// <summary>
    /// Inherits every GoodsDatum line field, so bill items deserialize with the same line data plus
    /// flags and price action ids.
    /// </summary>
    public class Item : GoodsDatum
    {
        public int flags { get; set; }
        public int? new_price_action_id { get; set; }
        public int? new_price_respond_id { get; set; }
        public object new_price_limit_action_id { get; set; }
        public object new_price_limit_respond_id { get; set; }
        public object new_price_limits_counter_quantity { get; set; }
    }

    public class SearchClientResponse
    {
        public int error { get; set; }
        public string error_message { get; set; }
        /// <summary>
        /// Here result_code is a string, while the sale and confirmation replies use an int, so
        /// comparisons against it must be on text.
        /// </summary>
        public string result_code { get; set; }
        public string result_text { get; set; }
        public string client_id { get; set; }
        public string state { get; set; }
        public string bonus_percent { get; set; }
        public decimal? discount_percent { get; set; }
        /// <summary>
        /// A double, unlike the decimal money fields, so it needs a conversion before it is
        /// combined with them.
        /// </summary>
        public double? bonus_balance { get; set; }
        public string bonus_out_percent { get; set; }
        public string program_name { get; set; }
        public string program_type { get; set; }
        public decimal? max_bill_bonus_out { get; set; }
        public decimal? max_bonus_out { get; set; }
        public string only_with_cards { get; set; }
        public string use_sms_code { get; set; }
        public string use_discount_sms { get; set; }
        public string sms_code_sum { get; set; }
        public string card_id { get; set; }
        public int? card_state { get; set; }
        public string card_code { get; set; }
        public string card_barcode { get; set; }
        public string phone { get; set; }
        public string birth_date { get; set; }
        public string first_name { get; set; }
        public string middle_name { get; set; }
        public string last_name { get; set; }
        public string full_name { get; set; }
        public int? sex { get; set; }
        public string client_email { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value reads as 0.
        /// </summary>
        public decimal discounted_total { get; set; }
        public decimal discount { get; set; }
        public string activate_client_type { get; set; }
        public string replace_card_type { get; set; }
        public string referral_system_is_used { get; set; }
        public decimal purchases_sum { get; set; }
        public string status_name { get; set; }
        public string next_period_status_name { get; set; }
        public string next_status_name { get; set; }
        public string next_status_purchases_sum { get; set; }
        public string next_status_bonus_percent { get; set; }
        public string next_status_discount_percent { get; set; }
        public int? progressive_scale_type { get; set; }
        public decimal? sum_to_next_status { get; set; }
        public int? phone_is_free { get; set; }
        /// <summary>
        /// Object-typed fields keep whatever JSON value arrives, including null.
        /// </summary>
        public object outer_systems_interface_type { get; set; }
        public List<SpecialDaysType> special_days_types { get; set; }
        public int? not_to_send_sms { get; set; }
        public int? not_to_send_email { get; set; }
        public List<string> tags { get; set; }
        public List<string> top_sales { get; set; }
        public object program_write_off_type { get; set; }
        public int? allow_manual_card_spend { get; set; }
        public BillData _bill_data { get; set; }
        public List<Card> cards { get; set; }
        public List<Interface> interfaces { get; set; }
    }
    public class SpecialDaysType
    {
        public int id { get; set; }
        public string aname { get; set; }
        public string value { get; set; }
    }
    public class SearchPromocodeRequest
    {
        public string promo_code { get; set; }
    }
    #endregion
}
