// Stand-in for the game's web service (OnlineService.BaseUrl), which cannot be had. Written from OnlineService's calls:
// guest accounts by device id and secret, bearer tokens, three character slots with revisions, the mailbox,
// announcements, the version policy and bans. Accounts and slots live in memory; the policy, announcements, mail and
// bans come from the JSON file given with --config, read again on every request (see server-config.example.json).
// Run: dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:5080 --config FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    /// <summary>Builds and runs the server; tests may call Build and start the app themselves.</summary>
    public static class Server
    {
        class Account { public string Id, DeviceId, Secret; public readonly HashSet<string> Claimed = new(); public readonly Slot[] Slots = { new(), new(), new() }; }
        /// <summary>SaveJson null means no copy (never uploaded or deleted); Revision keeps counting across deletes.</summary>
        class Slot { public int Revision, Level; public string SaveJson, Name; }
        public record GuestLogin(string deviceId, string deviceSecret, string platform, string clientVersion);
        public record SaveUpload(int baseRevision, string saveJson, List<string> claimedMail);

        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            string configFile = builder.Configuration["config"];
            var app = builder.Build();
            app.Use(async (ctx, next) => { await next(); Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}"); });
            var gate = new object();
            var byDevice = new Dictionary<string, Account>();
            var tokens = new Dictionary<string, Account>();

            JsonNode Config()
            {
                try { return configFile != null ? JsonNode.Parse(File.ReadAllText(configFile)) ?? new JsonObject() : new JsonObject(); }
                catch (Exception e) { Console.Error.WriteLine("config " + configFile + ": " + e.Message); return new JsonObject(); }
            }
            List<JsonNode> List(string key) => (Config()[key] as JsonArray)?.ToList() ?? new List<JsonNode>();
            IResult Error(int status, object body) => Results.Json(body, statusCode: status);
            // A ban names a device id or an account id: {"id", "reason", "until" (ISO time)}.
            IResult Banned(Account a)
            {
                var ban = List("bans").Find(b => (string)b["id"] == a.DeviceId || (string)b["id"] == a.Id);
                return ban == null ? null : Error(403, new { error = "banned", reason = (string)ban["reason"], until = (string)ban["until"] });
            }
            IResult Auth(HttpRequest r, Func<Account, IResult> then)
            {
                string h = r.Headers.Authorization;
                lock (gate)
                {
                    if (h == null || !h.StartsWith("Bearer ") || !tokens.TryGetValue(h.Substring(7), out var a)) return Error(401, new { error = "unauthorized" });
                    return Banned(a) ?? then(a);
                }
            }
            string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

            app.MapGet("/api/version", (string platform, string version) =>
            {
                var c = Config();
                string latest = (string)c["latestVersion"] ?? version, min = (string)c["minVersion"] ?? "";
                return Results.Json(new
                {
                    latestVersion = latest, minVersion = min, downloadUrl = (string)c["downloadUrl"] ?? "", notes = (string)c["notes"] ?? "",
                    maintenance = (bool?)c["maintenance"] ?? false, maintenanceMessage = (string)c["maintenanceMessage"] ?? "",
                    mustUpdate = min.Length > 0 && Compare(version, min) < 0, updateAvailable = Compare(version, latest) < 0
                });
            });

            app.MapPost("/api/auth/guest", (GuestLogin b) =>
            {
                if (string.IsNullOrEmpty(b.deviceId) || string.IsNullOrEmpty(b.deviceSecret)) return Error(400, new { error = "deviceId and deviceSecret needed" });
                lock (gate)
                {
                    bool isNew = !byDevice.TryGetValue(b.deviceId, out var a);
                    if (isNew) byDevice[b.deviceId] = a = new Account { Id = "acc_" + Hex(6), DeviceId = b.deviceId, Secret = b.deviceSecret };
                    else if (a.Secret != b.deviceSecret) return Error(401, new { error = "device secret mismatch" });
                    var ban = Banned(a);
                    if (ban != null) return ban;
                    string token = Hex(24);
                    tokens[token] = a;
                    return Results.Json(new { accountId = a.Id, token, isNew });
                }
            });

            app.MapGet("/api/characters", (HttpRequest r) => Auth(r, a => Results.Json(Enumerable.Range(0, 3).Where(i => a.Slots[i].SaveJson != null)
                .Select(i => new { slot = i, revision = a.Slots[i].Revision, name = a.Slots[i].Name, level = a.Slots[i].Level }))));

            app.MapGet("/api/characters/{slot:int}", (int slot, HttpRequest r) => Auth(r, a =>
                slot < 0 || slot > 2 || a.Slots[slot].SaveJson == null ? Error(404, new { error = "no such character" })
                    : Results.Json(new { slot, revision = a.Slots[slot].Revision, saveJson = a.Slots[slot].SaveJson })));

            // A stale baseRevision against a stored copy answers 409 with that copy; claimed mail ids count once accepted.
            app.MapPut("/api/characters/{slot:int}", (int slot, SaveUpload b, HttpRequest r) => Auth(r, a =>
            {
                if (slot < 0 || slot > 2) return Error(404, new { error = "no such slot" });
                JsonObject save;
                try { save = JsonNode.Parse(b.saveJson ?? "") as JsonObject; } catch (Exception) { save = null; }
                if (save == null) return Error(422, new { error = "saveJson is not a save" });
                var s = a.Slots[slot];
                if (s.SaveJson != null && b.baseRevision != s.Revision)
                    return Error(409, new { error = "conflict", serverRevision = s.Revision, saveJson = s.SaveJson });
                s.Revision++;
                s.SaveJson = b.saveJson;
                s.Name = (string)save["profile"]?["name"] ?? "";
                s.Level = (int?)save["level"] ?? 1;
                if (b.claimedMail != null) a.Claimed.UnionWith(b.claimedMail);
                return Results.Json(new { slot, revision = s.Revision });
            }));

            app.MapDelete("/api/characters/{slot:int}", (int slot, HttpRequest r) => Auth(r, a =>
            {
                if (slot < 0 || slot > 2 || a.Slots[slot].SaveJson == null) return Error(404, new { error = "no such character" });
                a.Slots[slot].SaveJson = null;
                return Results.NoContent();
            }));

            app.MapGet("/api/announcements", () => Results.Json(List("announcements")));

            // Every mail of the config, until its id came back in an accepted upload's claimedMail.
            app.MapGet("/api/mail", (HttpRequest r) => Auth(r, a => Results.Json(List("mail").Where(m => !a.Claimed.Contains((string)m["id"])).ToList())));

            app.MapDelete("/api/me", (HttpRequest r) => Auth(r, a =>
            {
                byDevice.Remove(a.DeviceId);
                foreach (var t in tokens.Where(p => p.Value == a).Select(p => p.Key).ToList()) tokens.Remove(t);
                return Results.NoContent();
            }));
            return app;
        }

        /// <summary>Dotted versions compare by number (1.10 above 1.9); anything else as plain text.</summary>
        static int Compare(string a, string b) =>
            Version.TryParse(a, out var x) && Version.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a ?? "", b ?? "");
    }
}
