/*
 * Per-order record kept in storage under the order id. It holds the client lookup request and
 * reply, the sale calculation request and reply, the confirmation request and state flags.
 */
using System;
using Resto.Front.Api.Plugins.Common.Storage.Interfaces;

namespace Resto.Front.Api.talvedor.Models
{
    /// <summary>
    /// Модель данных кисбил + снэпшотов на чек
    /// </summary>
    public class MelnobexData : IStorageItem
    {
        public Guid orderId { get; set; }

        public DateTime card_apply_dt { get; set; }
        public SearchClientResponse search_response { get; set; }
        public bool redeem { get; set; } = false;
        public SearchClientRequest search_request { get; set; }
        public ProcessSaleRequest cheque_request { get; set; }

        public ProcessSaleResponse cheque_response { get; set; }
        public bool confirmed { get; set; } = false;
        public bool canceled { get; set; } = false;

        public string promocode { get; set; }
        /// <summary>
        /// Nullable, so it stays null until a value is set.
        /// </summary>
        public bool? offline { get; set; } = null;
        public decimal discount_sum { get; set; } = 0;
        public bool recalculate { get; set; } = false;
        public string move_id { get; set; }
        public ConfirmSaleRequest confirm_sale_request { get; set; }
        /// <summary>
        /// The id is orderId as text, so records that share an orderId share an id.
        /// </summary>
        public string StorageId 
        {
            get
            {
                return orderId.ToString();
            }
        }
    }
}
