/*
 * Re-indents JSON text for reading; text that is not valid JSON makes JToken.Parse throw.
 */
namespace Evritra.VantageService.Utilities.SerializeUtil
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class JsonUtil
    {
        public static string Prettify(string json) => JToken.Parse(json).ToString(Formatting.Indented);
    }
}
