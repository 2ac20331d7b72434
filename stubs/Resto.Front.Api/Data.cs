// Stand-in of the front's Resto.Front.Api SDK: the data types the plug-in reads, with only the
// properties it reads. The host (stubs/FrontHost) implements them.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }

    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Ingredient }

    public interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        decimal Price { get; }
        ProductType Type { get; }
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        IReadOnlyList<IProductGroup> GetChildGroups();
        IReadOnlyList<IProduct> GetChildProducts();
    }
}

namespace Resto.Front.Api.Data.DataTransferObjects
{
    using Resto.Front.Api.Data.Assortment;

    /// <summary>
    /// The menu's top level: its groups and the products that stand in no group.
    /// </summary>
    public class HierarchicalMenu
    {
        public HierarchicalMenu(IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products)
        {
            ProductGroups = productGroups;
            Products = products;
        }

        public IReadOnlyList<IProductGroup> ProductGroups { get; }
        public IReadOnlyList<IProduct> Products { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    using Resto.Front.Api.Editors.Stubs;

    public enum PaymentStatus { New, Processed, Storned }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsPrepay { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Payments;

    public enum OrderStatus { New, Bill, Closed }

    public interface IOrder
    {
        Guid Id { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        bool IsFiscalizedBeforePayment { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
    }

    public interface IOrderItem { }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem, IOrderModifierItem
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        bool Deleted { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDiscount
    {
        IDiscountType DiscountType { get; }
    }

    public interface IDiscountItem
    {
        IDiscount Discount { get; }
        decimal DiscountSum { get; }
    }
}
