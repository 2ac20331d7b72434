// Stand-in of the POS front: the services it hands the plug-in through PluginContext (operations,
// edit sessions, notifications, the data directory and the log). Every change of an order is
// announced through OrderChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public partial class Front : IOperationService, INotificationService, IIntegrationService, ILog
    {
        private class EditSession : IEditSession
        {
            public readonly List<(IOrder order, Action change)> Changes = new List<(IOrder, Action)>();

            public IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order, IUser cashier)
            {
                var item = new PaymentItem { Type = type, Sum = sum };
                Changes.Add((order, () => ((Order)order).Payments.Add(item)));
                return item;
            }

            public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub item, IOrder order)
            {
                Changes.Add((order, () => ((PaymentItem)item).Sum = sum));
            }

            public void DeletePaymentItem(IPaymentItem item, IOrder order)
            {
                Changes.Add((order, () => ((Order)order).Payments.Remove((PaymentItem)item)));
            }
        }

        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> navigatingToPaymentScreen = new();
        private readonly Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> beforeDoCheque = new();
        private readonly Subject<(IOrder, IViewManager, IOperationService)> beforeProceedOrderPayment = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new();
        private readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> orderButtons = new();
        private readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> menuButtons = new();
        private readonly Dictionary<string, IPaymentProcessor> processors = new();

        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        public IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque => beforeDoCheque;
        public IObservable<(IOrder order, IViewManager vm, IOperationService os)> BeforeProceedOrderPayment => beforeProceedOrderPayment;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;

        public string GetDataStorageDirectoryPath() => dataDir;

        public void Info(string message) => log.WriteLine("INFO  " + message);
        public void Warn(string message) => log.WriteLine("WARN  " + message);
        public void Error(string message) => log.WriteLine("ERROR " + message);

        public IReadOnlyList<IOrder> GetOrders() => orders;

        /// <summary>
        /// A plug-in's payment type is active while its payment system is registered.
        /// </summary>
        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
        {
            return paymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey && processors.ContainsKey(paymentSystemKey));
        }

        public IEnumerable<IDiscountType> GetDiscountTypes() => discountTypes;

        public HierarchicalMenu GetHierarchicalMenu() => new HierarchicalMenu(menu.Groups, menu.Products);

        public ICredentials GetDefaultCredentials() => new Credentials(CashierPin);

        /// <summary>
        /// Any pin gives credentials here, with no check, unlike the front, which rejects a pin it
        /// does not know.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials(pin);

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            orderButtons.Add(caption, ctx => callback(ctx));
            return Disposable.Create(() => orderButtons.Remove(caption));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            menuButtons.Add(caption, ctx => callback(ctx));
            return Disposable.Create(() => menuButtons.Remove(caption));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor)
        {
            processors.Add(processor.PaymentSystemKey, processor);
            return Disposable.Create(() => processors.Remove(processor.PaymentSystemKey));
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var changes = ((EditSession)session).Changes;
            changes.ForEach(c => c.change());
            foreach (var order in changes.Select(c => c.order).Distinct())
                Changed(order);
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub item, IOrder order, ICredentials credentials)
        {
            ((PaymentItem)item).Sum = sum;
            Changed(order);
        }

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType type, IOrder order, ICredentials credentials)
        {
            ((Order)order).AppliedDiscounts.Add(new DiscountItem { Discount = new Discount(type), DiscountSum = sum });
            Changed(order);
        }

        /// <summary>
        /// The discount of that type then comes off the listed items of the order alone.
        /// </summary>
        public void ChangeSelectiveDiscount(IEnumerable<(Guid itemId, decimal sum)> itemsWithSum, IOrder order, IDiscountType type, ICredentials credentials)
        {
            var o = (Order)order;
            o.AppliedDiscounts.First(d => d.Discount.DiscountType.Id == type.Id).DiscountSum =
                itemsWithSum.Where(x => o.Items.Any(i => i.Id == x.itemId)).Sum(x => x.sum);
            Changed(order);
        }

        public void DeleteDiscount(IDiscount discount, IOrder order, ICredentials credentials)
        {
            ((Order)order).AppliedDiscounts.RemoveAll(d => d.Discount == discount);
            Changed(order);
        }

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            ((Order)order).Status = OrderStatus.New;
            Changed(order);
        }

        private void Changed(IOrder order) => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
    }
}
