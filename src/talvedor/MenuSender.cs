/*
 * Builds a tree of menu nodes from the front's hierarchical menu and posts it to the loyalty
 * service's goods endpoint, then shows the outcome in a popup. RegisterButtons must receive the
 * plugin's subscription stack, so the menu button's registration is disposed together with the
 * other subscriptions. GetMenu recurses once per nesting level of product groups.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.talvedor.Models;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.talvedor
{
    /// <summary>
    /// Отправка меню
    /// </summary>
    public class MenuSender
    {
        #region Кнопка меню
        private const string MenuButtonTitle = "melnobex - выгрузка меню";

        public static void RegisterButtons(Stack<IDisposable> subscriptions)
        {
            subscriptions.Push(PluginContext.Operations
                .AddButtonToPluginsMenu(MenuButtonTitle, UploadMenu));
        }
        #endregion

        private static void UploadMenu((IViewManager, IReceiptPrinter) ctx)
        {
            HierarchicalMenu hmenu = PluginContext.Operations.GetHierarchicalMenu();
            // Passing a null group builds a synthetic root node. Only the root's inside list is
            // sent, so the root node itself never reaches the server.
            var top = GetMenu(null, hmenu.ProductGroups, hmenu.Products);
            var response = PaymentApi.UploadMenu(top.inside, out var error);
            // Failure comes from two places: a transport or HTTP error in error, or a positive
            // result_code in the parsed reply. Send leaves error null on success, so a server-side
            // rejection shows result_text.
            if (!string.IsNullOrEmpty(error) || response.result_code > 0)
            {
                ctx.Item1.ShowErrorPopup(error ?? response.result_text);
                return;
            }

            ctx.Item1.ShowOkPopup("melnobex", "Успешная выгрузка меню");
        }

        private static MelnobexItem GetMenu(IProductGroup group, IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products)
        {
            var node = new MelnobexItem() { is_group = true, name = group?.Name ?? "Корневая группа", SKU = group?.Id.ToString() ?? Guid.Empty.ToString(), code = group?.Number, inside = new List<MelnobexItem>()};
            // The products of a level are added first and the child groups after them. So each
            // group's inside lists its own products before its nested groups.
            foreach (var product in products)
            {
                node.inside.Add(new MelnobexItem() { code = product.Number, SKU = product.Id.ToString(), is_group = false, name = product.Name, price1 = product.Price });
            }
            foreach (var child in productGroups)
            {
                node.inside.Add(GetMenu(child, child.GetChildGroups(), child.GetChildProducts()));
            }
            
            return node;
        }
    }
}
