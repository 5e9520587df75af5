/*
 * Defines the JSON messages to and from addins. Request reads from and writes to JSON; Response is
 * only written. A Response carries an error code and text or a payload, a type whose one value is
 * Default, and named performance entries serialized as a PerformanceData object.
 */
namespace Evritra.VantageService.Utilities.Contract
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public enum ResponseType
    {
        Default,
    }

    public class Request
    {
        public string Id { get; set; }

        public string Payload { get; set; }

        public static Request FromJson(string json) => JsonConvert.DeserializeObject<Request>(json);

        public string ToJson() => JsonConvert.SerializeObject(this);
    }

    public class Response
    {
        public int ErrorCode { get; set; }

        public string ErrorDesc { get; set; }

        public string Payload { get; set; }

        public ResponseType Type { get; set; }

        public Dictionary<string, string> PerformanceData { get; } = new Dictionary<string, string>();

        public void SetPerformanceData(string key, string value)
        {
            // Setting an existing key replaces its value instead of throwing as Add would.
            this.PerformanceData[key] = value;
        }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}
