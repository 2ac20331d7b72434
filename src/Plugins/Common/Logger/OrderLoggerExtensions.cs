/*
 * Log messages about one order: the order id heads the message. A Guid order id takes the Guid?
 * overloads.
 */
using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Plugins.Common.Logger
{
    /// <summary>
    /// These helpers put "Order &lt;id&gt;: " ahead of the message and hand it to PluginLogger,
    /// which adds the part's name and the calling method in front of that.
    /// </summary>
    public static class OrderLoggerExtensions
    {
        public static void InfoOrder(this PluginLogger logger, string message, IOrder order, [CallerMemberName] string methodName = null)
        {
            // order?.Id turns a null order into a null id, so the message still goes out, headed
            // "Order : " with an empty id.
            logger.InfoOrder(message, order?.Id, methodName);
        }

        public static void InfoOrder(this PluginLogger logger, string message, Guid? orderId, [CallerMemberName] string methodName = null)
        {
            logger.Info(WithOrder(message, orderId), methodName);
        }

        public static void WarnOrder(this PluginLogger logger, string message, IOrder order, [CallerMemberName] string methodName = null)
        {
            // The null fills the exception parameter, so that methodName reaches Warn's methodName
            // parameter and not its exception parameter.
            logger.Warn(WithOrder(message, order?.Id), null, methodName);
        }

        public static void ErrorOrder(this PluginLogger logger, string message, IOrder order, Exception ex = null, [CallerMemberName] string methodName = null)
        {
            logger.Error(WithOrder(message, order?.Id), ex, methodName);
        }

        private static string WithOrder(string message, Guid? orderId)
        {
            return $"Order {orderId}: {message}";
        }
    }
}
