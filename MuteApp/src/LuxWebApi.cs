/*
 * Talks to remote HTTP services for an update check, a newsletter signup, an outgoing mute-state
 * webhook, an ID request and a fan-out to subscribed hook URLs. Request bodies are JSON built with
 * Json.NET, and some replies are read back as dynamic JSON. The two mute-state senders share one
 * pattern kept in static fields: the first call does the sending, and calls that arrive while it
 * is still awaiting are stored, then drained by that first call before it clears its busy flag.
 * The hook fan-out uses LuxSettings.LuxaforId as its API key, which GenerateNewId writes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;

namespace MuteApp
{
    public static class LuxWebApi
    {
        /// <summary>
        /// Posts the running assembly version and returns true only when the reply reports success
        /// and a strictly higher version; network and parse errors propagate to the caller.
        /// </summary>
        public static async Task<bool> IsNewVersionAvaialble()
        {
            string current_version_str = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            using (var httpClient = new HttpClient())
            {
                var jsonVersion = new JsonVersion { current_version = current_version_str };
                string jsonStr = JsonConvert.SerializeObject(jsonVersion);

                HttpContent content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                var versionRequest = await httpClient.PostAsync("https://vendor.example/versionmute/", content);
                string result = await versionRequest.Content.ReadAsStringAsync();

                dynamic json = JsonConvert.DeserializeObject(result);
                if (json["success"])
                {
                    // parse server versions
                    string server_version_str = json["version"]["number"] != null ? json["version"]["number"] : "1.0.0.0";
                    Version server_version = new Version(server_version_str);
                    Version current_version = new Version(current_version_str);
                    if (server_version.CompareTo(current_version) > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a pair of success flag and message; the message is empty on success and holds
        /// text for the user otherwise.
        /// </summary>
        public static async Task<Tuple<bool, string>> SubscribeEmail(string email)
        {
            // An empty address returns failure with an empty message and sends nothing.
            if (email == "")
            {
                return new Tuple<bool, string>(false, "");
            }

            try
            {
                using (var httpClient = new HttpClient())
                {
                    var jsonEmail = new JsonSubscriber { email = email };
                    string jsonStr = JsonConvert.SerializeObject(jsonEmail);
                    HttpContent content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                    var versionRequest = await httpClient.PostAsync("https://www.vendor.example/subscriber", content);
                    string result = await versionRequest.Content.ReadAsStringAsync();

                    dynamic json = JsonConvert.DeserializeObject(result);
                    if (json["success"])
                    {
                        return new Tuple<bool, string>(true, "");
                    }

                    string message = "Error while subscribing. Please try again later or contact our support at support@vendor.example";

                    // When the reply carries a non-empty errors array, the first error's title
                    // replaces the generic message.
                    if (json["errors"] is JArray && json["errors"].Count > 0)
                    {
                        message = json["errors"][0]["title"];
                    }

                    return new Tuple<bool, string>(false, message);
                }
            } catch
            {
                // Any exception, from the request, the reply parsing or the dynamic lookups, ends
                // in the generic message.
                return new Tuple<bool, string>(false, "Error while subscribing. Please try again later or contact our support at support@vendor.example");
            }
        }

        /// <summary>
        /// True while one call is posting; later calls queue their event instead of posting.
        /// </summary>
        private static bool _outboundWebhookInProgress;
        /// <summary>
        /// Events gathered during a post; null means nothing is pending, and the sender takes the
        /// whole list as one batch.
        /// </summary>
        private static List<JsonWebhookData> _webhookQueue;

        /// <summary>
        /// Posts the mute state to the configured webhook URL as a JSON array; an empty URL turns
        /// the webhook off.
        /// </summary>
        public static async Task CallOutboundApi(bool muted)
        {
            if (LuxSettings.OutgoingWebhookUrl == "")
            {
                return;
            }

            var output = new JsonWebhookData
            {
                CallerId = LuxSettings.OutgoingWebhookCallerId,
                Timestamp = DateTime.UtcNow,
                Muted = muted,
                // The main window is not set yet for the first call, made while it is built.
                ExtraData = App.mainForm?.Plugins.ExtraWebhookParams
            };

            if (!_outboundWebhookInProgress)
            {
                _outboundWebhookInProgress = true;
                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.ConnectionClose = true;
                        var webhookList = new List<JsonWebhookData>{ output };
                        // Caps each post at 20 seconds, which also bounds how long later calls
                        // keep queueing behind a slow endpoint.
                        httpClient.Timeout = TimeSpan.FromSeconds(20);
                        try
                        {
                            // ServicePointManager is process-wide, so this setting also applies to
                            // other requests in the process that use it.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            await httpClient.PostAsync(LuxSettings.OutgoingWebhookUrl, new StringContent(
                                JsonConvert.SerializeObject(webhookList), Encoding.UTF8, "application/json"));
                        }
                        catch (Exception)
                        {
                        }

                        // Each pass takes the whole pending list and resets the field, so calls
                        // arriving during this post start a new list and trigger another pass; two
                        // calls during the first post are sent together as one two-item array.
                        while (_webhookQueue != null)
                        {
                            webhookList = _webhookQueue;
                            _webhookQueue = null;

                            try
                            {
                                await httpClient.PostAsync(LuxSettings.OutgoingWebhookUrl, new StringContent(
                                    JsonConvert.SerializeObject(webhookList), Encoding.UTF8, "application/json"));
                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                }
                finally {
                    // Reset in finally so an unexpected exception cannot leave every later call
                    // queueing with nobody sending.
                    _outboundWebhookInProgress = false;
                }
            }
            else
            {
                // The list is created on the first queued event.
                if (_webhookQueue == null)
                {
                    _webhookQueue = new List<JsonWebhookData> { output };
                }
                else
                {
                    _webhookQueue.Add(output);
                }
            }
        }

        /// <summary>
        /// Requests a fresh ID and stores it only if the reply is 200 and parses as a hexadecimal
        /// 64-bit number; every failure leaves the stored ID unchanged.
        /// </summary>
        public static async Task GenerateNewId()
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var resp = await httpClient.GetAsync("https://api.vendor.example/generate_id");
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        var id = await resp.Content.ReadAsStringAsync();

                        try
                        {
                            // Used only as a check: "1a2b" passes, while "xyz" or more than 16 hex
                            // digits throw and are ignored.
                            Convert.ToInt64(id, 16);
                            LuxSettings.LuxaforId = id;
                        }
                        catch
                        {
                        }

                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// One client shared by the subscription lookup and all hook posts.
        /// </summary>
        private static HttpClient ZapierHttpClient = new HttpClient();
        private static bool _zapierInProgress;
        /// <summary>
        /// Caps concurrent requests at 10 across the subscription lookup and the hook posts
        /// together.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(10);
        /// <summary>
        /// The state currently being fanned out, read by calls that arrive meanwhile to decide what
        /// to queue.
        /// </summary>
        private static ZapierData _zapierSending;
        /// <summary>
        /// At most one pending state; each newer call overwrites or clears it.
        /// </summary>
        private static ZapierData _zapierQueue;

        /// <summary>
        /// Returns the subscribed hook URLs, or an empty list when the reply is not 200; request
        /// errors propagate.
        /// </summary>
        private static async Task<List<string>> GetSubscribedHooks()
        {
            var urls = new List<string>();
            await Semaphore.WaitAsync();
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, "https://api.vendor.example/zapier/v1/mute/subscription"))
                {
                    // The stored ID serves as the API key.
                    requestMessage.Headers.Add("X-API-Key", LuxSettings.LuxaforId);
                    var response = await ZapierHttpClient.SendAsync(requestMessage);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        urls = JsonConvert.DeserializeObject<List<string>>(await response.Content.ReadAsStringAsync());
                    }
                }
            }
            finally
            {
                Semaphore.Release();
            }
            return urls;
        }

        private static async Task CallZapierHook(string url, ZapierData data)
        {
            await Semaphore.WaitAsync();
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    requestMessage.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                    requestMessage.Headers.ConnectionClose = true;
                    await ZapierHttpClient.SendAsync(requestMessage);
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        /// <summary>
        /// Sends the mute state to every subscribed URL in parallel; the URL list is fetched once
        /// per busy period and reused for queued rounds.
        /// </summary>
        public static async Task CallZapierHooks(bool muted)
        {
            var output = new ZapierData
            {
                Timestamp = DateTime.UtcNow,
                Muted = muted
            };

            if (!_zapierInProgress)
            {
                _zapierInProgress = true;
                _zapierSending = output; // nobody should check this as this point
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    var urls = await GetSubscribedHooks();
                    var tasks = new List<Task>();
                    foreach (var url in urls)
                    {
                        tasks.Add(CallZapierHook(url, output));
                    }
                    // Unlike the later rounds, a failure here is not caught; it reaches the caller
                    // after finally resets the flags.
                    await Task.WhenAll(tasks.ToArray());
                    while (_zapierQueue != null)
                    {
                        output = _zapierQueue;
                        _zapierQueue = null;
                        _zapierSending = output;
                        try
                        {
                            tasks = new List<Task>();
                            foreach (var url in urls)
                            {
                                tasks.Add(CallZapierHook(url, output));
                            }
                            await Task.WhenAll(tasks.ToArray());
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                finally
                {
                    _zapierSending = null;
                    _zapierInProgress = false;
                }
            }
            else
            {
                // Keeps only a state that differs from the one being sent: while true is going
                // out, a call with false queues false, and a following call with true clears the
                // queue since true is already being sent.
                _zapierQueue = _zapierSending.Muted == muted ? null : output;
            }
        }
    }
}
