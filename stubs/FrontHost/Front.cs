// Stand-in of the POS front: fills PluginContext, creates the plug-in as the front does and plays
// the cashier from the lines of its input. Commands:
//   order <product number> <amount> ...  new order          button <caption>   press a plug-in button
//   payscreen                            go to payment      addpay <type> [sum] [prepay]   add a payment
//   delpay <type>                        delete a payment   discount <sum>     set the discount by hand
//   pay      proceed payment, cheque, pay the items, close   storno   storn every payment, then cheque
//   show     the order                  restart   restart the plug-in (orders stay)   quit
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.talvedor;

namespace FrontHost
{
    public partial class Front
    {
        private const string CashierPin = "1111";
        private readonly string dataDir;
        private readonly TextReader input;
        private readonly TextWriter output, log;
        private readonly ProductGroup menu;
        private readonly List<Order> orders = new List<Order>();
        private readonly List<PaymentType> paymentTypes = new List<PaymentType>
        {
            new PaymentType(Guid.NewGuid(), "cash", null),
            new PaymentType(Guid.NewGuid(), "melnobexLoyalty", "melnobexLoyalty")
        };
        private readonly List<DiscountType> discountTypes;
        private talveDor plugin;
        private Order order;

        public Front(string dataDir, TextReader input, TextWriter output, TextWriter log)
        {
            this.dataDir = dataDir;
            this.input = input;
            this.output = output;
            this.log = TextWriter.Synchronized(log);
            Directory.CreateDirectory(dataDir);
            menu = JsonConvert.DeserializeObject<ProductGroup>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "menu.json")));
            // The discount type that the plug-in's discount_type setting names.
            var settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Resto.Front.Api.talvedor.Properties.Settings");
            discountTypes = new List<DiscountType> { new DiscountType(Guid.NewGuid(), settings?.Settings.Get("discount_type")?.Value.ValueXml.InnerText ?? "MOP") };
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Log = this;
        }

        /// <summary>
        /// Starts the plug-in, carries out the input's commands and disposes the plug-in at quit or
        /// at the input's end.
        /// </summary>
        public void Run()
        {
            plugin = new talveDor();
            string line;
            while ((line = input.ReadLine()) != null && Execute(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
            }
            plugin.Dispose();
        }

        private bool Execute(string[] words)
        {
            if (words.Length == 0)
                return true;
            var rest = string.Join(' ', words.Skip(1));
            try
            {
                switch (words[0])
                {
                    case "order": NewOrder(words.Skip(1).ToArray()); break;
                    case "button" when orderButtons.ContainsKey(rest): orderButtons[rest]((order, this, this)); break;
                    case "button" when menuButtons.ContainsKey(rest): menuButtons[rest]((this, this)); break;
                    // The point of sale and the operation context go out as null here, whereas the
                    // front hands the plug-in real ones.
                    case "payscreen": navigatingToPaymentScreen.OnNext((order, null, this, this, null)); break;
                    case "addpay": AddPayment(words); break;
                    case "delpay": DeletePayment(words[1]); break;
                    case "discount": SetDiscountByHand(Number(words[1])); break;
                    case "pay": Pay(); break;
                    case "storno": Storno(); break;
                    case "show": Show(); break;
                    case "restart": plugin.Dispose(); plugin = new talveDor(); break;
                    case "quit": return false;
                    default: output.WriteLine("[front] unknown command or button: " + string.Join(' ', words)); break;
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is PaymentActionFailedException)
            {
                output.WriteLine("[refused] " + ex.Message);
            }
            return true;
        }

        private IPaymentProcessor ProcessorOf(IPaymentType type) => processors.GetValueOrDefault(((PaymentType)type).PaymentSystemKey ?? "");

        private static decimal Number(string word) => decimal.Parse(word, CultureInfo.InvariantCulture);

        private void NewOrder(string[] words)
        {
            order = new Order();
            for (var i = 0; i + 1 < words.Length; i += 2)
                order.Items.Add(new ProductItem { Product = menu.AllProducts().Single(p => p.Number == words[i]), Amount = Number(words[i + 1]) });
            orders.Add(order);
            Changed(order);
            Show();
        }

        private void AddPayment(string[] words)
        {
            var type = paymentTypes.Single(t => t.Name == words[1]);
            var processor = ProcessorOf(type);
            processor?.CollectData(order.Id, type.Id, null, this, this, null);
            var sum = words.Length > 2 && words[2] != "prepay" ? Number(words[2]) : processor == null ? order.ResultSum - order.Payments.Sum(p => p.Sum) : 0m;
            var item = new PaymentItem { Type = type, Sum = sum, IsPrepay = words.Last() == "prepay" };
            order.Payments.Add(item);
            Changed(order);
            processor?.OnPaymentAdded(order, item, null, this, this, this, null);
            Show();
        }

        private void DeletePayment(string typeName)
        {
            var item = order.Payments.First(p => p.Type.Name == typeName);
            ProcessorOf(item.Type)?.OnPaymentDeleting(order, item, null, this, this, this, null);
            order.Payments.Remove(item);
            Changed(order);
            Show();
        }

        private void SetDiscountByHand(decimal sum)
        {
            var discount = order.AppliedDiscounts.FirstOrDefault(d => d.Discount.DiscountType.Id == discountTypes[0].Id);
            if (discount == null)
                AddFlexibleSumDiscount(sum, discountTypes[0], order, GetDefaultCredentials());
            else
            {
                discount.DiscountSum = sum;
                Changed(order);
            }
            Show();
        }

        /// <summary>
        /// The order is fiscalized before payment: the cheque comes before the items are paid, and
        /// the paid order closes.
        /// </summary>
        private void Pay()
        {
            var unpaid = order.ResultSum - order.Payments.Sum(p => p.Sum);
            if (unpaid > 0)
            {
                output.WriteLine($"[front] the payments do not cover the order, {unpaid} left");
                return;
            }
            beforeProceedOrderPayment.OnNext((order, this, this));
            beforeDoCheque.OnNext((order, order.Payments, this, this));
            foreach (var item in order.Payments)
            {
                ProcessorOf(item.Type)?.Pay(item.Sum, order, item, Guid.NewGuid(), null, null, this, this, this, null);
                item.Status = PaymentStatus.Processed;
            }
            order.Status = OrderStatus.Closed;
            Changed(order);
            output.WriteLine("[front] order closed");
        }

        private void Storno()
        {
            order.Payments.ForEach(p => p.Status = PaymentStatus.Storned);
            Changed(order);
            beforeDoCheque.OnNext((order, order.Payments, this, this));
            output.WriteLine("[front] payments storned, cheque printed");
        }

        private void Show()
        {
            output.WriteLine($"[order] {order.Status}, sum {order.Items.Sum(i => i.ResultSum)}, to pay {order.ResultSum}");
            foreach (var item in order.Items)
                output.WriteLine($"  {item.Product.Number} {item.Product.Name} {item.Amount} x {item.Price} = {item.ResultSum}");
            foreach (var discount in order.AppliedDiscounts)
                output.WriteLine($"  discount {discount.Discount.DiscountType.Name}: {discount.DiscountSum}");
            foreach (var payment in order.Payments)
                output.WriteLine($"  payment {payment.Type.Name}: {payment.Sum} {payment.Status}{(payment.IsPrepay ? " prepay" : "")}");
        }
    }
}
