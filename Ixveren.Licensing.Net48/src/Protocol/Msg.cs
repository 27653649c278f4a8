using Newtonsoft.Json.Linq;

namespace Ixveren.Licensing.Net48.Protocol
{
    /// <summary>The protocol's message names; both ends of the pipe must agree on every string.</summary>
    public static class Msg
    {
        /// <summary>
        /// The protocol version number, sent alongside these names.
        /// </summary>
        public const int Protocol = 1;

        public const string Hello = "hello";
        public const string Nonce = "nonce";
        public const string Dongle = "dongle";
        public const string Saved = "saved";
        public const string Closing = "closing";
        public const string Show = "show";

        public const string Welcome = "welcome";
        public const string Progress = "progress";
        /// <summary>The signed licence token.</summary>
        public const string Token = "token";
        public const string State = "state";
        public const string Ending = "ending";
        public const string Close = "close";
        public const string Cancelled = "cancelled";

        /// <summary>Builds a message without string-typing every payload at the call site.</summary>
        public static JObject Of(string type, params (string name, object value)[] fields)
        {
            JObject message = new JObject { ["type"] = type };
            // A null value becomes an explicit JSON null rather than a missing field, so the
            // receiver sees the key either way.
            foreach ((string name, object value) in fields) message[name] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
            return message;
        }
    }
}
