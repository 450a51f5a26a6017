/*
 * Stand-in for the telemetry service (telemetry.example) and the ranking service
 * (ranking-service.example): events are stored as they come, devices register with the proof of
 * work that GameRankProvider computes, and the top-games lists are counted from the stored
 * ArenaLaunchGame events.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn
{
    public static class Metrics
    {
        private const string TELEMETRY = "telemetry.example";
        private const string RANKING = "ranking-service.example";
        private const string SHARED_KEY = "<UPE_SHARED_KEY>";
        private const string AGENT_ID = "<UPE_AGENT_ID>";

        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/PCJson", async (HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                JsonNode metrics;
                try
                {
                    metrics = body.StartsWith("json=") ? JsonNode.Parse(body[5..]) : null;
                }
                catch (System.Text.Json.JsonException)
                {
                    metrics = null;
                }

                if (metrics?["events"] is not JsonArray)
                {
                    return Results.BadRequest();
                }

                store.Log("telemetry.jsonl", metrics.ToJsonString());
                return Results.Ok();
            }).RequireHost(TELEMETRY);

            app.MapPost("/upe/auth/registerDevice", async (HttpRequest request) =>
            {
                var body = await Store.JsonBody(request);
                var registration = body?["registration"];
                var identity = body?["identity"];
                if (registration == null || identity == null || (string)identity["clientAgentId"] != AGENT_ID)
                {
                    return Results.BadRequest();
                }

                var user = (string)identity["anonUserId"];
                var device = (string)identity["anonDeviceId"];
                var apiKey = (string)registration["ApiKey"];
                var prefix = Encoding.UTF8.GetBytes(SHARED_KEY + (string)registration["timeStamp"] + user + device + AGENT_ID);
                byte[] cnonce;
                try
                {
                    cnonce = Convert.FromHexString((string)registration["cnonce"] ?? "");
                }
                catch (FormatException)
                {
                    return Results.BadRequest();
                }

                var hash = SHA512.HashData(prefix.Concat(cnonce).ToArray());
                if (hash[0] != 0 || hash[1] != 0 || (hash[2] & 0xC0) != 0 || !string.Equals(Convert.ToHexString(hash), apiKey, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.StatusCode(403);
                }

                store.Log("devices.jsonl", new JsonObject { ["apiKey"] = apiKey, ["user"] = user, ["device"] = device }.ToJsonString());
                return Results.Ok();
            }).RequireHost(RANKING);

            app.MapPost("/upe/nordadex/api/v1/topLaunchedGames", (HttpRequest request, int listSize) => TopGames(store, request, listSize, null)).RequireHost(RANKING);
            app.MapPost("/upe/nordadex/api/v1/topLaunchedGamesByRegion", (HttpRequest request, int listSize, string region) => TopGames(store, request, listSize, region)).RequireHost(RANKING);
        }

        private static async Task<IResult> TopGames(Store store, HttpRequest request, int listSize, string region)
        {
            var apiKey = (string)(await Store.JsonBody(request))?["identity"]?["APIKey"];
            if (string.IsNullOrEmpty(apiKey) || !store.Lines("devices.jsonl").Any(line => (string)JsonNode.Parse(line)["apiKey"] == apiKey))
            {
                return Results.Unauthorized();
            }

            var groups = store.Data["regionGroups"];
            var launches = store.Lines("telemetry.jsonl").Select(line => JsonNode.Parse(line))
                .Where(metrics => region == null || (string)groups?[(string)metrics["device_info"]?["d_geo"] ?? ""] == region)
                .SelectMany(metrics => metrics["events"].AsArray())
                .Where(e => (string)e["e_name"] == "ArenaLaunchGame" && !string.IsNullOrEmpty((string)e["e_data"]?["GameName"]))
                .ToList();

            var ranked = launches.GroupBy(e => (string)e["e_data"]["GameName"])
                .OrderByDescending(game => game.Count()).ThenBy(game => game.Key, StringComparer.Ordinal)
                .Take(listSize)
                .Select((game, index) => new JsonObject
                {
                    ["rankPosition"] = index + 1,
                    ["appName"] = game.Key,
                    ["launchesCount"] = game.Count(),
                    ["beginDate"] = game.Select(e => (string)e["e_time"]).Min(StringComparer.Ordinal),
                    ["endDate"] = game.Select(e => (string)e["e_time"]).Max(StringComparer.Ordinal),
                    ["regionKey"] = region ?? "GLOBAL",
                    ["region"] = region ?? "GLOBAL",
                    ["libraries"] = new JsonArray(game
                        .Select(e => ((string)e["e_data"]["LibraryName"] ?? "", (string)e["e_data"]["GameIdInLibrary"] ?? ""))
                        .Distinct()
                        .Select(library => (JsonNode)new JsonObject { ["gameId"] = library.Item2, ["libraryName"] = library.Item1 })
                        .ToArray()),
                });

            return Results.Json(new JsonObject { ["code"] = 0, ["msg"] = "success", ["data"] = new JsonArray(ranked.ToArray<JsonNode>()) });
        }
    }
}
