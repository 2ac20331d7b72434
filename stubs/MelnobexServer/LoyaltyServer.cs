/*
 * Stand-in of the melnobex loyalty service: answers POST <base>/searchclient, /processsale,
 * /confirmsale, /searchpromocode and /goods on 127.0.0.1 with JSON, checking ?h=<api key>. A wrong
 * key or a bad request gets an HTTP error status with a JSON error body; a refusal of the service
 * gets result_code 1 with result_text. Clients and promo codes come from the data file; balances,
 * sales and the uploaded menu live in memory. Every figure is computed from the request:
 * a line's discount is the client's discount percent (programs 1 and 2) plus the percents of its
 * promo codes; spending is allowed up to bonus_out_percent of the discounted total within the
 * balance (programs 0, 2, 3); bonus_percent of what is paid in money is earned (programs 0, 2).
 * A sale changes the balance when it is confirmed, and a confirmed return takes that change back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MelnobexServer
{
    public class LoyaltyServer
    {
        private class Sale
        {
            public JsonNode Client;
            public decimal BonusOut, BonusIn;
            public Sale Original;
            public bool Confirmed, Returned;
        }

        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly JsonArray clients, promoCodes;
        private readonly Dictionary<string, Sale> sales = new Dictionary<string, Sale>();
        private readonly object stateLock = new object();
        private JsonNode menu;

        public LoyaltyServer(int port, string apiKey, string dataFile)
        {
            this.apiKey = apiKey;
            var data = JsonNode.Parse(File.ReadAllText(dataFile));
            clients = data["clients"].AsArray();
            promoCodes = data["promo_codes"].AsArray();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) when (!listener.IsListening) { return; }
                    Handle(context);
                }
            });
        }

        /// <summary>
        /// Stops answering; Start answers again with the same clients and sales.
        /// </summary>
        public void Stop() => listener.Stop();

        private void Handle(HttpListenerContext context)
        {
            var status = 200;
            JsonNode reply;
            try
            {
                if (context.Request.QueryString["h"] != apiKey)
                {
                    status = 401;
                    reply = Error("Неверный ключ api");
                }
                else
                {
                    var body = JsonNode.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    var method = context.Request.Url.Segments.Last().Trim('/');
                    lock (stateLock)
                    {
                        reply = method switch
                        {
                            "searchclient" => SearchClient(body),
                            "processsale" => ProcessSale(body),
                            "confirmsale" => ConfirmSale(body),
                            "searchpromocode" => SearchPromocode(body),
                            "goods" => Goods(body),
                            _ => null
                        };
                    }
                    if (reply == null)
                    {
                        status = 404;
                        reply = Error("Неизвестный метод " + method);
                    }
                }
            }
            catch (Exception ex)
            {
                status = 400;
                reply = Error("Неверный запрос: " + ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(WriteOptions));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JsonObject Error(string message) => new JsonObject { ["error"] = 1, ["error_message"] = message };

        private static JsonObject Refusal(string text) => new JsonObject { ["result_code"] = 1, ["result_text"] = text };

        /// <summary>
        /// search_mode 0 looks for the phone, 1 for a card's code or barcode; card is the card found,
        /// or the client's first card.
        /// </summary>
        private JsonNode FindClient(int mode, string value, out JsonNode card)
        {
            card = null;
            foreach (var client in clients)
            {
                var cards = client["cards"].AsArray();
                card = mode == 0
                    ? ((string)client["phone"] == value ? cards.FirstOrDefault() : null)
                    : cards.FirstOrDefault(c => (string)c["code"] == value || (string)c["barcode"] == value);
                if (card != null)
                    return client;
            }
            return null;
        }

        private decimal DiscountPercent(JsonNode client, JsonNode promoCodesOfRequest)
        {
            var percent = (string)client["program_type"] is "1" or "2" ? (decimal)client["discount_percent"] : 0m;
            foreach (var coupon in promoCodesOfRequest?["coupons"]?.AsArray() ?? new JsonArray())
                percent += (decimal?)promoCodes.FirstOrDefault(p => (string)p["code"] == (string)coupon["coupon"])?["discount_percent"] ?? 0m;
            return Math.Min(percent, 100m);
        }

        /// <summary>
        /// The request's lines with their discounted figures, the bill discount and the discounted total.
        /// </summary>
        private (JsonObject billData, decimal discountedTotal) Price(JsonNode goods, decimal percent)
        {
            var items = new JsonArray();
            decimal total = 0, discountedTotal = 0;
            foreach (var good in goods?.AsArray() ?? new JsonArray())
            {
                var item = good.DeepClone().AsObject();
                var lineTotal = (decimal)good["total"];
                var lineDiscounted = Math.Round(lineTotal * (100m - percent) / 100m, 2);
                item["discounted_total"] = lineDiscounted;
                item["discounted_price"] = Math.Round(lineDiscounted / (decimal)good["quantity"], 2);
                items.Add(item);
                total += lineTotal;
                discountedTotal += lineDiscounted;
            }
            return (new JsonObject { ["items"] = items, ["discount"] = total - discountedTotal }, discountedTotal);
        }

        private static decimal MaxBillBonusOut(JsonNode client, decimal discountedTotal)
        {
            return (string)client["program_type"] is "0" or "2" or "3"
                ? Math.Floor(discountedTotal * decimal.Parse((string)client["bonus_out_percent"]) / 100m)
                : 0m;
        }

        private static decimal MaxBonusOut(JsonNode client, decimal discountedTotal)
        {
            return Math.Min(MaxBillBonusOut(client, discountedTotal), Math.Floor((decimal)client["bonus_balance"]));
        }

        private JsonNode SearchClient(JsonNode request)
        {
            var client = FindClient((int)request["search_mode"], (string)request["search_value"], out var card);
            if (client == null)
                return new JsonObject { ["error"] = 0, ["result_code"] = "1", ["result_text"] = "Клиент не найден" };
            var percent = DiscountPercent(client, request["promo_codes"]);
            var (billData, discountedTotal) = Price(request["goods_data"], percent);
            var reply = client.DeepClone().AsObject();
            reply.Remove("cards");
            reply["error"] = 0;
            reply["result_code"] = "0";
            reply["result_text"] = (int)card["state"] != 0 ? "Карта не активна" : "OK";
            reply["discount_percent"] = percent;
            reply["max_bonus_out"] = MaxBonusOut(client, discountedTotal);
            reply["max_bill_bonus_out"] = MaxBillBonusOut(client, discountedTotal);
            reply["discounted_total"] = discountedTotal;
            reply["discount"] = billData["discount"].DeepClone();
            reply["card_code"] = card["code"].DeepClone();
            reply["card_barcode"] = card["barcode"].DeepClone();
            reply["card_state"] = card["state"].DeepClone();
            reply["_bill_data"] = billData;
            return reply;
        }

        /// <summary>
        /// Registers a sale (type 0) or a return (type 1) under its move_id; an unconfirmed move may be
        /// sent again and replaces the earlier one.
        /// </summary>
        private JsonNode ProcessSale(JsonNode request)
        {
            var client = request["client_id"] != null
                ? clients.FirstOrDefault(c => (string)c["client_id"] == (string)request["client_id"])
                : FindClient((int)request["client_search_mode"], (string)request["client_search_value"], out _);
            if (client == null)
                return Refusal("Клиент не найден");
            var moveId = (string)request["move_id"];
            if (sales.TryGetValue(moveId, out var earlier) && earlier.Confirmed)
                return Refusal("Чек уже проведен");
            Sale original = null;
            if ((int)request["type"] == 1)
            {
                if (!sales.TryGetValue((string)request["return_move_id"] ?? "", out original))
                    return Refusal("Чек продажи не найден");
                if (original.Returned)
                    return Refusal("Чек уже возвращен");
            }
            var (billData, discountedTotal) = Price(request["goods_data"], DiscountPercent(client, request["promo_codes"]));
            var bonusOut = (decimal)request["bonus_out"];
            if (original == null && bonusOut > MaxBonusOut(client, discountedTotal))
                return Refusal("Недостаточно бонусов для списания");
            var bonusIn = (string)client["program_type"] is "0" or "2"
                ? Math.Round((discountedTotal - bonusOut) * decimal.Parse((string)client["bonus_percent"]) / 100m, 2)
                : 0m;
            sales[moveId] = new Sale { Client = client, BonusOut = bonusOut, BonusIn = bonusIn, Original = original };
            return new JsonObject { ["result_code"] = 0, ["result_text"] = "OK", ["_bill_data"] = billData };
        }

        private JsonNode ConfirmSale(JsonNode request)
        {
            if (!sales.TryGetValue((string)request["move_id"] ?? "", out var sale))
                return Refusal("Чек не найден");
            if (sale.Confirmed)
                return Refusal("Чек уже проведен");
            if (sale.Returned)
                return Refusal("Чек возвращен");
            sale.Confirmed = true;
            if (sale.Original == null)
                AddBalance(sale.Client, sale.BonusIn - sale.BonusOut);
            else
            {
                if (sale.Original.Confirmed)
                    AddBalance(sale.Client, sale.Original.BonusOut - sale.Original.BonusIn);
                sale.Original.Returned = true;
            }
            return new JsonObject { ["result_code"] = 0, ["result_text"] = "OK" };
        }

        private static void AddBalance(JsonNode client, decimal change)
        {
            client["bonus_balance"] = (decimal)client["bonus_balance"] + change;
        }

        private JsonNode SearchPromocode(JsonNode request)
        {
            var promo = promoCodes.FirstOrDefault(p => (string)p["code"] == (string)request["promo_code"]);
            return promo == null
                ? Refusal("Промокод не найден")
                : new JsonObject { ["result_code"] = 0, ["result_text"] = $"Скидка по промокоду {promo["discount_percent"]}%" };
        }

        /// <summary>
        /// Keeps the uploaded menu tree and tells how many products it holds.
        /// </summary>
        private JsonNode Goods(JsonNode request)
        {
            int Count(JsonArray nodes) => nodes.Sum(n => (bool)n["is_group"] ? Count(n["inside"]?.AsArray() ?? new JsonArray()) : 1);
            var count = Count(request.AsArray());
            menu = request;
            return new JsonObject { ["result_code"] = 0, ["result_text"] = $"Принято позиций меню: {count}" };
        }
    }
}
