/*
 * Checks the JSON that Newtonsoft produces for the webhook and Zapier payload types, and what
 * LuxWebApi.SubscribeEmail returns for an empty address. Key lists are compared as ordered arrays,
 * so both the camel-case names and their order are fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MuteApp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MuteApp.Tests
{
    public class WebApiTests
    {
        private static string[] Keys(JToken token)
        {
            return ((JObject)token).Properties().Select(property => property.Name).ToArray();
        }

        [Fact]
        public void WebhookPayloadsUseCamelCaseKeys()
        {
            var webhookList = new List<JsonWebhookData>
            {
                new JsonWebhookData { CallerId = "desk", Timestamp = DateTime.UtcNow, Muted = true },
                new JsonWebhookData { CallerId = "desk", Timestamp = DateTime.UtcNow, Muted = false, ExtraData = new Dictionary<string, string> { { "room", "12" } } }
            };
            var posted = JArray.Parse(JsonConvert.SerializeObject(webhookList));
            // The first item has no ExtraData, and no extraData key appears, so an unset ExtraData
            // is left out of the JSON.
            Assert.Equal(new[] { "callerId", "timestamp", "muted" }, Keys(posted[0]));
            Assert.True((bool)posted[0]["muted"]);
            Assert.Equal(new[] { "callerId", "timestamp", "muted", "extraData" }, Keys(posted[1]));
            Assert.Equal("12", (string)posted[1]["extraData"]["room"]);

            var zapier = JObject.Parse(JsonConvert.SerializeObject(new ZapierData { Timestamp = DateTime.UtcNow, Muted = false }));
            // ZapierData writes no callerId key.
            Assert.Equal(new[] { "timestamp", "muted" }, Keys(zapier));
        }

        [Fact]
        public async Task EmptyEmailIsRejectedWithoutAMessage()
        {
            var result = await LuxWebApi.SubscribeEmail("");

            // Item1 false means rejected; Item2 holds the message, here empty.
            Assert.False(result.Item1);
            Assert.Equal("", result.Item2);
        }
    }
}
