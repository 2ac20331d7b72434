/*
 * Options of the storages: StorageOptions is what every storage keeps, FileJsonStorageOptions adds
 * the file, FileListJsonStorageOptions the list's limit.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.Plugins.Common.Storage.Models
{
    public abstract class StorageOptions
    {
    }

    public class FileJsonStorageOptions : StorageOptions
    {
        /// <summary>
        /// serializeSettings may be null: the storage then writes indented JSON with the default settings.
        /// </summary>
        public FileJsonStorageOptions(string fileName, JsonSerializerSettings serializeSettings, bool throwExceptionOnCorruptedFile)
        {
            FileName = fileName;
            SerializeSettings = serializeSettings;
            ThrowExceptionOnCorruptedFile = throwExceptionOnCorruptedFile;
        }

        public string FileName { get; }
        public JsonSerializerSettings SerializeSettings { get; }
        public bool ThrowExceptionOnCorruptedFile { get; }
    }

    public class FileListJsonStorageOptions : FileJsonStorageOptions
    {
        public FileListJsonStorageOptions(string fileName, JsonSerializerSettings serializeSettings, int maxItemsCount, bool throwExceptionOnCorruptedFile)
            : base(fileName, serializeSettings, throwExceptionOnCorruptedFile)
        {
            MaxItemsCount = maxItemsCount;
        }

        /// <summary>
        /// Past this count the oldest items are dropped; 0 keeps every item.
        /// </summary>
        public int MaxItemsCount { get; }
    }
}
