// Stand-in of the front's Resto.Front.Api SDK, written from the plug-in's calls alone. The host
// (stubs/FrontHost) fills PluginContext and implements the interfaces.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static ILog Log { get; set; }
    }

    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque { get; }
        IObservable<(IOrder order, IViewManager vm, IOperationService os)> BeforeProceedOrderPayment { get; }
        IObservable<Data.Common.EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders();
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IEnumerable<IDiscountType> GetDiscountTypes();
        HierarchicalMenu GetHierarchicalMenu();
        ICredentials GetDefaultCredentials();
        ICredentials AuthenticateByPin(string pin);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub item, IOrder order, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType type, IOrder order, ICredentials credentials);
        void ChangeSelectiveDiscount(IEnumerable<(Guid itemId, decimal sum)> itemsWithSum, IOrder order, IDiscountType type, ICredentials credentials);
        void DeleteDiscount(IDiscount discount, IOrder order, ICredentials credentials);
        void CancelBill(IOrder order, ICredentials credentials);
    }

    public interface IReceiptPrinter { }

    public interface IPaymentDataContext { }

    /// <summary>
    /// A payment system of a plug-in: the front calls these steps for payment items of its type.
    /// </summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        /// <summary>
        /// This stub's constructor keeps nothing of the module id it is given. The SDK's attribute
        /// carries that id, and the front uses it to check the plug-in's license.
        /// </summary>
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class EntityUsingException : Exception { }
}

namespace Resto.Front.Api.Extensions
{
    using System.Linq;
    using Resto.Front.Api.Data.Orders;

    public static class OperationServiceExtensions
    {
        public static IOrder GetOrderById(this IOperationService operations, Guid orderId)
        {
            return operations.GetOrders().Single(o => o.Id == orderId);
        }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;

    /// <summary>
    /// Changes collected here reach the order only on IOperationService.SubmitChanges.
    /// </summary>
    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order, IUser cashier);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub item, IOrder order);
        void DeletePaymentItem(IPaymentItem item, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>
    /// A payment item as an edit session knows it, also before it is submitted.
    /// </summary>
    public interface IPaymentItemStub { }
}
