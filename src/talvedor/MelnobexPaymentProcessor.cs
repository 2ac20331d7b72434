/*
 * Implements the point-of-sale payment type that spends loyalty bonuses, using the per-order
 * record in plugin.DataStorage as the state shared between calls. CollectData runs first and
 * refuses the payment unless a client is attached, a search response exists, bonuses are available
 * and the order is not already fully paid. OnPaymentAdded then sets the item sum to the largest
 * allowed bonus amount, and Pay sends the sale with that bonus amount to PaymentApi.ProcessSale
 * and stores the reply or marks the order offline. OnPaymentDeleting resends the sale with zero
 * bonuses and re-applies or clears the discount from the reply. Silent refunds, silent emergency
 * cancels and refunds without an order throw NotSupportedException.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.talvedor.Models;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.Plugins.Common.Logger;
using System;
using System.Linq;

namespace Resto.Front.Api.talvedor
{
    public class MelnobexPaymentProcessor : IPaymentProcessor
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(MelnobexPaymentProcessor));
        /// <summary>
        /// Gives access to DataStorage and the discount calculation; the processor keeps no other
        /// state of its own.
        /// </summary>
        private readonly talveDor plugin;
        public MelnobexPaymentProcessor(talveDor plugin)
        {
            this.plugin = plugin;
        }


        public string PaymentSystemKey => "melnobexLoyalty";

        public string PaymentSystemName => "melnobexLoyalty";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder("CollectData", orderId, nameof(CollectData));
            var data = plugin.DataStorage.GetData(orderId);
            if (data == null)
            {
                throw new Exceptions.PaymentActionFailedException("Не привязан клиент");
            }
            // With no search response stored yet, the discount calculation runs once and the
            // record is read again so that whatever CalculateAndApplyDiscount stored is seen; a
            // response still missing after that stops the payment.
            if(data.search_response == null)
            {
                plugin.CalculateAndApplyDiscount((PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations, viewManager),data);
                // reload
                data = plugin.DataStorage.GetData(orderId);
                if (data.search_response == null)
                {
                    throw new Exceptions.PaymentActionFailedException("Система лояльности недоступна. Нельзя списывать бонусы");
                }
            }
            // max_bonus_out is the upper bound later used in OnPaymentAdded, so zero means nothing
            // can be spent; a null max_bonus_out does not match this check and passes on.
            if (data.search_response.max_bonus_out == 0)
            {
                throw new Exceptions.PaymentActionFailedException("Недостаточно бонусов для списания");
            }
            if (data.search_response.program_type == "1" || data.search_response.state != "1")
            {
                throw new Exceptions.PaymentActionFailedException("Нельзя списывать бонусы");
            }
            var order = PluginContext.Operations.GetOrderById(orderId);
            // When existing payments already reach ResultSum the order is fully covered, so a
            // bonus item could only overpay; for example, ResultSum 1000 with payments of 600 and
            // 400, or cash of 1200 with change, is rejected.
            if (order.Payments.Sum(x => x.Sum) >= order.ResultSum)
            {
                throw new Exceptions.PaymentActionFailedException("Нельзя добавить списание сверх суммы чека");
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Emergency cancel is routed to ReturnPayment, which only logs the call.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void OnPaymentAdded(IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"OnPaymentAdded on sum {paymentItem.Sum}", order, nameof(OnPaymentAdded));
            // The record is read before the redeem flag is set, so the sum below uses the search
            // response as it was stored at that moment.
            var data = plugin.DataStorage.GetData(order.Id);
            // redeem marks that bonuses are being spent on this order; OnPaymentDeleting and the
            // error path in Pay set it back to false.
            plugin.DataStorage.TryUpdateData(order.Id, d =>
            {
                d.redeem = true;
            });
            // The item sum becomes the smaller of the allowed bonus amount and the unpaid
            // remainder: with max_bonus_out 300, ResultSum 1000 and payments totalling 800, it is
            // min(300, 200) = 200, and a null max_bonus_out gives 0. The next arguments pass 0 and
            // max_bonus_out as the further limits.
            operationService.ChangePaymentItemSum(
                Math.Min(data.search_response.max_bonus_out.GetValueOrDefault(), order.ResultSum - order.Payments.Sum(x => x.Sum)),
                0,
                data.search_response.max_bonus_out,
                paymentItem,
                order,
                CredentialsHelper.GetCredentials(operationService, null));
        }

        public void OnPaymentDeleting(IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Вернули бонусы, скидок нет
            // нужно вернуть бонусы и скидку
            try
            {
                _logger.InfoOrder($"OnPaymentDeleting on sum {paymentItem.Sum}", order, nameof(OnPaymentDeleting));
                // Deleting the bonus item resends the stored cheque request with bonus_out set to
                // 0, so the service recomputes the sale without any spending.
                var data = plugin.DataStorage.GetData(order.Id);
                var req = data.cheque_request;
                req.bonus_out = 0;
                var cheque_response = PaymentApi.ProcessSale(req, out string error, out bool _);

                // Any non-empty error text from the service marks the order offline, whatever the
                // reply object holds.
                var offline = !string.IsNullOrEmpty(error);
                // This update passes saveData false; each branch below then calls TryUpdateData
                // with the default.
                plugin.DataStorage.TryUpdateData(order.Id, d =>
                {
                    d.cheque_response = cheque_response;
                    d.offline = offline;
                    d.redeem = false;
                }, false);

                // Offline there is no usable reply, so the order's discounts are removed and
                // discount_sum is reset to 0.
                if (offline)
                {
                    _logger.InfoOrder("Offline payment - we must clear discounts", order, nameof(OnPaymentDeleting));
                    talveDor.ClearDiscount(operationService, order);
                    plugin.DataStorage.TryUpdateData(order.Id, d =>
                    {
                        d.discount_sum = 0;
                    });
                }


                else
                {
                    // Online, the discount from the reply is applied to the order only when the
                    // search response has a positive discount, yet discount_sum is stored in
                    // either case.
                    var discount = cheque_response._bill_data.discount;
                    _logger.InfoOrder($"Discount percent: {data.search_response.discount_percent}, order sum {order.ResultSum}, discount: {discount}", order, nameof(OnPaymentDeleting));
                    if (data.search_response.discount > 0)
                    {
                        talveDor.SetDiscount(discount, order, operationService, null);
                    }
                    plugin.DataStorage.TryUpdateData(order.Id, d =>
                    {
                        d.discount_sum = discount;
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed resend does not block deleting
                // the payment.
                _logger.ErrorOrder("Error on payment deleting", order, ex, nameof(OnPaymentDeleting));
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // произошло списание бонусов
            _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
            try
            {
                _logger.InfoOrder($"Payment item: {paymentItem.Type.Name}, sum {paymentItem.Sum}", order, nameof(Pay));
                // Bonuses are refused for prepayments before any storage lookup or service call.
                if (paymentItem.IsPrepay)
                {
                    throw new Exceptions.PaymentActionFailedException("Нельзя использовать в предоплате");
                }
                var data = plugin.DataStorage.GetData(order.Id);
                if (data == null)
                {
                    throw new Exceptions.PaymentActionFailedException("Не найден клиент");
                }
                // если подтвердили, то ничего не делаем
                if (data.confirmed)
                {
                    return;
                }
                // The stored cheque request is reused, with bonus_out set to the amount the
                // cashier is paying.
                var req = data.cheque_request;
                req.bonus_out = sum; //бонусы на списание
                var cheque_response = PaymentApi.ProcessSale(req, out string error, out bool _);
                // A non-empty error is the offline signal, and both this check and the next use
                // that same condition.
                if (!string.IsNullOrEmpty(error))
                {
                    _logger.InfoOrder("Offline payment - we must clear discounts", order, nameof(Pay));
                }
                if (!string.IsNullOrEmpty(error))
                {
                    _logger.InfoOrder("We have error, recalculate", order, nameof(Pay));
                    // On error, bonus_out is reset, the record is flagged offline and for
                    // recalculate, redeem is cleared, and the error text is thrown so the payment
                    // is refused.
                    req.bonus_out = 0;
                    plugin.DataStorage.TryUpdateData(order.Id, d =>
                    {
                        d.cheque_response = cheque_response;
                        d.offline = true;
                        d.recalculate = true;
                        d.redeem = false;
                    });
                    throw new Exceptions.PaymentActionFailedException(error);
                }
                // On success the reply is stored and the offline flag cleared, so later steps read
                // the service's figures.
                plugin.DataStorage.TryUpdateData(order.Id, d =>
                {
                    d.cheque_response = cheque_response;
                    d.offline = false;
                });
            }
            catch (Exceptions.PaymentActionFailedException)
            {
                // Failures already of the expected exception type pass through unchanged, while
                // any other exception is logged and rewrapped with its message.
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on pay", order, ex, nameof(Pay));
                throw new Exceptions.PaymentActionFailedException(ex.Message);
            }
        }

        public void PaySilently(decimal sum, IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // возврат возможен, когда было списание
            // только в том случае, если нет скидки
            // или она меньше скидки за вычетом списания
            // в любом случае мы в PayForOrder обработали событие на сервере
            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

    }
}
