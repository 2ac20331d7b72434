namespace Resto.Front.Api.Plugins.Common.Storage.Interfaces
{
    /// <summary>
    /// Элемент хранилища; StorageId names it in the storage's log
    /// </summary>
    public interface IStorageItem
    {
        string StorageId { get; }
    }
}
