/*
 * Abstract base for typed stores: it keeps the options and declares the Load and Save methods that
 * subclasses implement. T must have a parameterless constructor, so subclasses can create empty
 * data.
 */
using System;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage.Models;

namespace Resto.Front.Api.Plugins.Common.Storage
{
    /// <summary>
    /// Хранение данных
    /// </summary>
    public abstract class BaseStorage<T> where T : class, new()
    {
        /// <summary>
        /// Опции хранения
        /// </summary>
        protected readonly StorageOptions Options;

        /// <summary>
        /// Загрузить с хранилища данные
        /// </summary>
        protected abstract T Load();

        /// <summary>
        /// Сохранить данные в хранилище
        /// </summary>
        protected abstract void Save(T data);

        /// <summary>
        /// Конструктор
        /// </summary>
        protected BaseStorage(StorageOptions options)
        {
            // Null options are rejected at construction, so subclasses can rely on Options being
            // non-null.
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            Options = options;
        }
    }
}
