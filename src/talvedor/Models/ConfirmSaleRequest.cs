/*
 * Bodies for the sale confirmation call: the request names the sale by move_id plus two times, and
 * the reply returns a code and text.
 */
namespace Resto.Front.Api.talvedor.Models
{
    #region Json to C#
    public class ConfirmSaleRequest
    {
        public string move_id { get; set; }
        public string doc_open_dt { get; set; }
        public string doc_dt { get; set; }
    }

    public class ConfirmSaleResponse
    {
        public int result_code { get; set; }
        public string result_text { get; set; }
    }
    #endregion
}
