/*
 * A queued request: its serialized JSON body, the endpoint path it is meant for and the order it
 * belongs to.
 */
using System;
using Resto.Front.Api.Plugins.Common.Storage.Interfaces;

namespace Resto.Front.Api.talvedor.Models
{
    public class OfflineQueue : IStorageItem
    {
        public Guid orderId { get; set; }
        public string request_string { get; set; }

        public bool sended { get; set; } = false;
        public string path { get; set; }
        /// <summary>
        /// The id is only the order id, so several entries of one order share it.
        /// </summary>
        public string StorageId
        {
            get
            {
                return orderId.ToString();
            }
        }
    }
}
