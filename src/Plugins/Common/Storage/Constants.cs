/*
 * A shared constant: the file-name extension for JSON files.
 */
namespace Resto.Front.Api.Plugins.Common.Storage
{
    public static class Constants
    {
        public const string JsonFileExtension = ".json";
    }
}
