/*
 * Keeps one MelnobexData record per order in a JSON file through FileListJsonStorage, and every
 * lookup, replacement, removal and update finds its record by orderId. The payment processor reads
 * a record at each payment step and writes flags, service responses and discount sums back through
 * TryUpdateData. Dispose releases the underlying storage once.
 */
using Resto.Front.Api.talvedor.Models;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage;
using Resto.Front.Api.Plugins.Common.Storage.Models;
using System;
using System.Linq;

namespace Resto.Front.Api.talvedor
{
    public class MelnoBexDataStorage : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(MelnoBexDataStorage));
        private readonly FileListJsonStorage<MelnobexData> storage;
        /// <summary>
        /// throwExceptionOnCorruptedFile is passed straight into the storage options, so the caller
        /// decides whether a damaged data.json throws.
        /// </summary>
        public MelnoBexDataStorage(bool throwExceptionOnCorruptedFile)
        {
            storage = new FileListJsonStorage<MelnobexData>(
               new FileListJsonStorageOptions("data.json", null, 0, throwExceptionOnCorruptedFile)
            );
        }

        /// <summary>
        /// Получить данные, идентифицирующие заказ
        /// </summary>
        public MelnobexData GetData(Guid orderId)
        {
            // Returns null when no record has this orderId, and callers such as CollectData and
            // Pay check for that before going on.
            return storage.FirstOrDefault(x => x.orderId == orderId);
        }

        /// <summary>
        /// Запомнить данные, идентифицирующие заказ
        /// </summary>
        public void AddData(MelnobexData data)
        {
            storage.AddOrReplace(
                x => x.orderId == data.orderId,
                data, false, false);
        }

        /// <summary>
        /// Удалить данные, идентифицирующие заказ
        /// </summary>
        public void RemoveData(Guid orderId)
        {
            storage.RemoveAll(x => x.orderId == orderId);
        }

        /// <summary>
        /// Модифицировать данные, идентифицирующие заказ
        /// </summary>
        public MelnobexData UpdateData(Guid orderId, Action<MelnobexData> updateFunc)
        {
            return storage.UpdateItem(x => x.orderId == orderId, updateFunc, false);
        }

        /// <summary>
        /// Корректно попробовать модифицировать данные, идентифицирующие заказ 
        /// </summary>
        public bool TryUpdateData(Guid orderId, Action<MelnobexData> updateFunc, bool saveData = true)
        {
            // Unlike UpdateData, this reports the outcome as a bool, and saveData is forwarded as
            // given; OnPaymentDeleting passes false for its first change and relies on a later
            // call that uses the default.
            return storage.TryUpdateItem(x => x.orderId == orderId, updateFunc, saveData);
        }

        private int disposeState = 0;

        public void Dispose()
        {
            // The flag makes a second Dispose call return without touching the storage, and a
            // failure while disposing is logged rather than rethrown.
            if (disposeState != 0) return;
            disposeState = 1;
            try
            {
                this.storage.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on dispose data storage", ex, nameof(Dispose));
            }

        }
    }
}
