/*
 * Runs the game against an in-process GameServer web app to check guest sign-in, slot upload,
 * adopting a newer server copy, gift mail and maintenance mode. The constructor gives every test a
 * new save folder, starts the server on a loopback port the OS picks and publishes its address
 * through ROS_SERVER_URL; Dispose clears the variable and stops the server. Game sessions run in
 * static methods handed by name to Fresh.Call along with the save folder. Meanwhile the test body
 * talks to the same server over HttpClient, using the device id and secret the game wrote to
 * playerprefs.json. Config rewrites server.json, the file passed to the server with --config.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using GameServer;
using Microsoft.AspNetCore.Builder;
using MMO;
using Xunit;

namespace MMO.Tests
{
    /// <summary>The game against the server stand-in, started on a free loopback port.</summary>
    public class OnlineTests : IDisposable
    {
        readonly WebApplication server;
        readonly string url, data;

        public OnlineTests()
        {
            data = Play.NewData();
            // Port 0 leaves the choice of a free port to the OS, so the real address can only be
            // read back from server.Urls once StartAsync has completed, which is why the start is
            // waited on first.
            server = Server.Build(new[] { "--urls", "http://127.0.0.1:0", "--config", Path.Combine(data, "server.json") });
            server.StartAsync().Wait();
            url = server.Urls.First();
            // A process-wide setting; Play.cs disables parallel test runs for the assembly, so two
            // instances never publish different addresses at the same time.
            Environment.SetEnvironmentVariable("ROS_SERVER_URL", url);
        }

        public void Dispose()
        {
            // The address is cleared before the server stops, so nothing started later picks up a
            // dead URL.
            Environment.SetEnvironmentVariable("ROS_SERVER_URL", null);
            server.StopAsync().Wait();
        }

        void Config(string json) => File.WriteAllText(Path.Combine(data, "server.json"), json);

        /// <summary>Signs in with the device of a save folder, as a second device would.</summary>
        static HttpClient Device(string url, string data)
        {
            // Reads the game's PlayerPrefs store as JSON and takes its string section, where the
            // device credentials sit under ros_device_id and ros_device_secret.
            var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "playerprefs.json")))["string"];
            var http = new HttpClient { BaseAddress = new Uri(url) };
            var login = new JsonObject { ["deviceId"] = (string)prefs["ros_device_id"], ["deviceSecret"] = (string)prefs["ros_device_secret"] };
            // Blocking .Result calls; the guest login reply must carry a token, which is then
            // attached to every later request as a Bearer header.
            var reply = http.PostAsync("/api/auth/guest", new StringContent(login.ToJsonString(), Encoding.UTF8, "application/json")).Result;
            string token = (string)JsonNode.Parse(reply.Content.ReadAsStringAsync().Result)["token"];
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return http;
        }

        static string Get(HttpClient http, string path) => http.GetAsync(path).Result.Content.ReadAsStringAsync().Result;

        static void CreateHero(string url, string data)
        {
            Play.Start(data);
            Play.Do("type Aras", "click Enter Realm");
            // Polls until the game has written its prefs file and uploaded a character named Aras;
            // && skips Device until the file exists, and each check signs in afresh.
            Assert.True(Play.Until(() => File.Exists(Path.Combine(data, "playerprefs.json")) && Get(Device(url, data), "/api/characters").Contains("Aras")));
            Play.Do("quit");
        }

        [Fact]
        public void SignsInAsGuestAndUploadsTheSlot()
        {
            Config("{}");
            Fresh.Call<OnlineTests>(nameof(CreateHero), url, data);
            var http = Device(url, data);
            Assert.Contains("\"name\":\"Aras\"", Get(http, "/api/characters"));
            Assert.Contains("Aras", Get(http, "/api/characters/0"));
        }

        [Fact]
        public void ANewerCopyFromAnotherDeviceIsAdopted()
        {
            Config("{}");
            Fresh.Call<OnlineTests>(nameof(CreateHero), url, data);
            var http = Device(url, data);
            // Fetches slot 0, sets gold to 777 inside its embedded save JSON and puts it back
            // against the revision just read, which makes the server copy newer than the game's
            // own.
            var slot = JsonNode.Parse(Get(http, "/api/characters/0"));
            var save = JsonNode.Parse((string)slot["saveJson"]);
            save["gold"] = 777;
            var put = new JsonObject { ["baseRevision"] = (int)slot["revision"], ["saveJson"] = save.ToJsonString() };
            Assert.True(http.PutAsync("/api/characters/0", new StringContent(put.ToJsonString(), Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            Fresh.Call<OnlineTests>(nameof(GoldBecomes), data, 777);
        }

        static void GoldBecomes(string data, int gold)
        {
            Play.Start(data);
            // The game's next upload meets a newer server copy (409) and plays on with that copy.
            GameManager.Instance.RequestSaveNow();
            Assert.True(Play.Until(() => PlayerController.Instance != null && PlayerController.Instance.Inventory.gold == gold, 60f));
        }

        [Fact]
        public void GiftMailLandsInTheBagOnce()
        {
            Config("{\"mail\":[{\"id\":\"gift-gold\",\"kind\":\"gold\",\"title\":\"Kese\",\"message\":\"\",\"slot\":-1,\"payload\":{\"amount\":250}}]}");
            Fresh.Call<OnlineTests>(nameof(ClaimGift), data);
            var http = Device(url, data);
            // Waits up to 20 seconds for the mail list to come back as an empty JSON array,
            // showing the claim reached the server; a second session then checks the gift is
            // neither offered nor paid again.
            Assert.True(SpinUntil(() => Get(http, "/api/mail") == "[]"));
            Fresh.Call<OnlineTests>(nameof(NoGiftAgain), data);
        }

        static void ClaimGift(string data)
        {
            Play.Start(data);
            Play.Do("type Aras", "click Enter Realm");
            // Allows 60 wall seconds for the gift prompt, since it depends on web replies.
            Assert.True(Play.Until(() => Play.Screen().Contains("HEDİYEN VAR"), 60f));
            Play.Do("click Al", "wait 1");
            Assert.Equal(GameManager.StarterGold + 250, PlayerController.Instance.Inventory.gold);
            // A condition that never holds makes Until simply play on for 3 wall seconds, giving
            // the claim time to reach the server before quitting.
            Play.Until(() => false, 3f);
            Play.Do("quit");
        }

        static void NoGiftAgain(string data)
        {
            Play.Start(data);
            // Plays 15 wall seconds before checking that no gift prompt appeared and gold is still
            // starter gold plus 250.
            Play.Until(() => false, 15f);
            Assert.DoesNotContain("HEDİYEN VAR", Play.Screen());
            Assert.Equal(GameManager.StarterGold + 250, PlayerController.Instance.Inventory.gold);
        }

        [Fact]
        public void MaintenanceHoldsTheGameAtItsPrompt()
        {
            Config("{\"maintenance\":true,\"maintenanceMessage\":\"Sunucular bakımda.\"}");
            Fresh.Call<OnlineTests>(nameof(MaintenancePrompt), data);
        }

        static void MaintenancePrompt(string data)
        {
            Play.Start(data);
            Assert.True(Play.Until(() => Play.Screen().Contains("BAKIM ÇALIŞMASI")));
            Assert.Contains("Sunucular bakımda.", Play.Screen());
            // While the maintenance prompt is up, neither character creation nor play may have
            // begun.
            Assert.False(GameManager.Instance.InCreation || GameManager.Instance.Playing);
        }

        /// <summary>
        /// SpinWait.SpinUntil with a 20000 ms limit; it spins on the test thread without stepping
        /// the game, so it only fits checks that depend on the server alone.
        /// </summary>
        static bool SpinUntil(Func<bool> done) => System.Threading.SpinWait.SpinUntil(done, 20000);
    }
}
