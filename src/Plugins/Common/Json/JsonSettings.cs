/*
 * Serializer settings shared by the loyalty requests and the storage files. Default is a new
 * instance on each read, so a caller may change its copy.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.Plugins.Common.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default => new JsonSerializerSettings();

        /// <summary>
        /// A copy of settings with the given formatting; settings itself stays as it is.
        /// </summary>
        public static JsonSerializerSettings WithFormatting(JsonSerializerSettings settings, Formatting formatting)
        {
            return new JsonSerializerSettings(settings) { Formatting = formatting };
        }

        public static string ToJson(this object value, JsonSerializerSettings settings)
        {
            return JsonConvert.SerializeObject(value, settings);
        }
    }
}
