/*
 * Data shapes serialized with Json.NET. One is the webhook payload with caller, time, mute state
 * and optional extra data, and one is a smaller payload with only time and mute state. The last
 * two are single-field types whose lowercase property names are used directly as their JSON keys.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MuteApp
{
    public class JsonWebhookData
    {
        [JsonProperty(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public string CallerId { get; set; }

        /// <summary>
        /// A DateTime is never null, so despite NullValueHandling.Ignore the timestamp is always
        /// written, as "timestamp".
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public DateTime Timestamp { get; set; }

        [JsonProperty(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public bool Muted {get; set;}

        /// <summary>
        /// The active plugin's "Extra Webhook Data", left out when it has sent none.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public Dictionary<string, string> ExtraData { get; set; }
    }

    public class ZapierData
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public DateTime Timestamp { get; set; }

        [JsonProperty(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public bool Muted { get; set; }
    }

    public class JsonSubscriber
    {
        /// <summary>
        /// No JsonProperty attribute here, so the key is "email" exactly as the property is
        /// spelled.
        /// </summary>
        public string email { get; set; }
    }

    public class JsonVersion
    {
        public string current_version { get; set; }
    }
}
