/*
 * Reads and writes JSON with camel-case names, so the page, the launcher's own files and the
 * server's files all use "id", "language", "speedLimitKBs" and so on. Dictionary keys (game file
 * paths, languages) are kept as they are.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Talnenor.Launcher.Core
{
    public static class Json
    {
        static readonly JsonSerializerSettings Options = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        public static string Write(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None, Options);
        }

        public static T Read<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text, Options);
        }
    }
}
