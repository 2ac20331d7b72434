/*
 * Posts JSON requests to the loyalty server and turns the replies into response models. Each
 * public call serializes its request and goes through Send. Send repeats SendOnce up to three
 * times, but only while a failure is classed as a network failure. SendOnce reads the server
 * address and api key from the settings, adds the key as the h query parameter and applies a 10
 * second timeout. An HTTP error status with a body counts as an application error, is not retried,
 * and its text becomes the error. On any error the methods return null and set error, so callers
 * check error before using the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.talvedor.Models;
using Resto.Front.Api.talvedor.Properties;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Json;

namespace Resto.Front.Api.talvedor
{
    /// <summary>
    /// База работы с api
    /// </summary>
    public partial class PaymentApi
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PaymentApi));

        /// <summary>
        /// Three attempts with a 10 second timeout each let an unreachable server hold a caller for
        /// about 30 seconds of timeouts before Send gives up.
        /// </summary>
        private const int SendAttempts = 3;
        private const int SendTimeoutMs = 10000;
        /// <summary>
        /// PrepareForLog cuts logged request and response bodies at this length.
        /// </summary>
        private const int MaxLoggedBodyLength = 4000;

        /// <summary>
        /// Расширенный WebClient с настраиваемым таймаутом на запрос и на чтение ответа
        /// </summary>
        private class TimeoutWebClient : WebClient
        {
            public int Timeout { get; set; }

            /// <summary>
            /// WebClient calls this for each request. The override applies Timeout both to the
            /// whole request and to reading and writing the request and response streams.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = Timeout;
                    if (request is HttpWebRequest http)
                    {
                        http.ReadWriteTimeout = Timeout;
                    }
                }
                return request;
            }
        }

        /// <summary>
        /// Запрос данных по клиенту
        /// </summary>
        public static SearchClientResponse SearchClient(SearchClientRequest request, out string error)
        {
            var result_str = Send("/searchclient", request, out error);
            if (!string.IsNullOrEmpty(error))
            {
                // Only errors that mention the service's host name get the cashier-facing text,
                // for example a failed name resolution. Timeouts and other messages pass through
                // unchanged.
                if (error.Contains("melnobex.ru"))
                {
                    error = "Нет связи с системой лояльности. Не удалось получить данные о клиенте. Нажмите Закрыть";
                }
                return null;
            }

            return JsonConvert.DeserializeObject<SearchClientResponse>(result_str);
        }

        /// <summary>
        /// Отправка заказа на просчет
        /// </summary>
        public static ProcessSaleResponse ProcessSale(ProcessSaleRequest request, out string error, out bool network_error)
        {
            var result_str = Send("/processsale", request, out error, out network_error);
            _logger.Info($"Network error is {network_error}", nameof(ProcessSale));
            if (!string.IsNullOrEmpty(error))
            {
                if (error.Contains("melnobex.ru"))
                {
                    // Any error that mentions the host name sets network_error, even one read from
                    // an HTTP error body. The caller then takes the offline path.
                    network_error = true; // перенаправляем в процесс оффлайна
                    error = "Нет связи с системой лояльности. Перед оплатой в оффлайне необходимо удалить тип оплаты и скидку вручную"; 
                }
                return null;
            }
            return JsonConvert.DeserializeObject<ProcessSaleResponse>(result_str);
        }

        /// <summary>
        /// Отправка заказа на проведение
        /// </summary>
        public static ConfirmSaleResponse ConfirmSale(ConfirmSaleRequest request, out string error)
        {
            var result_str = Send("/confirmsale", request, out error);
            if (!string.IsNullOrEmpty(error))
            {
                if (error.Contains("melnobex.ru"))
                {
                    error = "Нет связи с системой лояльности";
                }
                return null;
            }
            return JsonConvert.DeserializeObject<ConfirmSaleResponse>(result_str);
        }

        /// <summary>
        /// Проверка промокода
        /// </summary>
        public static ProcessSaleResponse CheckPromocode(string promocode, out string error)
        {
            // Server-side and transport errors are returned as they are, with no cashier-facing
            // text put in their place.
            var result_str = Send("/searchpromocode", new SearchPromocodeRequest() { promo_code = promocode }, out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ProcessSaleResponse>(result_str);
        }

        /// <summary>
        /// Загрузка меню
        /// </summary>

        internal static ProcessSaleResponse UploadMenu(List<MelnobexItem> inside, out string error)
        {
            // The list is serialized as a bare JSON array of menu nodes.
            var result_str = Send("/goods", inside, out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ProcessSaleResponse>(result_str);
        }

        /// <summary>
        /// The result and error come from the last attempt. Example: two timeouts and then a
        /// success return the body with error null and network_error false. Three timeouts return
        /// null, the last timeout message and network_error true. Missing settings and HTTP error
        /// bodies stop the loop after the first attempt.
        /// </summary>
        public static string Send(string path, string request_string, out string error, out bool network_error)
        {
            string result = null;
            error = null;
            network_error = false;

            for (var attempt = 1; attempt <= SendAttempts; attempt++)
            {
                result = SendOnce(path, request_string, out error, out network_error);
                if (!network_error) break; // успех ИЛИ ошибка приложения (серверная) - повтор не нужен
                _logger.Warn($"Attempt {attempt}/{SendAttempts} to {path} failed with network error: {error}");
            }

            return result;
        }

        private static string SendOnce(string path, string request_string, out string error, out bool network_error)
        {
            error = null;
            network_error = false;

            // A blank or missing server address or key fails before any network call and leaves
            // network_error false, so Send does not retry it.
            var server = (Settings.Default.server ?? string.Empty).Trim();
            if (server.Length == 0)
            {
                error = "Server address is not configured";
                _logger.Error("Error on send request: server address is not configured");
                return null;
            }

            var api_key = (Settings.Default.api_key ?? string.Empty).Trim();
            if (api_key.Length == 0)
            {
                error = "Api key is not configured";
                _logger.Error("Error on send request: api key is not configured");
                return null;
            }

            // Trimming slashes on both sides joins the parts with exactly one slash. For example,
            // a server ending in "/load/" plus "/goods" gives ".../load/goods".
            var url = server.TrimEnd('/') + "/" + path.TrimStart('/');

            try
            {
                // The log shows only whether the key is set, never its value.
                _logger.Info($"POST to URL: {url}?h={MaskSecret(api_key)}");
                _logger.Info($"Request: {PrepareForLog(request_string)}");

                using (var client = new TimeoutWebClient { Timeout = SendTimeoutMs })
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                    // UploadString sends a POST. The UTF-8 Encoding set on the client is used both
                    // to encode the body and to decode the reply.
                    var result = client.UploadString(url + "?h=" + api_key, request_string);

                    _logger.Info($"Response: {PrepareForLog(result)}");

                    return result;
                }
            }
            catch (WebException webex)
            {
                // WebClient throws WebException both for non-success HTTP statuses and for
                // transport failures. ReadErrorBody tells them apart by whether a response
                // arrived.
                _logger.Error("WebException on request", webex);
                // Сервер ответил кодом >= 400: тело ошибки содержит осмысленный текст
                error = ReadErrorBody(webex);
                if (error != null)
                {
                    _logger.Error($"WebException response: {PrepareForLog(error)}");
                    // Only bodies that start with '{' go through ExtractErrorMessage. Plain-text
                    // bodies are returned as they are, and an empty body gives the status message.
                    if (error.StartsWith("{")) error = ExtractErrorMessage(error);
                    if (error.Length == 0) error = webex.Message;
                    network_error = false;
                    return null;
                }
                // Реальный сетевой сбой: сервер недоступен / таймаут
                error = webex.Message;
                network_error = true;
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception is classed as a network failure, so Send retries it.
                _logger.Error("Error on send request", ex);
                error = ex.Message;
                network_error = true;
                return null;
            }
        }

        /// <summary>
        /// Прочитать тело ответа при ошибочном HTTP-статусе (>= 400)
        /// </summary>
        private static string ReadErrorBody(WebException webex)
        {
            var response = webex.Response;
            // A WebException with no response means no HTTP reply arrived at all.
            if (response == null) return null; // сервер не отвечал - это сетевой сбой
            try
            {
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null) return null;
                    using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Error on read error response", ex);
                return null;
            }
            finally
            {
                // The response is disposed even when reading its stream fails, which releases the
                // connection.
                response.Dispose();
            }
        }

        private static string MaskSecret(string value) => string.IsNullOrEmpty(value) ? "<empty>" : "<set>";

        private static string PrepareForLog(string json)
        {
            if (string.IsNullOrEmpty(json)) return "<empty>";
            // Example: a 5000-character body is logged as its first 4000 characters followed by an
            // ellipsis.
            return json.Length <= MaxLoggedBodyLength ? json : json.Substring(0, MaxLoggedBodyLength) + "…";
        }

        private static string Send(string path, object request, out string error, out bool network_error)
        {
            var request_string = JsonConvert.SerializeObject(request, JsonSettings.Default);
            return Send(path, request_string, out error, out network_error);
        }

        private static string Send(string path, object request, out string error)
        {
            var request_string = JsonConvert.SerializeObject(request, JsonSettings.Default);
            // The network flag is discarded here. Callers of this overload still get the retries,
            // but they can only tell offline from server errors by the error text.
            return Send(path, request_string, out error, out _);
        }
    }
}
