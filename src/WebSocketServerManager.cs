/*
 * Runs a local WebSocket server that the block page talks to: it tells the page whether a URL is
 * paused and with which settings, records unlocks, and forwards analytics events. StartServer
 * accepts connections in a loop and hands each socket to HandleWebSocket, which reads whole JSON
 * messages and answers each with the string from HandleWebSocketMessage. The settings come from
 * the enabled groups in GlobalData.PauseShieldInstances, checked in list order. Unlock windows
 * live in _unlocksById: "unlockPressed" writes them, and "getConfig" and "checkUnlocked" read them
 * through IsIdUnlocked. StopServer must clear _isRunning before stopping the listener so the
 * waiting accept loop ends quietly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using SolriTor.Global;
using SolriTor.Models;
using SolriTor.PauseShield;
using SolriTor.Services;

namespace SolriTor
{
    public class WebSocketServerManager
    {
        /// <summary>
        /// Maps an unlock id to its window in Unix seconds. The id is the site's domain for
        /// whitelist groups, or the lowercased blocklist entry for blocklist groups. Entries are
        /// overwritten on each unlock and never removed.
        /// </summary>
        private Dictionary<string, (double startTime, double endTime)> _unlocksById = new Dictionary<string, (double startTime, double endTime)>();

        /// <summary>
        /// The setter replaces the whole dictionary. IsIdUnlocked reads the backing field, so a
        /// replacement takes effect on the next check.
        /// </summary>
        public Dictionary<string, (double startTime, double endTime)> unlocksById
        {
            get { return _unlocksById; }
            set { _unlocksById = value; }
        }

        private HttpListener _listener;
        private bool _isRunning = false;
        private readonly string _url = "http://localhost:53412/";

        /// <summary>
        /// Compares the current Unix time with the stored window, which includes its start and
        /// excludes its end. Unlocking at 1000 for 300 seconds gives true from 1000 through 1299
        /// and false from 1300. An id that was never stored is treated as locked.
        /// </summary>
        public bool IsIdUnlocked(string id)
        {
            Console.WriteLine("IsIdUnlocked: - " + id);
            if (_unlocksById.TryGetValue(id, out var times))
            {
                var currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Console.WriteLine("id Times - currenttime - " + currentTime+" / "+ times.startTime + " / " + times.endTime);
                return currentTime >= times.startTime && currentTime < times.endTime;

            }
            return false; // If id not found, consider it locked
        }


        // Starts the HTTP listener and serves WebSocket requests until StopServer
        public async void StartServer()
        {
            // A second call while the loop is running returns at once, so only one listener is
            // ever created by this instance.
            if (_isRunning)
                return;

            _isRunning = true;
            try
            {
                _listener = new HttpListener();

                _listener.Prefixes.Add(_url);
                _listener.Prefixes.Add("http://127.0.0.1:53412/");

                _listener.Start();

                AppLogger.LogInfo("WebSocket listener started successfully.");
            }
            catch (HttpListenerException ex)
            {
                AppLogger.LogError($"HttpListener start failed: {ex.Message}");
                _isRunning = false;
                return;
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"Unexpected WebSocket start error: {ex}");
                _isRunning = false;
                return;
            }


            AppLogger.LogInfo("✅ WebSocket server started at ws://localhost:53412/websocket");
            // Each pass waits for one HTTP request. WebSocket upgrades are handed off and the loop
            // then goes on to the next request.
            while (_isRunning)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();  // Wait until a request is made
                }
                catch (Exception) when (!_isRunning)
                {
                    // The filter lets exceptions through while _isRunning is still true. Only a
                    // stop requested through StopServer ends the loop this way.
                    break; // StopServer closed the listener while it waited
                }
                // Only the block page, a local file whose origin browsers send as "null" or
                // "file://", may talk to the server; other web pages are refused.
                string sOrigin = context.Request.Headers["Origin"];
                if (context.Request.IsWebSocketRequest && (sOrigin == null || sOrigin == "null" || sOrigin == "file://"))
                {
                    // Passing null accepts the upgrade without choosing a subprotocol.
                    var wsContext = await context.AcceptWebSocketAsync(null);
                    // The returned task is not awaited, so several sockets can be served at once
                    // while the loop keeps accepting.
                    HandleWebSocket(wsContext.WebSocket);
                }
                else
                {
                    context.Response.StatusCode = 400;  // Bad request for non-WebSocket connections and other origins
                    context.Response.Close();
                }
            }
        }
        private async Task HandleWebSocket(WebSocket socket)
        {
            // One 1024-byte chunk is reused for every read. A 2500-byte message arrives as reads
            // of 1024, 1024 and 452 bytes, all copied into the stream below.
            var buffer = new byte[1024];

            try
            {
                // Messages are handled strictly one after another on a socket. A reply is sent
                // before the next message is read.
                while (socket.State == WebSocketState.Open)
                {
                    // A message longer than the buffer comes in several parts; they are joined
                    // until its end.
                    var received = new System.IO.MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        received.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    var message = Encoding.UTF8.GetString(received.ToArray());
                    AppLogger.LogInfo($"📩 Message received from webpage: {message}");

                    // Handle the message and work out the response
                    var response = await HandleWebSocketMessage(message);

                    // Send the response back to the webpage
                    var responseBuffer = Encoding.UTF8.GetBytes(response);
                    await socket.SendAsync(new ArraySegment<byte>(responseBuffer), WebSocketMessageType.Text, true, CancellationToken.None);
                }

                // Reached once the socket state is no longer Open. The finally block disposes the
                // socket whether or not closing succeeds.
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
            }
            finally
            {
                socket.Dispose();
            }
        }

        /// <summary>
        /// Returns the JSON text to send back to the page. Any exception inside, including parse
        /// errors and failed int.Parse calls on the custom settings, turns into the generic error
        /// reply.
        /// </summary>
        private async Task<string> HandleWebSocketMessage(string text)
        {
            try
            {
                // DeserializeObject gives null for input such as the literal null. Property names
                // are matched to WebsocketMessage without regard to case.
                var message = JsonConvert.DeserializeObject<WebsocketMessage>(text);
                if (message == null)
                {
                    return "{\"status\": \"error\", \"message\": \"Invalid JSON\"}";
                }


                if (message.Type == "getConfig") // Type tells the message types apart
                {
                    AppLogger.LogInfo($"📌 getConfig received for URL: {message.Url}");

                    // Groups are checked in list order, and the first one that produces a reply
                    // wins. If no enabled group matches, the code falls through to the "unknown
                    // request" reply at the end.
                    foreach (var pauseShield in GlobalData.PauseShieldInstances)
                    {
                        if (GlobalData.IsEnabled(pauseShield))
                        {
                            if (pauseShield.BlockAdultWebsites)
                            {
                                foreach (var pattern in GlobalData.adultWebsites)
                                {
                                    // Each pattern is lowercased, but the URL is compared exactly
                                    // as the page sent it.
                                    if (message.Url.Contains(pattern.ToLower()))
                                    {
                                        // The adult-site reply always carries zeros for the open
                                        // counters and is always marked blocked. When the stored
                                        // option value is 99999, the group's custom value is used
                                        // instead; the custom unlock time is multiplied by 60, so
                                        // "15" becomes 900.
                                        var data = new Dictionary<string, string>{
                                            { "activePause", "true" },
                                            { "name", message.Url},
                                            { "message", pauseShield.PauseMessageIndex == 0 ? pauseShield.CustomPauseMessage :  GlobalData.PauseShieldMessage[pauseShield.PauseMessageIndex]},
                                            { "todaysOpens", "0" },
                                            { "dailyOpenGoal", "0" },
                                            { "patternURL", pattern.ToLower() },
                                            { "pauseTimeSeconds", GlobalData.PauseTimes[pauseShield.PauseTimeIndex] == 99999 ? pauseShield.CustomPauseTime : GlobalData.PauseTimes[pauseShield.PauseTimeIndex].ToString() },
                                            { "unlockTimeSeconds", GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex] == 99999 ? (int.Parse(pauseShield.CustomUnlockTime)*60).ToString() : GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex].ToString() }
                                        };

                                        data.Add("blocked", "true");

                                        AppLogger.LogInfo("Payload BlockAdultWebsites: " + JsonConvert.SerializeObject(data));
                                        return JsonConvert.SerializeObject(data);
                                    }
                                }
                            }
                            // For a whitelist group, every site not on its list is paused. A
                            // whitelist group with a non-empty list always returns here, so later
                            // groups are never checked for that URL.
                            if (pauseShield.WhiteListed)
                            {
                                // An empty whitelist is skipped rather than pausing every site.
                                if (pauseShield.BlockedSiteInfo.Count <= 0)
                                {
                                    continue;
                                }

                                string url = message.Url;
                                string domain = App.ExtractDomain(message.Url);


                                // The open check starts from the domain's unlock state, then ORs
                                // in every whitelist match. "x.com" must equal the domain exactly,
                                // because a plain substring test would also match "netflix.com".
                                bool value = IsIdUnlocked(domain);
                                foreach (var allowed in pauseShield.BlockedSiteInfo)
                                {
                                    // A host on the whitelist is never paused, as in App.IsURLInBlockedList.
                                    value |= allowed.ToLower() == "x.com" ? domain == "x.com" : domain.Contains(allowed.ToLower());
                                }

                                // The reply for an unlocked or whitelisted site carries only
                                // isAccessible and no pause settings.
                                if (value)
                                {
                                    return JsonConvert.SerializeObject(new { isAccessible = value });
                                }

                                // Opens are counted by domain here, which matches the id that
                                // unlockPressed registers for whitelist groups.
                                int todayOpens = GlobalData._opens.GetAppOpenCount(domain);

                                int dailyGoal = GlobalData.openGoalsList[pauseShield.DailyOpenGoalIndex].Value;

                                // Unlike the adult-site reply, this one has no "blocked" key
                                // unless the test below adds it.
                                var data2 = new Dictionary<string, string> {
                                    { "activePause", "true" },
                                    { "name", url},
                                    { "message", pauseShield.PauseMessageIndex == 0 ? pauseShield.CustomPauseMessage :  GlobalData.PauseShieldMessage[pauseShield.PauseMessageIndex]},
                                    { "todaysOpens", todayOpens.ToString() },
                                    { "patternURL", "*off-whitelist*" },
                                    { "dailyOpenGoal", (dailyGoal == 99999) ? pauseShield.CustomDailyOpensGoal : dailyGoal.ToString() },
                                     { "pauseTimeSeconds", GlobalData.PauseTimes[pauseShield.PauseTimeIndex] == 99999 ? pauseShield.CustomPauseTime : GlobalData.PauseTimes[pauseShield.PauseTimeIndex].ToString() },
                                            { "unlockTimeSeconds", GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex] == 99999 ? (int.Parse(pauseShield.CustomUnlockTime)*60).ToString() : GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex].ToString() }
                                };

                                // Blocked when the first interval of the first schedule bucket is
                                // set to always block, or when the group blocks after its goal and
                                // today's opens have reached it. With a goal of 5, four opens
                                // leave the key out and five add it.
                                if ((pauseShield.ScheduleBucket[0].Intervals[0].AlwaysBlock || (pauseShield.AfterDailyOpenGoal && todayOpens >= (dailyGoal == 99999 ? int.Parse(pauseShield.CustomDailyOpensGoal) : dailyGoal))))
                                {
                                    data2.Add("blocked", "true");
                                }

                                AppLogger.LogInfo("Payload WhiteListed: " + JsonConvert.SerializeObject(data2));
                                // Sends the same fields as the reply to analytics, with "blocked"
                                // written out explicitly as "true" or "false".
                                App.openPanel.Track("websiteBlocked", new Dictionary<string, object>{
                                { "activePause", "true" },
                                { "name", url},
                                { "message", pauseShield.PauseMessageIndex == 0 ? pauseShield.CustomPauseMessage :  GlobalData.PauseShieldMessage[pauseShield.PauseMessageIndex]},
                                { "todaysOpens", todayOpens.ToString() },
                                { "patternURL", "*off-whitelist*" },
                                { "dailyOpenGoal", (dailyGoal == 99999) ? pauseShield.CustomDailyOpensGoal : dailyGoal.ToString() },
                                { "blocked", (data2.ContainsKey("blocked") ?  "true" : "false") },
                                { "pauseTimeSeconds", GlobalData.PauseTimes[pauseShield.PauseTimeIndex] == 99999 ? pauseShield.CustomPauseTime : GlobalData.PauseTimes[pauseShield.PauseTimeIndex].ToString() },
                                            { "unlockTimeSeconds", GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex] == 99999 ? (int.Parse(pauseShield.CustomUnlockTime)*60).ToString() : GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex].ToString() }
                            });

                                return JsonConvert.SerializeObject(data2);
                            }

                            // Only groups that are not whitelists get here, because the whitelist
                            // branch either continues or returns. Each entry is tested against the
                            // full URL, except "x.com", which must equal the extracted domain.
                            foreach (var restriction in pauseShield.BlockedSiteInfo)
                            {
                                string domain = App.ExtractDomain(message.Url);
                                bool foundMatch = false;

                                if (restriction.ToLower() == "x.com")
                                {
                                    foundMatch = (domain == "x.com");
                                }
                                else
                                {
                                    foundMatch = message.Url.Contains(restriction.ToLower());
                                }


                                if (foundMatch)
                                {
                                    // Blocklist unlocks and open counts use the lowercased entry
                                    // as their id, so every URL that matches the same entry shares
                                    // one unlock window and one counter.
                                    bool value = IsIdUnlocked(restriction.ToLower());

                                    if (value)
                                    {
                                        return JsonConvert.SerializeObject(new { isAccessible = value });
                                    }
                                    int todayOpens = GlobalData._opens.GetAppOpenCount(restriction.ToLower());

                                    int dailyGoal = GlobalData.openGoalsList[pauseShield.DailyOpenGoalIndex].Value;

                                    var data = new Dictionary<string, string>
                                    {
                                        { "activePause", "true" },
                                        { "name", restriction},
                                        { "message", pauseShield.PauseMessageIndex == 0 ? pauseShield.CustomPauseMessage :  GlobalData.PauseShieldMessage[pauseShield.PauseMessageIndex]},
                                        { "todaysOpens", todayOpens.ToString() },
                                        { "dailyOpenGoal",  (dailyGoal == 99999) ? pauseShield.CustomDailyOpensGoal : dailyGoal.ToString() },
                                        { "patternURL", restriction.ToLower() },
                                         { "pauseTimeSeconds", GlobalData.PauseTimes[pauseShield.PauseTimeIndex] == 99999 ? pauseShield.CustomPauseTime : GlobalData.PauseTimes[pauseShield.PauseTimeIndex].ToString() },
                                            { "unlockTimeSeconds", GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex] == 99999 ? (int.Parse(pauseShield.CustomUnlockTime)*60).ToString() : GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex].ToString() }
                                    };

                                    // Uses the same blocking test as the whitelist branch, applied
                                    // to the entry's own open count.
                                    if ((pauseShield.ScheduleBucket[0].Intervals[0].AlwaysBlock || (pauseShield.AfterDailyOpenGoal && todayOpens >= (dailyGoal == 99999 ? int.Parse(pauseShield.CustomDailyOpensGoal) : dailyGoal))))
                                    {
                                        data.Add("blocked", "true");
                                    }

                                    AppLogger.LogInfo("Payload Restricted: " + JsonConvert.SerializeObject(data));
                                    // Mirrors the reply to analytics with an explicit true or
                                    // false value for "blocked".
                                    App.openPanel.Track("websiteBlocked", new Dictionary<string, object>{
                                        { "activePause", "true" },
                                        { "name", restriction},
                                        { "message", pauseShield.PauseMessageIndex == 0 ? pauseShield.CustomPauseMessage :  GlobalData.PauseShieldMessage[pauseShield.PauseMessageIndex]},
                                        { "todaysOpens", todayOpens.ToString() },
                                        { "patternURL", restriction.ToLower() },
                                        { "blocked", (data.ContainsKey("blocked") ?  "true" : "false") },
                                         { "dailyOpenGoal",  (dailyGoal == 99999) ? pauseShield.CustomDailyOpensGoal : dailyGoal.ToString() },
                                         { "pauseTimeSeconds", GlobalData.PauseTimes[pauseShield.PauseTimeIndex] == 99999 ? pauseShield.CustomPauseTime : GlobalData.PauseTimes[pauseShield.PauseTimeIndex].ToString() },
                                            { "unlockTimeSeconds", GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex] == 99999 ? (int.Parse(pauseShield.CustomUnlockTime)*60).ToString() : GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex].ToString() }
                                    });
                                    return JsonConvert.SerializeObject(data);
                                }

                            }
                        }
                    }
                }
                else if (message.Type == "unlockPressed")
                {
                    AppLogger.LogInfo($"unlockPressed, websiteUnlocked - {message.Url}");
                    string domain = App.ExtractDomain(message.Url);
                    // Gets the unlock length and the id to store from the first enabled group that
                    // covers the domain. The id is empty when no group covers it.
                    var (unlockSeconds, idToUnlock) = GetSecondsToUnlock(domain);

                    double currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // A site that no enabled group pauses is open as it is; nothing is unlocked or
                    // counted for it.
                    if (idToUnlock.Length > 0)
                    {
                        // The window runs from now for unlockSeconds. For example, an unlock at
                        // 1000 for 900 seconds is open until 1900. A later unlock with the same id
                        // replaces the earlier window.
                        unlocksById[idToUnlock] = (currentTimestamp, currentTimestamp + unlockSeconds);

                        // Each unlock counts as one open toward the daily goal. That count is what
                        // later getConfig calls compare with the goal.
                        GlobalData._opens.RegisterAppOpen(idToUnlock.ToLower());

                        AppAllowanceService.AllowAppTemporarily(IntPtr.Zero, idToUnlock, unlockSeconds, isWebsite: true);
                    }

                    // Analytics are sent and isAccessible true is returned even when nothing was
                    // unlocked.
                    App.openPanel.Track("websiteUnlocked", new Dictionary<string, object>{
                     {"url", domain }
                    });

                    AppLogger.LogInfo($"unlocksById[message.Url] added - {idToUnlock} / {currentTimestamp} / {currentTimestamp + unlockSeconds}");

                    return "{\"isAccessible\": true}";

                }
                else if (message.Type == "checkUnlocked")
                {
                    AppLogger.LogInfo($"🔍HandleWebSocketMessage checkUnlocked received for URL: {message.Url}");

                    // The URL text from the page is used directly as the key. It only matches if
                    // the page sends the same domain or lowercased entry that unlockPressed
                    // stored.
                    bool value = IsIdUnlocked(message.Url);

                    return JsonConvert.SerializeObject(new { isAccessible = value });
                }
                else if (message.Type == "logEvent")
                {
                    // Copies the string pairs into an object-valued dictionary, because that is
                    // the type Track takes. When a key repeats, the later value wins.
                    var data = new Dictionary<string, object>();

                    if (message.EventData != null)
                    {
                        foreach (var item in message.EventData)
                        {
                            data[item.Key] = item.Value;
                        }
                    }

                    // Events without a name are dropped. Either way the handler falls through and
                    // gets the "unknown request" reply.
                    if (!string.IsNullOrEmpty(message.Event))
                    {
                        App.openPanel.Track(message.Event, data);
                    }
                }
                return "{\"status\": \"unknown request\"}"; // Default response for unhandled messages
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"🔍HandleWebSocketMessage ❌ Error decoding JSON: {ex.Message}");
                return "{\"status\": \"error\", \"message\": \"Failed to process request\"}";
            }
        }

        /// <summary>
        /// Follows the same group order as getConfig so that the unlock matches the pause the page
        /// was shown. It returns the unlock length in seconds together with the id to store, or (0,
        /// "") when no enabled group covers the domain.
        /// </summary>
        private (int seconds, string pattern) GetSecondsToUnlock(string sURL)
        {
            foreach (var pauseShield in GlobalData.PauseShieldInstances)
            {
                if (GlobalData.IsEnabled(pauseShield))
                {
                    if (pauseShield.WhiteListed)
                    {
                        if (pauseShield.BlockedSiteInfo.Count <= 0)
                        {
                            continue;
                        }

                        // When the stored option value is 99999, the custom time is used and
                        // multiplied by 60; otherwise the table value is used as is.
                        int seconds = GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex] == 99999 ? int.Parse(pauseShield.CustomUnlockTime)*60 : GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex];

                        // A whitelist group returns the domain itself as the id, matching what
                        // getConfig checks with IsIdUnlocked. This happens even when the domain is
                        // on the whitelist.
                        return (seconds, sURL);
                    }
                    else
                    {
                        foreach (var restriction in pauseShield.BlockedSiteInfo)
                        {
                            bool foundMatch = false;

                            if (restriction.ToLower() == "x.com")
                            {
                                foundMatch = (sURL == "x.com");
                            }
                            else
                            {
                                // The test here is against the extracted domain, while getConfig
                                // tests the full URL.
                                foundMatch = sURL.Contains(restriction.ToLower());
                            }

                            if (foundMatch)
                            {

                                int seconds = GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex] == 99999 ? int.Parse(pauseShield.CustomUnlockTime) * 60 : GlobalData.UnlockTimesSeconds[pauseShield.UnlockTimeIndex];

                                // The lowercased entry is the id, the same key getConfig reads for
                                // blocklist groups.
                                return (seconds, restriction.ToLower());
                            }
                        }
                    }
                }
            }

            return (0, "");
        }


        // Method to stop the listener
        public void StopServer()
        {
            // The flag is cleared before Stop. That way the exception Stop causes in the waiting
            // GetContextAsync matches the filter in StartServer and ends the loop.
            _isRunning = false;
            // Does nothing if StartServer never created a listener.
            _listener?.Stop();
            AppLogger.LogInfo("🛑 WebSocket server stopped.");
        }
    }

    /// <summary>
    /// Shape of every JSON message from the page. Type selects the handler; Url is used by the
    /// three site requests, and Event with EventData by "logEvent".
    /// </summary>
    public class WebsocketMessage
    {
        public string Type { get; set; }
        public string Url { get; set; }

        public string Event { get; set; }
        public Dictionary<string, string> EventData { get; set; }
    }

    /// <summary>
    /// Carries a URL, set once in the constructor and read-only afterwards.
    /// </summary>
    public class WebsiteUnlockedEventArgs : EventArgs
    {
        public string Url { get; }

        public WebsiteUnlockedEventArgs(string url)
        {
            Url = url;
        }
    }
}
