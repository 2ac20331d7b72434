/*
 * Stores one object of type T as indented JSON in the integration's data directory. Load and Save
 * take a per-instance lock around all file access. Loading returns null for a missing, empty or
 * unreadable file, unless the store is set to throw on a corrupted file. A JSON null becomes a new
 * T. Saving writes a temporary file first and then replaces the target or moves the temporary file
 * into place, so a failed write leaves the earlier file intact. Save errors are only logged, and
 * the temporary file is removed afterwards.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.Plugins.Common.Json;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Storage.Models;

namespace Resto.Front.Api.Plugins.Common.Storage
{
    /// <summary>
    /// Хранение данных в json-файле
    /// </summary>
    public abstract class FileJsonStorage<T> : BaseStorage<T> where T : class, new()
    {
        /// <summary>
        /// Appended to the full file name, so "queue.json" becomes "queue.json.tmp".
        /// </summary>
        private const string TempFileSuffix = ".tmp";

        private readonly PluginLogger _logger = new PluginLogger($"{nameof(FileJsonStorage<T>)}<{typeof(T).Name}>");

        /// <summary>
        /// The lock belongs to each instance, so two stores pointing at the same file do not share
        /// it.
        /// </summary>
        private readonly object fileLock = new object();

        /// <summary>
        /// Путь к файлу хранения данных
        /// </summary>
        protected readonly string FilePath;

        /// <summary>
        /// Бросать исключение с ошибкой файла
        /// </summary>
        protected readonly bool ThrowExceptionOnCorruptedFile;

        /// <summary>
        /// Параметры сериализации
        /// </summary>
        protected readonly JsonSerializerSettings SerializeSettings = JsonSettings.WithFormatting(JsonSettings.Default, Formatting.Indented);

        /// <summary>
        /// Конструктор
        /// </summary>
        public FileJsonStorage(FileJsonStorageOptions options) : base(options)
        {
            // Serializer settings from the options take the place of the indented default only
            // when they are non-null.
            SerializeSettings = options.SerializeSettings ?? SerializeSettings;
            ThrowExceptionOnCorruptedFile = options.ThrowExceptionOnCorruptedFile;

            // GetFileName strips any directory part, for example "a/b.json" becomes "b.json", so
            // the file always lives in the data directory.
            string fileName = Path.GetFileName(options.FileName);
            var fileExtension = Path.GetExtension(fileName);
            // A name without an extension gets Constants.JsonFileExtension. A name with a
            // different extension keeps it and only produces a warning.
            if (string.IsNullOrEmpty(fileExtension))
            {
                fileName = Path.GetFileNameWithoutExtension(fileName) + Constants.JsonFileExtension;
            }

            fileExtension = Path.GetExtension(fileName);
            if (fileExtension != Constants.JsonFileExtension)
            {
                _logger.Warn("File path extension: " + (fileExtension ?? "<NULL>") + " is not '.json'");
            }

            var directoryPath = PluginContext.Integration.GetDataStorageDirectoryPath();
            FilePath = Path.Combine(directoryPath, fileName);

            _logger.Info($"Created. FilePath: '{FilePath}'");
        }

        /// <summary>
        /// Загрузить с файла данные
        /// </summary>
        protected override T Load()
        {
            lock (fileLock)
            {
                return LoadFile();
            }
        }

        /// <summary>
        /// Сохранить данные в файл
        /// </summary>
        protected override void Save(T data)
        {
            lock (fileLock)
            {
                SaveFile(data);
            }
        }

        private T LoadFile()
        {
            if (!File.Exists(FilePath))
            {
                // For a class T, default(T) is null, so callers get null rather than an empty
                // object when the file is missing.
                return default(T);
            }

            string json;
            try
            {
                json = File.ReadAllText(FilePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on read data from file '{FilePath}'", ex);
                if (ThrowExceptionOnCorruptedFile)
                    throw;

                return default(T);
            }

            // An empty file yields null without a log entry.
            if (string.IsNullOrEmpty(json))
                return default(T);

            try
            {
                var data = JsonConvert.DeserializeObject<T>(json, SerializeSettings);

                // A file holding the JSON literal null deserializes to null and is turned into a
                // new T.
                if (data == null)
                {
                    _logger.Warn($"File '{FilePath}' contains no data, empty storage data is used");
                    data = new T();
                }

                return data;
            }

            catch (Exception ex)
            {
                _logger.Error($"Error on deserialize data from file '{FilePath}' to object '{typeof(T).Name}'", ex);
                if (ThrowExceptionOnCorruptedFile)
                    throw;

                return default(T);
            }
        }

        private void SaveFile(T data)
        {
            var tempPath = FilePath + TempFileSuffix;
            try
            {
                var json = data.ToJson(SerializeSettings);

                // Writing to the temporary file first keeps the existing file unchanged until the
                // new content is fully written.
                File.WriteAllText(tempPath, json);

                if (File.Exists(FilePath))
                {
                    // File.Replace needs the destination to exist, hence the Exists check and the
                    // Move on the first save. A null backup name means no backup copy is kept.
                    File.Replace(tempPath, FilePath, null);
                }
                else
                {
                    File.Move(tempPath, FilePath);
                }

                _logger.Info($"Data saved to file '{FilePath}'");
            }

            catch (Exception ex)
            {
                // Save failures are logged but not thrown, so callers of Save cannot tell that the
                // file was not updated.
                _logger.Error($"Error on save data to file '{FilePath}'", ex);
            }
            finally
            {
                // After a failed write this removes the leftover temporary file. After a
                // successful save the temporary file has already been moved or replaced away, so
                // there is nothing to delete.
                DeleteTempFile(tempPath);
            }
        }

        private void DeleteTempFile(string tempPath)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is only logged, so a stray temporary file can remain and be
                // overwritten by the next save.
                _logger.Error("Error on delete temporary storage file", ex);
            }
        }
    }
}
