/*
 * Keeps queued loyalty requests as a list of OfflineQueue entries in the offline_queue.json store
 * in the plugin's data directory. Enqueue adds entries and GetQueue reads them back. Removal
 * matches order id and request path together, so one order can hold queued requests for several
 * endpoints at once. Dispose runs its body only once, and it logs storage errors instead of
 * throwing them.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.talvedor.Models;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage;
using Resto.Front.Api.Plugins.Common.Storage.Models;

namespace Resto.Front.Api.talvedor
{
    public class OfflineQueueStorage : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(OfflineQueueStorage));
        private readonly FileListJsonStorage<OfflineQueue> storage;
        public OfflineQueueStorage(bool throwExceptionOnCorruptedFile)
        {
            storage = new FileListJsonStorage<OfflineQueue>(new FileListJsonStorageOptions("offline_queue.json", null, 0, throwExceptionOnCorruptedFile));
        }

        public IReadOnlyList<OfflineQueue> GetQueue() => storage.GetData();
        public void Enqueue(OfflineQueue item)
        {
            storage.Add(item);
        }

        public void RemoveQueueItems(Guid orderId, string path)
        {
            // Removes every entry matching both values, not only the first one.
            storage.RemoveAll(x => x.orderId == orderId && x.path == path);
        }

        public bool TryUpdateItem(Func<OfflineQueue, bool> filter, Action<OfflineQueue> updateFunc, bool saveData = true)
        {
            return storage.TryUpdateItem(filter, updateFunc, saveData);
        }

        /// <summary>
        /// 1 marks the instance as disposed, and later calls to Dispose return at once.
        /// </summary>
        private int disposeState = 0;

        public void Dispose()
        {
            if (disposeState != 0)
                return;
            disposeState = 1;

            try
            {
                storage.Dispose();
            }
            catch (Exception ex)
            {
                // The exception is swallowed so that Dispose itself never throws.
                _logger.Error("Error on dispose offline queue storage", ex);
            }
        }
    }
}
