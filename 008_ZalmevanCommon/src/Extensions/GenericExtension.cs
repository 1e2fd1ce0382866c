using Newtonsoft.Json;

namespace Zalmevan.Common.Extensions
{
    public static class GenericExtension
    {
        /// <summary>
        /// The object as JSON, indented unless isPrettyFormat is false; null-valued members are left out when serializeNull is false.
        /// </summary>
        public static string ToJsonString<T>(this T obj, bool isPrettyFormat = true, bool serializeNull = true)
        {
            return JsonConvert.SerializeObject(obj, isPrettyFormat ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = serializeNull ? NullValueHandling.Include : NullValueHandling.Ignore });
        }
    }
}
