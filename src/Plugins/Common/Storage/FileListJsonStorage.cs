/*
 * Keeps a list of items in memory, read once from its JSON file in the data directory. A change
 * made with saveData writes the whole list back; one made without it is written by the next save
 * or by Dispose. Lookups hand out the stored items themselves, so what a caller changes on them
 * is the stored data. One lock guards the list, since the offline worker uses it from its own
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage.Interfaces;
using Resto.Front.Api.Plugins.Common.Storage.Models;

namespace Resto.Front.Api.Plugins.Common.Storage
{
    /// <summary>
    /// Хранение списка в json-файле
    /// </summary>
    public class FileListJsonStorage<T> : FileJsonStorage<List<T>>, IDisposable where T : class, IStorageItem
    {
        private readonly PluginLogger _logger = new PluginLogger($"{nameof(FileListJsonStorage<T>)}<{typeof(T).Name}>");
        private readonly object listLock = new object();
        private readonly List<T> items;
        private readonly int maxItemsCount;
        private bool unsaved;

        public FileListJsonStorage(FileListJsonStorageOptions options) : base(options)
        {
            maxItemsCount = options.MaxItemsCount;
            items = Load() ?? new List<T>();
            _logger.Info($"Loaded {items.Count} items");
        }

        public IReadOnlyList<T> GetData()
        {
            lock (listLock)
                return items.ToList();
        }

        public T FirstOrDefault(Func<T, bool> predicate)
        {
            lock (listLock)
                return items.FirstOrDefault(predicate);
        }

        public void Add(T item)
        {
            lock (listLock)
            {
                items.Add(item);
                if (maxItemsCount > 0 && items.Count > maxItemsCount)
                    items.RemoveRange(0, items.Count - maxItemsCount);
                _logger.Info($"Item {item.StorageId} added");
                Changed(true);
            }
        }

        /// <summary>
        /// Puts item in the place of the first item that predicate matches, or adds it at the
        /// end (at the start with addToStart) when none does.
        /// </summary>
        public void AddOrReplace(Func<T, bool> predicate, T item, bool addToStart, bool saveData)
        {
            lock (listLock)
            {
                var index = items.FindIndex(x => predicate(x));
                if (index >= 0)
                    items[index] = item;
                else
                    items.Insert(addToStart ? 0 : items.Count, item);
                _logger.Info($"Item {item.StorageId} {(index >= 0 ? "replaced" : "added")}");
                Changed(saveData);
            }
        }

        public void RemoveAll(Func<T, bool> predicate)
        {
            lock (listLock)
            {
                if (items.RemoveAll(x => predicate(x)) > 0)
                    Changed(true);
            }
        }

        /// <summary>
        /// Applies updateFunc to the first item that predicate matches and returns it; null when
        /// none does.
        /// </summary>
        public T UpdateItem(Func<T, bool> predicate, Action<T> updateFunc, bool saveData = true)
        {
            lock (listLock)
            {
                var item = items.FirstOrDefault(predicate);
                if (item == null)
                    return null;
                updateFunc(item);
                Changed(saveData);
                return item;
            }
        }

        /// <summary>
        /// UpdateItem that logs an error of updateFunc instead of throwing it; false when no item
        /// matched or the update failed.
        /// </summary>
        public bool TryUpdateItem(Func<T, bool> predicate, Action<T> updateFunc, bool saveData = true)
        {
            try
            {
                return UpdateItem(predicate, updateFunc, saveData) != null;
            }
            catch (Exception ex)
            {
                _logger.Error("Error on update item", ex);
                return false;
            }
        }

        public void Dispose()
        {
            lock (listLock)
            {
                if (unsaved)
                    Changed(true);
            }
        }

        private void Changed(bool saveData)
        {
            unsaved = !saveData;
            if (saveData)
                Save(items);
        }
    }
}
