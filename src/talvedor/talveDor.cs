/*
 * Links POS orders to a loyalty service through PaymentApi. Staff buttons bind a guest to an order
 * and keep one MelnobexData record per order in dataStorage. CalculateAndApplyDiscount re-prices
 * the order's goods with the service and writes the returned discount onto the order, and the
 * payment-screen hook adds a bonus payment item when the guest chose to spend. At payment,
 * ProcessSale registers the sale and RefundOrder reverses it, and the OrderChanged observer
 * confirms the stored sale once an order reaches Closed. Failed requests on several of these paths
 * are serialized into offlineQueueStorage, and a periodic worker replays unsent entries. Most
 * steps reread the per-order record from dataStorage after changing it instead of keeping a local
 * copy.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.talvedor.Models;
using Resto.Front.Api.talvedor.Properties;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.Plugins.Common.Logger;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.talvedor
{
    /// <summary>
    /// Plugin entry object. The constructor registers the buttons, notification handlers and
    /// payment system, Dispose releases them, and the class also observes order changes itself
    /// through OnNext.
    /// </summary>
    [PluginLicenseModuleId(21112118)]
    public class talveDor : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Each registration returns an IDisposable that is pushed here. Dispose pops them, so they
        /// are released in the reverse order of registration.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Static so that the static helpers SetType, SetDiscount and ClearDiscount log through the
        /// same logger as the instance methods.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("talveDor");
        /// <summary>
        /// Holds one MelnobexData record per order Guid. It is read with GetData and changed with
        /// UpdateData or TryUpdateData, and RemoveData unbinds the guest.
        /// </summary>
        private readonly MelnoBexDataStorage dataStorage;
        /// <summary>
        /// Items carry an orderId, an API path and a serialized request, plus a sended flag that
        /// ProcessOfflineQueue sets after a successful replay.
        /// </summary>
        private readonly OfflineQueueStorage offlineQueueStorage;
        /// <summary>
        /// Last order status seen by OnNext, keyed by order id. It lets OnNext detect the step into
        /// Closed, and the entry is removed once that step has been handled.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OrderStatus> lastOrderStatus = new ConcurrentDictionary<Guid, OrderStatus>();
        /// <summary>
        /// 0 until Dispose first runs. Interlocked.Exchange sets it to 1, so any later Dispose call
        /// returns at once.
        /// </summary>
        private int disposeState;
        private PeriodicWorker offlineQueueWorker;

        /// <summary>
        /// Exposes the same storage instance inside the assembly, so code outside this class works
        /// on the same per-order records.
        /// </summary>
        internal MelnoBexDataStorage DataStorage => dataStorage;

        /// <summary>
        /// Re-queried on every access. FirstOrDefault gives null when no active payment type is
        /// returned for this key.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes("melnobexLoyalty").FirstOrDefault();

        /// <summary>
        /// Resolved on every access by exact name match against the configured name. It is null
        /// when no discount type has that name, and the Id comparisons elsewhere use this property.
        /// </summary>
        public static IDiscountType DiscountType
        {
            get
            {
                var discountTypeName = GetDiscountTypeName();
                return PluginContext.Operations.GetDiscountTypes().FirstOrDefault(x => x.Name == discountTypeName);
            }
        }

        /// <summary>
        /// Returns the discount_type setting, or the fixed fallback name when that setting is null
        /// or "". ProcessSale matches discounts by this name, while other methods compare
        /// DiscountType.Id.
        /// </summary>
        private static string GetDiscountTypeName()
        {
            var discountTypeName = Settings.Default.discount_type;
            if (!string.IsNullOrEmpty(discountTypeName))
            {
                return discountTypeName;
            }
            return "MOP";
        }

        /// <summary>
        /// Storage objects are created before anything is registered, because handlers can fire
        /// once they are subscribed. Settings are only logged and checked: a failed check does not
        /// stop construction.
        /// </summary>
        public talveDor()
        {
            subscriptions = new Stack<IDisposable>();
            dataStorage = new MelnoBexDataStorage(true);
            offlineQueueStorage = new OfflineQueueStorage(true);

            LogSettings();
            ValidateSettings();

            // The processor gets this plugin instance and is registered as a payment system
            // further down.
            MelnobexPaymentProcessor melnobexPaymentProcessor = new MelnobexPaymentProcessor(this);

            // If any registration throws, the catch only logs. Registrations already pushed stay
            // in subscriptions for Dispose, but later ones and the offline worker are never
            // created.
            try
            {
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("melnobex", MelnobexButtonClick));
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("melnobex - промокод", MelnobexPromocodeButtonClick));

                MenuSender.RegisterButtons(subscriptions);

                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(melnobexPaymentProcessor));
                subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));
                subscriptions.Push(PluginContext.Notifications.BeforeProceedOrderPayment.Subscribe(BeforeProceedOrderPayment));
                // Passing this makes OnNext receive every changed order.
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

                // The worker calls ProcessOfflineQueue with the argument 60000 as its period. It
                // is created last, so queue replay starts only after every handler is in place.
                offlineQueueWorker = new PeriodicWorker(() =>
                {
                    ProcessOfflineQueue();
                }, 60000, true, true);
            }
            catch (Exception ex)
            {
                _logger.Error("Error on plugin subscriptions", ex);
            }
        }

        /// <summary>
        /// The api_key goes through MaskSecret, so the log shows only whether a key is set. The
        /// server address and discount type name are written in full.
        /// </summary>
        private void LogSettings()
        {
            try
            {
                _logger.Info($"Current settings: {nameof(Settings.Default.server)}: {Settings.Default.server}, {nameof(Settings.Default.api_key)}: {MaskSecret(Settings.Default.api_key)}, {nameof(Settings.Default.discount_type)}: {Settings.Default.discount_type}, ModuleId: 21112118");
            }
            catch (Exception ex)
            {
                _logger.Error("Error on log settings.", ex);
            }
        }

        /// <summary>
        /// Both checks only write errors to the log. Requests are still attempted with empty
        /// settings, and any exception here is swallowed so that construction continues.
        /// </summary>
        private void ValidateSettings()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Settings.Default.server))
                {
                    _logger.Error("Settings validation failed: server address is not configured");
                }

                if (string.IsNullOrWhiteSpace(Settings.Default.api_key))
                {
                    _logger.Error("Settings validation failed: api key is not configured, requests to the loyalty system are not sent");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on validate settings.", ex);
            }
        }

        /// <summary>
        /// Reports only whether a value is present: null or "" gives "&lt;empty&gt;", and any other
        /// value gives "&lt;set&gt;". The secret itself is never returned.
        /// </summary>
        private static string MaskSecret(string value) => string.IsNullOrEmpty(value) ? "<empty>" : "<set>";

        /// <summary>
        /// Appends a not-yet-sent item. ProcessOfflineQueue replays items in queue order, which is
        /// why callers always enqueue /processsale before /confirmsale for the same order.
        /// </summary>
        private void EnqueueOffline(Guid orderId, string path, string requestString) { offlineQueueStorage.Enqueue(new OfflineQueue { orderId = orderId, path = path, request_string = requestString }); }

        /// <summary>
        /// Registers the sale for orders that have a bound guest and are fiscalized before payment.
        /// An OperationCanceledException from ProcessSale is shown to the user and rethrown out of
        /// the handler. Any other exception is only logged, and the handler returns normally.
        /// </summary>
        private void BeforeProceedOrderPayment((IOrder order, IViewManager views, IOperationService operations) ctx)
        {
            try
            {
                _logger.InfoOrder($"BeforeProceedOrderPayment, payments: {ctx.order.Payments.Count}", ctx.order);
                var data = dataStorage.GetData(ctx.order.Id);
                if (data == null)
                    return;
                // Orders not fiscalized before payment return here without a sale request, so no
                // confirm_sale_request is stored for them on this path.
                if (!ctx.order.IsFiscalizedBeforePayment)
                    return;

                ProcessSale((ctx.order, ctx.order.Payments, ctx.operations, ctx.views), data);
            }
            catch (OperationCanceledException ex)
            {
                ctx.views.ShowErrorPopup(ex.Message, null);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error on proceed order payment", ex);
            }
        }

        /// <summary>
        /// Takes a snapshot of the unsent items and sends each one in order. A successful send
        /// marks the item as sent, and the first error response ends the pass.
        /// </summary>
        private void ProcessOfflineQueue()
        {
            try
            {
                List<OfflineQueue> current_queue = offlineQueueStorage.GetQueue().Where(x => !x.sended).ToList();
                _logger.Info($"Send offline sales, count: {current_queue.Count}");
                foreach (var item in current_queue)
                {
                    _logger.InfoOrder("Send offline request", item.orderId);
                    try
                    {
                        // Only the error string decides success. network_error is read but does
                        // not change the outcome.
                        PaymentApi.Send(item.path, item.request_string, out var error, out var network_error);
                        if (string.IsNullOrEmpty(error))
                        {
                            // TryUpdateItem marks the first match, so the predicate names this
                            // item: its order, its path and not yet sent.
                            offlineQueueStorage.TryUpdateItem(x => x.orderId == item.orderId && x.path == item.path && !x.sended, x => x.sended = true, true);
                        }
                        else
                        {
                            // Stopping here holds back every later item until the next worker run.
                            // Example: if /processsale for an order fails, that order's
                            // /confirmsale is not sent in the same pass. An exception from Send is
                            // only logged, and the loop moves on to the next item.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error on send offline request", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on process offline queue", ex);
            }
        }

        /// <summary>
        /// Needs a guest already bound to the order. An existing code can be kept, replaced or
        /// removed; a new code is checked with the service before it is stored, and the order is
        /// then re-priced.
        /// </summary>
        private void MelnobexPromocodeButtonClick((IOrder order, IOperationService operations, IViewManager views) ctx)
        {
            var data = dataStorage.GetData(ctx.order.Id);
            if (data == null)
            {
                ctx.views.ShowErrorPopup("Сначала привяжите клиента");
                return;
            }
            if (!string.IsNullOrEmpty(data.promocode))
            {
                var action = ctx.views.ShowYesNoCancelPopup("melnobex", "Уже введен промокод " + data.promocode, "Заменить", "Удалить", "Отмена");
                // null (cancel) changes nothing. false removes the code. true falls through to
                // entering a replacement code.
                if (action == null) { return; }
                else if (action == false)
                {
                    // The code is cleared in all three places, so neither the next search nor the
                    // stored sale request still carries it. The re-pricing that follows then
                    // applies the discount without it.
                    dataStorage.TryUpdateData(data.orderId, d =>
                    {
                        d.promocode = null;
                        d.cheque_request.promo_codes = null;
                        d.search_request.promo_codes = null;
                    }, true);
                    CalculateAndApplyDiscount(ctx, dataStorage.GetData(data.orderId));
                    return;
                }
            }
            var promocode = ctx.views.ShowKeyboard("Введите промокод");
            if (!string.IsNullOrEmpty(promocode))
            {
                var checkResult = PaymentApi.CheckPromocode(promocode, out var error);
                // A code is rejected on a transport error or on any positive result_code. The
                // popup shows the error when there is one, otherwise the service's result_text.
                if (!string.IsNullOrEmpty(error) || checkResult.result_code > 0)
                {
                    ctx.views.ShowErrorPopup(error ?? checkResult.result_text);
                    return;
                }
                dataStorage.TryUpdateData(data.orderId, d => d.promocode = promocode, true);
                // The first re-pricing refreshes search_response with the promo code so the dialog
                // shows current figures. The dialog can change the earn or spend choice or unbind
                // the guest. The second re-pricing applies that choice; when the guest was
                // unbound, GetData returns null and only the discount is cleared.
                CalculateAndApplyDiscount(ctx, dataStorage.GetData(data.orderId));
                ShowClientInfo(ctx, dataStorage.GetData(data.orderId));
                CalculateAndApplyDiscount(ctx, dataStorage.GetData(data.orderId));
            }
        }

        /// <summary>
        /// Sends a return (type 1) for orders where the guest spends bonuses. It expects a stored
        /// record with search_response. The return points at the order id and the order's open
        /// time, and gets a fresh move_id.
        /// </summary>
        private void OrderStorned((IOrder order, Guid ProductItemId, IUser storner) ctx)
        {
            var data = dataStorage.GetData(ctx.order.Id);
            if (!data.redeem)
                return;

            var request = new ProcessSaleRequest();
            request.client_id = data.search_response.client_id;
            request.type = 1;
            request.return_move_id = ctx.order.Id.ToString();
            request.return_doc_dt = ctx.order.OpenTime.ToString("dd.MM.yyyy HH:mm:ss");
            request.move_id = Guid.NewGuid().ToString();
            request.doc_open_dt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            // On an error the return is dropped and no confirm is sent. The result of the confirm
            // call below is not checked.
            PaymentApi.ProcessSale(request, out var error, out var network_error);
            if (!string.IsNullOrEmpty(error))
                return;

            PaymentApi.ConfirmSale(new ConfirmSaleRequest
            {
                doc_dt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                doc_open_dt = request.doc_open_dt,
                move_id = request.move_id
            }, out error);
        }

        /// <summary>
        /// Runs before the cheque is printed. It refuses to print when the loyalty payment is a
        /// prepayment, skips any order that has a prepayment, and refunds the sale when every
        /// payment has been storned. views is never used here, which lets ConfirmPayment pass null.
        /// </summary>
        private void BeforeDoCheque((IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operations, IViewManager views) ctx)
        {
            try
            {
                _logger.InfoOrder($"BeforeDoCheque, status {ctx.order.Status}", ctx.order);
                var data = dataStorage.GetData(ctx.order.Id);
                _logger.InfoOrder($"Client data loaded: {data != null}, payments: {ctx.payments.Count}", ctx.order);
                _logger.InfoOrder($"Payment status: {ctx.payments.FirstOrDefault()?.Status}", ctx.order);
                // The OperationCanceledException is rethrown by the catch below, so printing is
                // refused when bonuses would be spent as a prepayment.
                if (ctx.payments.FirstOrDefault(x => x.Type.Id == PaymentType.Id)?.IsPrepay ?? false)
                {
                    throw new OperationCanceledException("Нельзя списывать бонусы в предоплате");
                }
                if (ctx.payments.Any(x => x.IsPrepay))
                {
                    _logger.InfoOrder("Prepay payment found, skip", ctx.order);
                    return;
                }
                if (data != null)
                {
                    // All is true for an empty collection, so an order with a stored record and no
                    // payments at all also reaches RefundOrder. The canceled flag stops a second
                    // refund once one has completed.
                    if (ctx.payments.All(x => x.Status == PaymentStatus.Storned))
                    {
                        if (data.canceled)
                            return;
                        RefundOrder(ctx, data);
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.Error("Operation canceled on before do cheque", ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error on before do cheque", ex);
            }
        }

        /// <summary>
        /// Turns the stored cheque request into the final sale and stores the matching
        /// ConfirmSaleRequest, which ConfirmPayment sends after the order closes. It first refuses
        /// to continue if the order's discount of the configured type differs from the last
        /// discount the service calculated.
        /// </summary>
        private void ProcessSale((IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operations, IViewManager views) ctx, MelnobexData data)
        {
            _logger.InfoOrder("ProcessSale", ctx.order);
            var discountSum = ctx.order.AppliedDiscounts.FirstOrDefault(x => x.Discount.DiscountType.Name == GetDiscountTypeName())?.DiscountSum;
            // Example: stored discount_sum 150 and the order shows 120, so the "changed manually"
            // message is thrown. Stored 0 with 120 on the order throws the "wrong sum" message
            // instead. When no discount of that type is on the order, discountSum is null and this
            // check passes.
            if (discountSum != null && discountSum != data.discount_sum)
                throw new OperationCanceledException(data.discount_sum == 0 ? "Неверная сумма скидки. Пожалуйста удалите скидку и повторите оплату еще раз" : "Скидка была изменена вручную, закрытие заказа невозможно, пожалуйста удалите скидку или перезайдите в заказ");

            // The confirm request reuses move_id and doc_open_dt from the sale request, so that it
            // refers to the same sale.
            var request = new ConfirmSaleRequest();
            request.doc_dt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            request.doc_open_dt = data.cheque_request.doc_open_dt;
            request.move_id = data.cheque_request.move_id;

            bool network_error = false;

            // The sale is sent again only when the guest chose to spend bonuses or no response is
            // stored yet. Otherwise the response from the last re-pricing stands, and only the
            // confirm request is stored.
            if (data.redeem || data.cheque_response == null)
            {
                // With no loyalty payment on the order, the sale is forced to an earn-only one:
                // redeem is cleared and bonus_out set to 0 before the request is sent.
                if (!ctx.payments.Any(x => x.Type.Id == PaymentType.Id))
                {
                    dataStorage.TryUpdateData(data.orderId, d =>
                    {
                        d.redeem = false;
                        d.cheque_request.bonus_out = 0;
                    }, false);
                    ProcessSaleRequest cheque_request = data.cheque_request;
                    var cheque_response = PaymentApi.ProcessSale(cheque_request, out var error, out network_error);
                    // The request pair is queued for later, and the method returns before the
                    // confirm request is stored. ConfirmPayment then finds the queued /confirmsale
                    // and leaves the order to the worker.
                    if (!string.IsNullOrEmpty(error))
                    {
                        _logger.WarnOrder($"ProcessSale failed, order queued for offline processing: {error}", ctx.order);
                        dataStorage.TryUpdateData(data.orderId, d =>
                        {
                            d.offline = true;
                            d.cheque_request.is_offline = true;
                        }, true);
                        EnqueueOffline(ctx.order.Id, "/processsale", JsonConvert.SerializeObject(cheque_request));
                        EnqueueOffline(ctx.order.Id, "/confirmsale", JsonConvert.SerializeObject(request));
                        return;
                    }
                    dataStorage.TryUpdateData(data.orderId, d => d.cheque_response = cheque_response, false);

                    var order = ctx.order;
                    if (data.cheque_response._bill_data != null)
                    {
                        var calculated_discount = data.cheque_response._bill_data.discount;
                        _logger.InfoOrder($"Discount percent: {data.search_response?.discount_percent}, order sum {order.ResultSum}, discount: {calculated_discount}", order);
                        // The service returned a discount, but the order has no discount of the
                        // plugin's type. The sale is sent again with is_offline set and the stored
                        // discount_sum reset to 0, and that response replaces the stored one. If
                        // this repeat fails or returns a positive result_code, the pair is queued
                        // as above.
                        if (calculated_discount > 0m && !order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == DiscountType.Id))
                        {
                            dataStorage.TryUpdateData(data.orderId, d =>
                            {
                                d.discount_sum = 0m;
                                d.cheque_request.is_offline = true;
                            }, false);
                            _logger.InfoOrder("There is no discount in order but discount is calculated", order);
                            var repeated_response = PaymentApi.ProcessSale(data.cheque_request, out error, out network_error);
                            dataStorage.TryUpdateData(data.orderId, d => d.cheque_response = repeated_response, true);

                            if (!string.IsNullOrEmpty(error) || repeated_response.result_code > 0)
                            {
                                _logger.WarnOrder($"ProcessSale failed, order queued for offline processing: {error}", order);
                                EnqueueOffline(ctx.order.Id, "/processsale", JsonConvert.SerializeObject(cheque_request));
                                EnqueueOffline(ctx.order.Id, "/confirmsale", JsonConvert.SerializeObject(request));
                                return;
                            }
                        }
                        else
                        {
                            // The service's figure becomes the expected discount that the check at
                            // the top compares against on a later call.
                            dataStorage.TryUpdateData(data.orderId, d => d.discount_sum = calculated_discount, false);
                        }
                    }
                }
                else if(ctx.payments.All(x => x.Status == PaymentStatus.New))
                {
                    var cheque_request = data.cheque_request;
                    cheque_request.bonus_out = ctx.payments.FirstOrDefault(x => x.Type.Id == PaymentType.Id).Sum;
                    var cheque_response = PaymentApi.ProcessSale(cheque_request, out var error, out network_error);
                    // This branch does not queue. offline is set only when the failure was a
                    // network error, and the exception cancels the payment through
                    // BeforeProceedOrderPayment, which shows the message.
                    if (!string.IsNullOrEmpty(error))
                    {
                        _logger.WarnOrder($"ProcessSale failed, network error: {network_error}, error: {error}", ctx.order);
                        dataStorage.TryUpdateData(data.orderId, d => d.offline = network_error, true);
                        throw new OperationCanceledException(error);
                    }
                    dataStorage.TryUpdateData(data.orderId, d => d.cheque_response = cheque_response, false);

                    var order = ctx.order;
                    if (data.cheque_response._bill_data != null)
                    {
                        var calculated_discount = data.cheque_response._bill_data.discount;
                        _logger.InfoOrder($"Discount percent: {data.search_response.discount_percent}, order sum {order.ResultSum}, discount: {calculated_discount}", order);
                        // This test reads search_response.discount rather than the bill discount.
                        // The repeat sale below also sets the record's offline flag, unlike the
                        // earn-only branch.
                        if (data.search_response.discount > 0m && !order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == DiscountType.Id))
                        {
                            dataStorage.TryUpdateData(data.orderId, d =>
                            {
                                d.discount_sum = 0m;
                                d.cheque_request.is_offline = true;
                                d.offline = true;
                            }, false);
                            _logger.InfoOrder("There is no discount in order but discount is calculated", order);
                            var repeated_response = PaymentApi.ProcessSale(data.cheque_request, out error, out network_error);
                            dataStorage.TryUpdateData(data.orderId, d => d.cheque_response = repeated_response, true);

                            if (!string.IsNullOrEmpty(error) || repeated_response.result_code > 0)
                            {
                                _logger.WarnOrder($"ProcessSale failed, order queued for offline processing: {error}", order);
                                cheque_request.is_offline = true;
                                EnqueueOffline(ctx.order.Id, "/processsale", JsonConvert.SerializeObject(cheque_request));
                                EnqueueOffline(ctx.order.Id, "/confirmsale", JsonConvert.SerializeObject(request));
                                return;
                            }
                        }
                        else
                        {
                            dataStorage.TryUpdateData(data.orderId, d => d.discount_sum = calculated_discount, false);
                        }
                    }
                }
            }
            // Reached on every path that did not return or throw. ConfirmPayment treats a stored
            // request as ready to confirm.
            dataStorage.TryUpdateData(data.orderId, d => d.confirm_sale_request = request, true);
        }

        /// <summary>
        /// Registers a return (type 1) for the whole sale and then confirms it. Both requests are
        /// queued when the return fails, and only the confirm is queued when the confirm fails. The
        /// record is marked canceled only when the return itself went through.
        /// </summary>
        private void RefundOrder((IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operations, IViewManager views) ctx, MelnobexData data)
        {
            _logger.InfoOrder($"RefundOrder, discount sum {data.discount_sum}", ctx.order);
            // A JSON round trip gives an independent copy, so building the return does not change
            // the stored sale request. The copy then replaces it at the update below.
            var cheque_request = JsonConvert.DeserializeObject<ProcessSaleRequest>(JsonConvert.SerializeObject(data.cheque_request));
            cheque_request.type = 1;
            // The return points at the original sale through its doc_open_dt and move_id and gets
            // a new move_id of its own.
            cheque_request.return_doc_dt = cheque_request.doc_open_dt;
            cheque_request.return_move_id = cheque_request.move_id;
            cheque_request.move_id = Guid.NewGuid().ToString();
            cheque_request.doc_open_dt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            cheque_request.card_apply_dt = data.card_apply_dt.ToUniversalTime().ToString("dd.MM.yyyy HH:mm:ss");
            // Goods come from the service's last bill lines, with their discounted figures, rather
            // than from the current order. When no bill data is stored, the goods already in the
            // copied request are kept.
            if (data.cheque_response?._bill_data != null)
            {
                cheque_request.goods_data = data.cheque_response._bill_data.items.Select(x => new GoodsDatum
                {
                    code = x.code,
                    price = x.price,
                    total = x.total,
                    quantity = x.quantity,
                    discounted_price = x.discounted_price,
                    discounted_total = x.discounted_total
                }).ToList();
            }
            dataStorage.TryUpdateData(data.orderId, d => d.cheque_request = cheque_request, false);
            var sale_response = PaymentApi.ProcessSale(cheque_request, out var error, out var network_error);
            dataStorage.TryUpdateData(data.orderId, d => d.cheque_response = sale_response, true);
            var request = new ConfirmSaleRequest();
            request.doc_dt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            request.doc_open_dt = cheque_request.doc_open_dt;
            request.move_id = cheque_request.move_id;

            // On this path the record is not marked canceled. A later BeforeDoCheque with every
            // payment storned therefore calls RefundOrder again.
            if (!string.IsNullOrEmpty(error) || sale_response.result_code > 0)
            {
                _logger.WarnOrder($"ProcessSale refund failed, order queued for offline processing: {error}", ctx.order);
                cheque_request.is_offline = true;
                dataStorage.TryUpdateData(data.orderId, d => d.offline = true, true);
                EnqueueOffline(ctx.order.Id, "/processsale", JsonConvert.SerializeObject(cheque_request));
                EnqueueOffline(ctx.order.Id, "/confirmsale", JsonConvert.SerializeObject(request));
                return;
            }
            else
            {
                var confirm_response = PaymentApi.ConfirmSale(request, out error);
                if(!string.IsNullOrEmpty(error) || confirm_response.result_code > 0)
                {
                    EnqueueOffline(ctx.order.Id, "/confirmsale", JsonConvert.SerializeObject(request));
                }
            }
            // Clearing move_id makes the next CalculateAndApplyDiscount start a new sale id.
            // confirmed is reset, so ConfirmPayment may confirm again.
            dataStorage.TryUpdateData(data.orderId, d =>
            {
                d.canceled = true;
                d.move_id = null;
                d.confirmed = false;
            }, true);
        }

        /// <summary>
        /// Re-prices the order silently (views is null, so no popups) before the payment screen
        /// opens. When the guest spends bonuses, it also sets the bonus payment amount. Orders in
        /// Bill status are left as they are.
        /// </summary>
        private void NavigatingToPaymentScreen((IOrder order, IPointOfSale outlet, IOperationService operations, IViewManager views, INavigatingToPaymentScreenOperationContext context) ctx)
        {
            _logger.InfoOrder($"NavigatingToPaymentScreen, status {ctx.order.Status}", ctx.order);
            try
            {
                var data = dataStorage.GetData(ctx.order.Id);
                if (data == null)
                    return;
                if (ctx.order.Status == OrderStatus.Bill)
                {
                    return;
                }
                CalculateAndApplyDiscount((ctx.order, ctx.operations, null), data, sum: null);
                // Reloaded because CalculateAndApplyDiscount updates the record in storage.
                data = dataStorage.GetData(data.orderId); // Перезагрузка данных
                if (data.redeem)
                {
                    // Amount = min(max_bonus_out, ResultSum − ProcessedPaymentsSum), with 0 and
                    // max_bonus_out passed as bounds. Example: max_bonus_out 300, ResultSum 1000,
                    // already paid 800 gives a 200 payment that may range from 0 to 300.
                    SetType(PaymentType, ctx.order.Id, Math.Min(data.search_response.max_bonus_out ?? 0m, ctx.order.ResultSum - ctx.order.ProcessedPaymentsSum), 0m, data.search_response.max_bonus_out ?? 0m, ctx.operations);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on navigating to payment screen", ex);
            }
        }

        /// <summary>
        /// Brings the order's payment of this type to sum. With no such payment, a non-zero sum
        /// adds one and sets its bounds, and a zero sum does nothing. With an existing payment, a
        /// zero sum deletes it and any other sum changes it. Changes are submitted only when
        /// something was edited.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            // The order is reloaded by id so that the edit session works on its current payments,
            // not on a caller's snapshot.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (item == null)
            {
                if (sum != 0)
                {
                    _logger.InfoOrder($"Add payment item type {type.Name} on sum {sum}", order);
                    var add_item = session.AddPaymentItem(sum, null, type, order, null);
                    session.ChangePaymentItemSum(sum, min, max, add_item, order);
                    operations.SubmitChanges(session, CredentialsHelper.GetCredentials(operations));
                }
            }
            else
            {
                if (sum == 0)
                {
                    _logger.InfoOrder("Delete payment item type " + item.Type.Name, order);
                    session.DeletePaymentItem(item, order);
                }
                else
                {
                    _logger.InfoOrder($"Change payment item type {item.Type.Name} on sum {sum}", order);
                    session.ChangePaymentItemSum(sum, min, max, item, order);
                }
                operations.SubmitChanges(session, CredentialsHelper.GetCredentials(operations));
            }
        }

        /// <summary>
        /// With a guest already bound, it retries the search if the last one failed, shows the
        /// guest, and then re-prices. Otherwise it asks for a phone number, card or barcode,
        /// searches the service, and binds the guest only when the service accepts them.
        /// </summary>
        private void MelnobexButtonClick((IOrder order, IOperationService operations, IViewManager views) ctx)
        {
            var data = dataStorage.GetData(ctx.order.Id);
            if (data != null)
            {
                if (data.search_response == null)
                {
                    // A record without search_response was saved while the service could not be
                    // reached. Re-pricing first repeats the search so that the dialog can show the
                    // guest's details.
                    CalculateAndApplyDiscount(ctx, dataStorage.GetData(data.orderId));
                }
                ShowClientInfo(ctx, dataStorage.GetData(data.orderId));
                CalculateAndApplyDiscount(ctx, dataStorage.GetData(data.orderId));
                return;
            }

            var cardAndPhoneResult = ctx.views.ShowExtendedInputDialog("melnobex", "",
                new ExtendedInputDialogSettings
                {
                    NumericInputMode = NumericInputMode.Numpad,
                    TabTitleNumericString = "Номер карты",
                    EnablePhone = true,
                    TabTitlePhone = "Номер телефона",
                    EnableCardSlider = true,
                    TabTitleBarcode = "Сканирование карты",
                    EnableBarcode = true
                });

            if (cardAndPhoneResult == null)
                return;
            _logger.InfoOrder("Client input dialog completed", ctx.order);

            var request = new SearchClientRequest();
            var activation_date = DateTime.Now;
            // Phone input uses search mode 0 and drops leading '+' signs. Example: "+12345" is
            // sent as "12345".
            if (cardAndPhoneResult is PhoneInputDialogResult phoneResult)
            {
                request.search_mode = 0;
                request.search_value = phoneResult.PhoneNumber.TrimStart('+');
            }
            // Card, barcode and typed input all use search mode 1. The ?? chain takes the value of
            // whichever result type matched, and only this mode sets card_apply_dt (UTC,
            // "dd.MM.yyyy HH:mm:ss").
            if ((cardAndPhoneResult is BarcodeInputDialogResult) || (cardAndPhoneResult is CardInputDialogResult) || (cardAndPhoneResult is StringInputDialogResult))
            {
                var barcodeOrCardData = (cardAndPhoneResult as BarcodeInputDialogResult)?.Barcode ??
                    (cardAndPhoneResult as CardInputDialogResult)?.Track2 ??
                    (cardAndPhoneResult as StringInputDialogResult)?.Result;
                request.search_mode = 1;
                request.search_value = barcodeOrCardData;
                request.card_apply_dt = activation_date.ToUniversalTime().ToString("dd.MM.yyyy HH:mm:ss");
            }

            request.goods_data = FillGoodsData(ctx.order);
            _logger.InfoOrder($"SearchClient, search mode {request.search_mode}", ctx.order);
            var response = PaymentApi.SearchClient(request, out var error);
            // The guest is still bound, with a null search_response. The re-pricing that follows
            // tries the search again and, if it still fails, sends the sale by search value and
            // mode instead of client_id.
            if (!string.IsNullOrEmpty(error))
            {
                ctx.views.ShowErrorPopup("Нет связи с системой лояльности. Данные клиента будут сохранены");

                dataStorage.AddData(new MelnobexData
                {
                    card_apply_dt = activation_date,
                    orderId = ctx.order.Id,
                    search_response = null,
                    search_request = request
                });
                CalculateAndApplyDiscount(ctx, dataStorage.GetData(ctx.order.Id));
                return;
            }
            if (response.error > 0)
            {
                ctx.views.ShowErrorPopup(response.error_message);
                return;
            }
            // These states, or a missing client_id, mean the guest is not bound, with a fixed
            // fallback message when result_text is null. State "2" below is rejected with the
            // service's own text. Only other states reach AddData.
            if (response.state == null || response.state == "0" || response.state == "4" || response.client_id == null)
            {
                ctx.views.ShowErrorPopup(response.result_text ?? "Клиент не найден или не прошел регистрацию");
                return;
            }
            if (response.state == "2")
            {
                ctx.views.ShowErrorPopup(response.result_text);
                return;
            }

            dataStorage.AddData(new MelnobexData
            {
                card_apply_dt = activation_date,
                orderId = ctx.order.Id,
                search_response = response,
                search_request = request
            });

            data = dataStorage.GetData(ctx.order.Id);

            // The dialog may remove the record. GetData then returns null, and the re-pricing only
            // clears the discount.
            ShowClientInfo(ctx, data);

            CalculateAndApplyDiscount(ctx, dataStorage.GetData(data.orderId));
        }

        /// <summary>
        /// Re-prices the order with the service and stores the request and response in the record.
        /// Returns true when there is no record or the sale call succeeds, and false on a sale
        /// error. apply_discount clears the plugin discount first and sets the new one afterwards.
        /// sum overrides bonus_out. enqueue_offline queues a failed sale only when sum is null.
        /// </summary>
        public bool CalculateAndApplyDiscount((IOrder order, IOperationService operations, IViewManager views) ctx, MelnobexData data, bool apply_discount = true, decimal? sum = null, bool enqueue_offline = false)
        {
            _logger.InfoOrder("CalculateAndApplyDiscount", ctx.order);
            if (apply_discount)
            {
                ClearDiscount(ctx.operations, ctx.order);
            }
            if (data == null)
            {
                return true;
            }
            string move_id = data.move_id;
            // UpdateData keeps any move_id already stored (d.move_id ?? newMoveId), so two callers
            // end up with the same id. If UpdateData returns null, the freshly made id is used.
            if (string.IsNullOrEmpty(move_id))
            {
                var newMoveId = Guid.NewGuid().ToString();
                move_id = dataStorage.UpdateData(data.orderId, d =>
                {
                    d.move_id = d.move_id ?? newMoveId;
                })?.move_id ?? newMoveId;
            }

            {
                var searchRequest = data.search_request;
                if (!string.IsNullOrEmpty(data.promocode))
                {
                    searchRequest.promo_codes = new PromoCodes
                    {
                        coupons = new List<Coupon> { new Coupon { coupon = data.promocode } }
                    };
                }
                else
                {
                    searchRequest.promo_codes = null;
                }
                // The order is reread by id so that the goods reflect its current items, not the
                // caller's snapshot.
                var goodsData = FillGoodsData(PluginContext.Operations.GetOrderById(ctx.order.Id));
                string error = null;
                // The search is repeated only when needed. Example: adding a dish changes the
                // serialized goods list, so a new search runs; an unchanged list with no promo
                // code and an existing response skips the call. A promo code always forces a
                // search.
                if (JsonConvert.SerializeObject(goodsData) != JsonConvert.SerializeObject(searchRequest.goods_data) || !string.IsNullOrEmpty(data.promocode) || data.search_response == null)
                {
                    searchRequest.goods_data = goodsData;
                    var searchResponse = PaymentApi.SearchClient(searchRequest, out error);
                    if (!string.IsNullOrEmpty(error) || searchResponse.error > 0)
                    {
                        // views is null-conditional because NavigatingToPaymentScreen passes null.
                        // On failure the previous search_response is kept.
                        ctx.views?.ShowErrorPopup(error ?? searchResponse.error_message);
                    }
                    else
                    {
                        data = dataStorage.UpdateData(data.orderId, d =>
                        {
                            d.search_response = searchResponse;
                        }) ?? data;
                    }
                }
                {
                    var chequeRequest = new ProcessSaleRequest();
                    // Without a search response, the service is asked to find the guest again from
                    // the original search value and mode.
                    if (data.search_response != null)
                    {
                        chequeRequest.client_id = data.search_response.client_id;
                    }
                    else
                    {
                        chequeRequest.client_search_value = data.search_request.search_value;
                        chequeRequest.client_search_mode = data.search_request.search_mode;
                    }
                    chequeRequest.type = 0;
                    // Parsed as sum ?? (redeem ? (max_bonus_out ?? 0) : 0). Example: redeem with
                    // max_bonus_out 250 gives 250; sum 100 gives 100; earn with sum null gives 0.
                    chequeRequest.bonus_out = sum ?? (data.redeem ? data.search_response?.max_bonus_out ?? 0m : 0m);
                    chequeRequest.max_bonus_out = data.search_response?.max_bill_bonus_out ?? 0m;
                    chequeRequest.goods_data = goodsData;
                    chequeRequest.move_id = move_id;
                    chequeRequest.doc_open_dt = ctx.order.OpenTime.ToString("dd.MM.yyyy HH:mm:ss");
                    chequeRequest.promo_codes = searchRequest.promo_codes;
                    chequeRequest.card_apply_dt = data.card_apply_dt.ToUniversalTime().ToString("dd.MM.yyyy HH:mm:ss");
                    chequeRequest.is_offline = data.offline ?? false;
                    var chequeResponse = PaymentApi.ProcessSale(chequeRequest, out error, out bool network_error);
                    if(!string.IsNullOrEmpty(error))
                    {
                        _logger.WarnOrder("ProcessSale error: " + error, ctx.order);
                    }

                    // chequeResponse can be null on a failed call, so the chain falls back to 0.
                    decimal calculated_discount = chequeResponse?._bill_data?.discount ?? 0m;
                    // The request and response are stored even when the call failed, but
                    // discount_sum changes only on success, so ProcessSale's check keeps comparing
                    // against the last good figure.
                    data = dataStorage.UpdateData(data.orderId, d =>
                    {
                        d.cheque_request = chequeRequest;
                        d.cheque_response = chequeResponse;
                        // Only calculate discount, if there is no error on process sale request
                        if (string.IsNullOrEmpty(error))
                        {
                            d.discount_sum = calculated_discount;
                        }
                    }) ?? data;
                    if (string.IsNullOrEmpty(error))
                    {
                        IOrder order = PluginContext.Operations.GetOrderById(ctx.order.Id);
                        if (chequeResponse?._bill_data != null)
                        {
                            var bill_discount = chequeResponse._bill_data.discount;
                            _logger.InfoOrder($"Discount percent: {data.search_response?.discount_percent}, order sum {order.ResultSum}, discount: {bill_discount}", order);
                            // A zero discount is not applied here; it was already cleared at the
                            // start when apply_discount is true.
                            if (bill_discount > 0m && apply_discount)
                            {
                                SetDiscount(bill_discount, order, ctx.operations, null);
                            }
                        }
                        return true;
                    }
                    else
                    {
                        // The new sale request replaces any /processsale for this order already
                        // waiting in the queue, so only the latest one is replayed.
                        if (enqueue_offline && sum == null)
                        {
                            chequeRequest.is_offline = true;
                            dataStorage.TryUpdateData(data.orderId, d =>
                            {
                                d.offline = true;
                            }, true);
                            offlineQueueStorage.RemoveQueueItems(ctx.order.Id, "/processsale");
                            offlineQueueStorage.Enqueue(new OfflineQueue { orderId = ctx.order.Id, path = "/processsale", request_string = JsonConvert.SerializeObject(chequeRequest) });
                            _logger.WarnOrder("ProcessSale failed, order queued for offline processing", ctx.order);
                        }
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one goods line per non-deleted, non-ingredient product, followed by its
        /// non-deleted modifiers with a positive price. A compound item gives a primary line and
        /// its modifiers, a secondary line and its modifiers, then the shared modifiers. Example:
        /// price 200, amount 2, ResultSum 360 gives total 400, discounted_price 180 and
        /// discounted_total 360.
        /// </summary>
        private static List<GoodsDatum> FillGoodsData(IOrder order)
        {
            var result = new List<GoodsDatum>();
            foreach (var orderItemProduct in order.Items.OfType<IOrderProductItem>().Where(orderItemProduct => orderItemProduct.Product.Type != ProductType.Ingredient && !orderItemProduct.Deleted))
            {
                var goodsItem = new GoodsDatum
                {
                    code = orderItemProduct.Product.Number,
                    vendor_code = orderItemProduct.Product.Number,
                    name = orderItemProduct.Product.Name,
                    price = orderItemProduct.Price,
                    quantity = orderItemProduct.Amount,
                    total = orderItemProduct.Amount * orderItemProduct.Price,
                    discounted_price = orderItemProduct.ResultSum / orderItemProduct.Amount,
                    discounted_total = orderItemProduct.ResultSum
                };
                result.Add(goodsItem);

                foreach (var orderModifierProduct in orderItemProduct.AssignedModifiers.Where(a => a.Price > 0 && !a.Deleted))
                {
                    var modifierItem = new GoodsDatum
                    {
                        code = orderModifierProduct.Product.Number,
                        vendor_code = orderModifierProduct.Product.Number,
                        name = orderModifierProduct.Product.Name,
                        price = orderModifierProduct.Price,
                        quantity = orderModifierProduct.Amount,
                        total = orderModifierProduct.Amount * orderModifierProduct.Price,
                        discounted_price = orderModifierProduct.ResultSum / orderModifierProduct.Amount,
                        discounted_total = orderModifierProduct.ResultSum
                    };
                    result.Add(modifierItem);
                }
            }

            // Component lines take their quantity from the compound item's Amount, because
            // components carry their own prices but not a separate amount.
            foreach (var orderItemCompoundProduct in order.Items.OfType<IOrderCompoundItem>().Where(orderItemProduct => !orderItemProduct.Deleted))
            {
                var primaryComponent = orderItemCompoundProduct.PrimaryComponent;
                if (primaryComponent != null)
                {
                    var goodsItem = new GoodsDatum
                    {
                        code = primaryComponent.Product.Number,
                        vendor_code = primaryComponent.Product.Number,
                        name = primaryComponent.Product.Name,
                        price = primaryComponent.Price,
                        quantity = orderItemCompoundProduct.Amount,
                        total = orderItemCompoundProduct.Amount * primaryComponent.Price,
                        discounted_price = primaryComponent.ResultSum / orderItemCompoundProduct.Amount,
                        discounted_total = primaryComponent.ResultSum
                    };
                    result.Add(goodsItem);

                    foreach (var orderModifierProduct in primaryComponent.Modifiers.Where(a => a.Price > 0 && !a.Deleted))
                    {
                        var modifierItem = new GoodsDatum
                        {
                            code = orderModifierProduct.Product.Number,
                            vendor_code = orderModifierProduct.Product.Number,
                            name = orderModifierProduct.Product.Name,
                            price = orderModifierProduct.Price,
                            quantity = orderModifierProduct.Amount,
                            total = orderModifierProduct.Amount * orderModifierProduct.Price,
                            discounted_price = orderModifierProduct.ResultSum / orderModifierProduct.Amount,
                            discounted_total = orderModifierProduct.ResultSum
                        };
                        result.Add(modifierItem);
                    }
                }

                var secondaryComponent = orderItemCompoundProduct.SecondaryComponent;
                if (secondaryComponent != null)
                {
                    var goodsItem = new GoodsDatum
                    {
                        code = secondaryComponent.Product.Number,
                        vendor_code = secondaryComponent.Product.Number,
                        name = secondaryComponent.Product.Name,
                        price = secondaryComponent.Price,
                        quantity = orderItemCompoundProduct.Amount,
                        total = orderItemCompoundProduct.Amount * secondaryComponent.Price,
                        discounted_price = secondaryComponent.ResultSum / orderItemCompoundProduct.Amount,
                        discounted_total = secondaryComponent.ResultSum
                    };
                    result.Add(goodsItem);

                    foreach (var orderModifierProduct in secondaryComponent.Modifiers.Where(a => a.Price > 0 && !a.Deleted))
                    {
                        var modifierItem = new GoodsDatum
                        {
                            code = orderModifierProduct.Product.Number,
                            vendor_code = orderModifierProduct.Product.Number,
                            name = orderModifierProduct.Product.Name,
                            price = orderModifierProduct.Price,
                            quantity = orderModifierProduct.Amount,
                            total = orderModifierProduct.Amount * orderModifierProduct.Price,
                            discounted_price = orderModifierProduct.ResultSum / orderModifierProduct.Amount,
                            discounted_total = orderModifierProduct.ResultSum
                        };
                        result.Add(modifierItem);
                    }
                }

                foreach (var orderModifierProduct in orderItemCompoundProduct.CommonModifiers.Where(a => a.Price > 0 && !a.Deleted))
                {
                    var modifierItem = new GoodsDatum
                    {
                        code = orderModifierProduct.Product.Number,
                        vendor_code = orderModifierProduct.Product.Number,
                        name = orderModifierProduct.Product.Name,
                        price = orderModifierProduct.Price,
                        quantity = orderModifierProduct.Amount,
                        total = orderModifierProduct.Amount * orderModifierProduct.Price,
                        discounted_price = orderModifierProduct.ResultSum / orderModifierProduct.Amount,
                        discounted_total = orderModifierProduct.ResultSum
                    };
                    result.Add(modifierItem);
                }
            }

            // Line order follows the item order. Because CalculateAndApplyDiscount compares
            // serialized lists, reordered but otherwise equal items also count as a change.
            return result;
        }


        /// <summary>
        /// Shows the bound guest and stores the earn or spend choice in redeem. Any path that
        /// leaves result null (unbind, inactive card, or the second button) removes the record and
        /// clears the plugin discount.
        /// </summary>
        private void ShowClientInfo(
            (IOrder order, IOperationService operations, IViewManager views) ctx,
            MelnobexData data)
        {
            // An offline record has only the search value to show. The second button (a false
            // answer) removes the record; the discount is left for the next re-pricing to clear.
            if (data.search_response == null)
            {
                var offBonus = ctx.views.ShowYesNoPopup("melnobex", "Клиент: " + data.search_request.search_value, "ОК", "Отвязать");
                if(!offBonus)
                {
                    dataStorage.RemoveData(ctx.order.Id);
                }
                return;
            }
            var clientText = GetClientText(data);

            bool? result = null;
            // An inactive card found in card mode gets only an OK popup, so result stays null and
            // the guest is unbound.
            if(data.search_request.search_mode == 1 && data.search_response.card_state != null && data.search_response.card_state != 0)
            {
                ctx.views.ShowOkPopup("melnobex", data.search_response.result_text, "ОК");
            }
            else if (data.search_response.program_type == "1" || data.search_response.state != "1")
            {
                if (ctx.views.ShowYesNoPopup("melnobex", clientText, "ОК", "Отвязать"))
                {
                    result = false;
                }
            }
            else
            {
                // Spending is offered only with a positive balance. true means spend, false means
                // earn and null means unbind. A null balance counts as 0.
                if (data.search_response.bonus_balance.GetValueOrDefault() > 0)
                {
                    result = ctx.views.ShowYesNoCancelPopup("melnobex", clientText, "Списать", "Начислить", "Отвязать");
                }
                else
                {
                    if (ctx.views.ShowYesNoPopup("melnobex", clientText, "Начислить", "Отвязать"))
                    {
                        result = false;
                    }
                }
            }

            if (result == null)
            {
                dataStorage.RemoveData(ctx.order.Id);
                ClearDiscount(ctx.operations, ctx.order);
            }
            else
            {
                dataStorage.TryUpdateData(data.orderId, d =>
                {
                    d.redeem = result.Value;
                }, true);
            }
        }

        /// <summary>
        /// Builds the popup text from search_response, adding sections according to program_type
        /// and progressive_scale_type values. A stored promo code and an inactive-card note are
        /// appended at the end.
        /// </summary>
        private static string GetClientText(MelnobexData data)
        {
            string clientText = "Бонусная система" +
                                "\r\nФИО: " + data.search_response.full_name +
                                "\r\nКарта #" + data.search_response.card_code +
                                "\r\nТелефон: " + data.search_response.phone +
                                "\r\nДата рождения: " + data.search_response.birth_date +
                                "\r\nПрограмма лояльности: " + data.search_response.program_name +
                                "\r\n";
            if (data.search_response.program_type == "0" || data.search_response.program_type == "2" || data.search_response.program_type == "3")
            {
                clientText += "\r\nБонусы" +
                              $"\r\nБаланс бонусов: {data.search_response.bonus_balance}" +
                              $"\r\nДоступно к списанию: {data.search_response.max_bonus_out}" +
                              "\r\n";
            }
            if (data.search_response.program_type == "0" || data.search_response.program_type == "2")
            {
                clientText += "\r\nНачисления" +
                              "\r\nНачисление бонусов (%): " + data.search_response.bonus_percent +
                              "\r\nСписание бонусов (%): " + data.search_response.bonus_out_percent +
                              "\r\n";
            }
            if (data.search_response.program_type == "1" || data.search_response.program_type == "2")
            {
                clientText += "\r\nСкидка" +
                              $"\r\nСкидка (%): {data.search_response.discount_percent}" +
                              $"\r\nСумма со скидкой: {data.search_response.discounted_total}" +
                              "\r\n";
            }

            if (data.search_response.progressive_scale_type == 0 || data.search_response.progressive_scale_type == 1)
            {
                clientText += "\r\nУровень" +
                              "\r\nТекущий уровень: " + data.search_response.status_name +
                              $"\r\nСумма покупок: {data.search_response.purchases_sum}" +
                              "\r\n";

                // A zero sum_to_next_status shows a top-level message that depends on the scale
                // type. Any other value lists the next level's rates and the remaining purchase
                // sum.
                if (data.search_response.sum_to_next_status == 0)
                {
                    if (data.search_response.progressive_scale_type == 0)
                    {
                        clientText += "Достигнут максимальный уровень " + data.search_response.status_name;
                    }

                    if (data.search_response.progressive_scale_type == 1)
                    {
                        clientText += "Достигнут максимальный уровень в следующем месяце " +
                                      data.search_response.next_period_status_name;
                    }
                }
                else
                {
                    clientText += "Начисления бонусов на следующем уровне(%) " +
                                  data.search_response.next_status_bonus_percent +
                                  "\r\nСкидка на следующем уровне(%) " +
                                  data.search_response.next_status_discount_percent +
                                  "\r\nСписание бонусов на следующем уровне(%) " +
                                  data.search_response.bonus_out_percent +
                                  "\r\n" + $"Осталось купить до следующего уровня на  {data.search_response.sum_to_next_status}" +
                                  "\r\n";
                }
            }

            if (!string.IsNullOrEmpty(data.promocode))
            {
                clientText += $"Введен промокод: {data.promocode}"+
                              "\r\n";
            }

            if(data.search_request.search_mode == 1 && data.search_response.card_state != null && data.search_response.card_state != 0)
            {
                clientText += "Карта не активна, клиент не будет привязан к заказу";
            }
            
            return clientText;
        }

        /// <summary>
        /// Replaces the plugin discount on the order with discount_sum. It returns early when the
        /// first applied discount is already the plugin type with that sum, and does nothing while
        /// the order is in Bill status. Errors are logged, not thrown.
        /// </summary>
        public static void SetDiscount(decimal discount_sum, IOrder order, IOperationService os, List<(Guid, decimal)> itemsIdWithSum)
        {
            _logger.InfoOrder($"Applied discounts: {JsonConvert.SerializeObject(order.AppliedDiscounts, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}, new discount sum: {discount_sum}", order);
            var applied_discount = order.AppliedDiscounts.FirstOrDefault();
            // Only the first applied discount is checked, so a matching plugin discount placed
            // after another discount is still cleared and added again.
            if (applied_discount != null && applied_discount.Discount.DiscountType.Id == DiscountType.Id && applied_discount.DiscountSum == discount_sum)
            {
                _logger.InfoOrder("Discount is already applied", order);
                return;
            }
            if (order.Status == OrderStatus.Bill)
                return;
            ClearDiscount(os, order);
            _logger.InfoOrder($"SetDiscount sum: {discount_sum}", order);
            _logger.InfoOrder("DiscountType: " + DiscountType?.Name, order);
            try
            {
                if (discount_sum > 0m)
                {
                    // The order is reread so that the discount is added after ClearDiscount's
                    // changes. A discount_sum of 0 or less leaves the order with no plugin
                    // discount.
                    os.AddFlexibleSumDiscount(discount_sum, DiscountType, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));
                    if (itemsIdWithSum != null)
                    {
                        // Only positive per-item sums are passed on. Calls in this file pass null,
                        // so this step is skipped for them.
                        os.ChangeSelectiveDiscount(itemsIdWithSum.Where(x => x.Item2 > 0m).ToList(), PluginContext.Operations.GetOrderById(order.Id), DiscountType, CredentialsHelper.GetCredentials(os));
                    }
                }
            }
            catch (EntityUsingException ex)
            {
                _logger.Error("Error on add discount", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Error on set discount", ex);
            }
        }

        /// <summary>
        /// Removes the plugin's discount from the reloaded order. A closed order is not touched,
        /// and an order in Bill status has its bill cancelled first. Every exception is logged, not
        /// thrown.
        /// </summary>
        internal static void ClearDiscount(IOperationService os, IOrder order)
        {
            try
            {
                _logger.InfoOrder("ClearDiscount", order);
                order = PluginContext.Operations.GetOrderById(order.Id);
                if (order.Status == OrderStatus.Closed)
                    return;
                if (order.Status == OrderStatus.Bill)
                {
                    try
                    {
                        _logger.InfoOrder("CancelBill", order);
                        os.CancelBill(PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error on cancel bill", ex);
                    }
                }
                _logger.InfoOrder("ClearDiscount", order);
                // The lookup uses the snapshot taken before CancelBill, and the deletion gets a
                // fresh order. Only the first discount of the plugin type is removed per call.
                if (order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == DiscountType.Id)?.Discount != null)
                {
                    os.DeleteDiscount(order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == DiscountType.Id)?.Discount, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on clear discount", ex);
            }
        }

        /// <summary>
        /// Confirms the sale when an order moves into Closed from any other status, or is first
        /// seen already Closed. The status entry is then removed, so a later notification for the
        /// same closed order looks first-seen and calls ConfirmPayment again, where the confirmed
        /// flag stops a second confirm.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                if (order == null)
                    return;

                var hasPreviousStatus = lastOrderStatus.TryGetValue(order.Id, out var previousStatus);
                lastOrderStatus[order.Id] = order.Status;

                _logger.InfoOrder($"OrderChanged, status {order.Status}, previous {(hasPreviousStatus ? previousStatus.ToString() : "none")}", order);

                if (order.Status == OrderStatus.Closed && (!hasPreviousStatus || previousStatus != OrderStatus.Closed))
                {
                    ConfirmPayment(order);
                    lastOrderStatus.TryRemove(order.Id, out _);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on order changed notification", ex);
            }
        }

        /// <summary>
        /// Sends the stored confirm request for a closed order and marks it confirmed. Offline
        /// orders whose confirm is already queued are left to the worker. Other offline orders
        /// first go through BeforeDoCheque, which refunds when every payment is storned, and stop
        /// if that queued a confirm.
        /// </summary>
        private void ConfirmPayment(IOrder order)
        {
            try
            {
                _logger.InfoOrder("ConfirmPayment", order);
                var data = dataStorage.GetData(order.Id);
                if (data == null)
                    return;
                _logger.InfoOrder($"Client data loaded: confirmed {data.confirmed}, offline {data.offline}", order);
                if (data.offline == true)
                {
                    if (offlineQueueStorage.GetQueue().Any(x => x.path == "/confirmsale" && x.orderId == order.Id))
                    {
                        _logger.InfoOrder("ConfirmSale is already in offline queue", order);
                        return;
                    }
                    // No confirm request is stored, or the sale request was not flagged as
                    // offline. BeforeDoCheque gets null views and only acts when the payments are
                    // all storned.
                    if (data.confirm_sale_request == null || data.offline == true && !data.cheque_request.is_offline)
                    {
                        BeforeDoCheque((order, order.Payments, PluginContext.Operations, null));
                        if (offlineQueueStorage.GetQueue().Any(x => x.path == "/confirmsale" && x.orderId == order.Id))
                        {
                            return;
                        }
                    }
                }
                // An already confirmed sale stops here, so a second Closed notification sends
                // nothing.
                if (data == null || data.confirmed)
                    return;
                // Orders where ProcessSale never ran, for example those not fiscalized before
                // payment, have no confirm request and are not confirmed.
                if (data.confirm_sale_request == null)
                {
                    _logger.InfoOrder("ConfirmSale skipped, confirm_sale_request is null", order);
                    return;
                }
                PaymentApi.ConfirmSale(data.confirm_sale_request, out var error);
                // A failed confirm marks the record offline and queues the same request.
                // ConfirmPayment then skips this order later because the queue already holds its
                // confirm.
                if (!string.IsNullOrEmpty(error))
                {
                    dataStorage.TryUpdateData(data.orderId, d =>
                    {
                        d.offline = true;
                    }, true);
                    EnqueueOffline(order.Id, "/confirmsale", JsonConvert.SerializeObject(data.confirm_sale_request));
                    return;
                }
                dataStorage.TryUpdateData(data.orderId, d => d.confirmed = true, true);
            }
            catch (Exception ex)
            {
                _logger.Error("Error on confirm payment", ex);
            }
        }

        /// <summary>
        /// Errors and completion from the order stream are ignored, so the subscription stays as it
        /// is until Dispose.
        /// </summary>
        public void OnError(Exception error) {}
        public void OnCompleted() {}

        /// <summary>
        /// Runs at most once. The worker is disposed before the storages it reads, and
        /// subscriptions are popped in reverse order, with each failure logged so the rest are
        /// still released. Each storage is disposed in its own try for the same reason.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposeState, 1) != 0)
            {
                return;
            }

            if (offlineQueueWorker != null)
            {
                offlineQueueWorker.Dispose();
                offlineQueueWorker = null;
            }

            while (subscriptions.Count > 0)
            {
                try
                {
                    subscriptions.Pop()?.Dispose();
                }
                catch (Exception disposeEx)
                {
                    _logger.Error("Error on dispose subscription", disposeEx);
                }
            }

            try
            {
                offlineQueueStorage?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on dispose offline queue storage", ex);
            }

            try
            {
                dataStorage?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on dispose data storage", ex);
            }
        }
    }
}
