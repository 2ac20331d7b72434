// Stand-in of the POS front: its orders, payments, discounts and menu, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public class Product : IProduct
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Number { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Every product here is a dish, unlike the front, whose products carry their own type.
        /// </summary>
        public ProductType Type => ProductType.Dish;
    }

    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Number { get; set; }
        public string Name { get; set; }
        public List<ProductGroup> Groups { get; set; } = new List<ProductGroup>();
        public List<Product> Products { get; set; } = new List<Product>();
        public IReadOnlyList<IProductGroup> GetChildGroups() => Groups;
        public IReadOnlyList<IProduct> GetChildProducts() => Products;
        public IEnumerable<Product> AllProducts() => Products.Concat(Groups.SelectMany(g => g.AllProducts()));
    }

    public record PaymentType(Guid Id, string Name, string PaymentSystemKey) : IPaymentType;

    public record DiscountType(Guid Id, string Name) : IDiscountType;

    public record Discount(IDiscountType DiscountType) : IDiscount;

    public record Credentials(string Pin) : ICredentials;

    public class DiscountItem : IDiscountItem
    {
        public IDiscount Discount { get; set; }
        public decimal DiscountSum { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsPrepay { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Price => Product.Price;
        public decimal Amount { get; set; }
        public decimal ResultSum => Price * Amount;
        /// <summary>
        /// An item here is never deleted and has no modifiers, unlike the front, where items can be
        /// deleted and carry modifiers.
        /// </summary>
        public bool Deleted => false;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Array.Empty<IOrderModifierItem>();
    }

    /// <summary>
    /// The order's discounts come off its whole sum; every order is fiscalized before payment.
    /// </summary>
    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; } = DateTime.Now;
        public bool IsFiscalizedBeforePayment => true;
        public List<ProductItem> Items { get; } = new List<ProductItem>();
        public List<DiscountItem> AppliedDiscounts { get; } = new List<DiscountItem>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
        public decimal ResultSum => Math.Max(0m, Items.Sum(i => i.ResultSum) - AppliedDiscounts.Sum(d => d.DiscountSum));
        public decimal ProcessedPaymentsSum => Payments.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.AppliedDiscounts => AppliedDiscounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }
}
