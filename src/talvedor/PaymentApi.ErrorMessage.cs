/*
 * Reads the error text out of a JSON error body of the loyalty service.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.talvedor
{
    public partial class PaymentApi
    {
        /// <summary>
        /// The body's error_message, else its result_text; the body itself when it is no JSON
        /// object or holds neither.
        /// </summary>
        private static string ExtractErrorMessage(string json)
        {
            try
            {
                var body = JObject.Parse(json);
                var message = (string)(body["error_message"] ?? body["result_text"]);
                return string.IsNullOrEmpty(message) ? json : message;
            }
            catch (Exception)
            {
                return json;
            }
        }
    }
}
