/*
 * Stand-in for steamcommunity.com: the sign-in page approves the data file's account at once and
 * goes on to the account's profile page, which carries g_steamID; the games page lists the
 * account's games as the rgGames array, and with xml=1 as a text/xml games list that holds only an
 * error element when the data file marks the profile private.
 */
using System.Security;
using System.Text.Json.Nodes;

namespace StandIn
{
    public static class Steam
    {
        private const string HOST = "steamcommunity.com";

        public static void Map(WebApplication app, Store store)
        {
            JsonNode Account() => store.Data["steam"];

            app.MapGet("/login/home/", () =>
            {
                var steamId = (string)Account()?["steamId"];
                return string.IsNullOrEmpty(steamId)
                    ? Results.Content("<html><head><script>g_steamID = false;</script></head><body>Sign in to Steam</body></html>", "text/html")
                    : Results.Redirect($"https://{HOST}/profiles/{steamId}/");
            }).RequireHost(HOST);

            app.MapGet("/profiles/{id}/", (string id) => id != (string)Account()?["steamId"]
                ? Results.NotFound()
                : Results.Content($"<html><head><script>g_steamID = \"{id}\";</script></head><body>{SecurityElement.Escape((string)Account()["personaName"])}</body></html>", "text/html"))
                .RequireHost(HOST);

            app.MapGet("/profiles/{id}/games", (string id, string xml) =>
            {
                var account = Account();
                if (id != (string)account?["steamId"])
                {
                    return Results.NotFound();
                }

                var games = account["games"]?.AsArray() ?? new JsonArray();
                if (xml == "1")
                {
                    var body = (bool?)account["private"] == true
                        ? "<error><![CDATA[This profile is private.]]></error>"
                        : $"<steamID64>{id}</steamID64><games>{string.Concat(games.Select(g => $"<game><appID>{(long)g["appid"]}</appID><name><![CDATA[{(string)g["name"]}]]></name></game>"))}</games>";
                    return Results.Content($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><gamesList>{body}</gamesList>", "text/xml");
                }

                return Results.Content($"<html><head><script>var rgGames = {games.ToJsonString()};\nvar rgChangingGames = [];</script></head><body></body></html>", "text/html");
            }).RequireHost(HOST);
        }
    }
}
