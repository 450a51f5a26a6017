/*
 * Stand-in for Microsoft account sign-in (login.live.com) and the Xbox Live services the Xbox
 * plug-in calls: user and XSTS token exchange (an XSTS token lasts the data file's
 * authorizationSeconds), title history and title details (titlehub), the Game Pass inbox notice,
 * the Game Pass product list (catalog.gamepass.com) and product details
 * (displaycatalog.mp.microsoft.com). Everything comes from the "xbox" part of the data file: the
 * account, its title history and Game Pass, and the catalog of titles.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn
{
    public static class Xbox
    {
        private const string LIVE = "login.live.com";
        private const string DESKTOP = "https://login.live.com/oauth20_desktop.srf";

        public static void Map(WebApplication app, Store store)
        {
            JsonNode Xbox() => store.Data["xbox"];
            // The user hash here is the first 16 hex digits, in lower case, of the SHA-256 of the
            // account name, so one account always maps to the same uhs. Xbox Live instead issues
            // uhs as an opaque value that a client cannot work out for itself.
            string Uhs(string account) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)))[..16].ToLowerInvariant();
            IEnumerable<JsonNode> Catalog() => Xbox()?["catalog"]?.AsArray() ?? new JsonArray();

            app.MapGet("/oauth20_authorize.srf", (string response_type, string redirect_uri, string client_id) =>
            {
                var account = (string)Xbox()?["account"];
                // With no account in the data file, this stub redirects straight to the desktop
                // page with access_denied. login.live.com would show its sign-in page instead.
                if (string.IsNullOrEmpty(account) || response_type != "code" || redirect_uri != DESKTOP || string.IsNullOrEmpty(client_id))
                {
                    return Results.Redirect($"{DESKTOP}?error=access_denied&error_description=The+user+has+denied+access");
                }

                return Results.Redirect($"{DESKTOP}?code={store.Issue("live-code", account)}&lc=1033");
            }).RequireHost(LIVE);

            // The desktop redirect page here is always an empty HTML body, whatever query it
            // carries.
            app.MapGet("/oauth20_desktop.srf", () => Results.Content("<html><body></body></html>", "text/html")).RequireHost(LIVE);
            app.MapGet("/login.srf", () => Results.Content("<html><body>Sign in to your Microsoft account</body></html>", "text/html")).RequireHost(LIVE);
            app.MapGet("/logout.srf", (string ru) => Results.Redirect(string.IsNullOrEmpty(ru) ? "https://login.live.com/login.srf" : ru)).RequireHost(LIVE);

            app.MapPost("/oauth20_token.srf", async (HttpRequest request) =>
            {
                var form = await Store.FormBody(request);
                form.TryGetValue("grant_type", out var grant);
                var account = grant switch
                {
                    "authorization_code" => form.GetValueOrDefault("redirect_uri") == DESKTOP ? store.Redeem("live-code", form.GetValueOrDefault("code"), true) : null,
                    "refresh_token" => store.Redeem("live-refresh", form.GetValueOrDefault("refresh_token"), true),
                    _ => null
                };

                if (account == null)
                {
                    return Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The provided value for the input parameter is not valid." }, statusCode: 400);
                }

                return Results.Json(new JsonObject
                {
                    ["token_type"] = "bearer",
                    ["expires_in"] = 3600,
                    ["scope"] = "XboxLive.signin XboxLive.offline_access",
                    ["access_token"] = store.Issue("live-access", account),
                    ["refresh_token"] = store.Issue("live-refresh", account),
                });
            }).RequireHost(LIVE);

            app.MapPost("/user/authenticate", async (HttpRequest request) =>
            {
                var ticket = (string)(await Store.JsonBody(request))?["Properties"]?["RpsTicket"] ?? "";
                var account = store.Redeem("live-access", ticket.StartsWith("d=") ? ticket[2..].TrimStart('#') : ticket, false);
                return account == null
                    ? Results.Unauthorized()
                    : Results.Json(new JsonObject
                    {
                        ["Token"] = store.Issue("xbl-user", account),
                        ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(new JsonObject { ["uhs"] = Uhs(account) }) }
                    });
            }).RequireHost("user.auth.xboxlive.com");

            app.MapPost("/xsts/authorize", async (HttpRequest request) =>
            {
                var body = await Store.JsonBody(request);
                var account = store.Redeem("xbl-user", (string)body?["Properties"]?["UserTokens"]?[0], false);
                var notAfter = DateTime.UtcNow.AddSeconds((double)Xbox()["authorizationSeconds"]);
                return account == null || (string)body["RelyingParty"] != "http://xboxlive.com"
                    ? Results.Unauthorized()
                    : Results.Json(new JsonObject
                    {
                        ["Token"] = store.Issue("xsts", account, notAfter),
                        ["NotAfter"] = notAfter,
                        ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(new JsonObject { ["xid"] = (string)Xbox()["xuid"], ["uhs"] = Uhs(account) }) }
                    });
            }).RequireHost("xsts.auth.xboxlive.com");

            // The account behind an "XBL3.0 x=<uhs>;<token>" header, or null.
            string Authorized(HttpRequest request)
            {
                var header = request.Headers.Authorization.ToString();
                var parts = header.StartsWith("XBL3.0 x=") ? header[9..].Split(';', 2) : null;
                var account = parts?.Length == 2 ? store.Redeem("xsts", parts[1], false) : null;
                return account != null && Uhs(account) == parts[0] ? account : null;
            }

            JsonObject Title(JsonNode entry, JsonNode history)
            {
                var pfn = (string)entry["pfn"];
                var images = entry["images"]?.DeepClone() ?? new JsonArray(
                    new JsonObject { ["url"] = $"https://store-images.example/{pfn}/poster.png", ["type"] = "Poster" },
                    new JsonObject { ["url"] = $"https://store-images.example/{pfn}/screenshot.png", ["type"] = "Screenshot" });
                var title = new JsonObject
                {
                    ["pfn"] = pfn,
                    ["name"] = (string)entry["name"],
                    ["type"] = (string)entry["type"] ?? "Game",
                    ["devices"] = entry["devices"]?.DeepClone() ?? new JsonArray("PC"),
                    ["displayImage"] = $"https://store-images.example/{pfn}/hero.png",
                    ["images"] = images,
                    ["detail"] = new JsonObject
                    {
                        ["developerName"] = (string)entry["developer"],
                        ["releaseDate"] = (string)entry["releaseDate"],
                        ["genres"] = entry["genres"]?.DeepClone() ?? new JsonArray(),
                        ["availabilities"] = new JsonArray(new JsonObject { ["ProductId"] = (string)entry["productId"] })
                    }
                };
                if (history != null)
                {
                    title["titleHistory"] = new JsonObject { ["lastTimePlayed"] = (string)history["lastTimePlayed"] };
                }

                return title;
            }

            app.MapGet("/users/xuid({xuid})/titles/titlehistory/decoration/detail,image", (HttpRequest request, string xuid) =>
            {
                if (Authorized(request) == null || xuid != (string)Xbox()["xuid"])
                {
                    return Results.Unauthorized();
                }

                var history = Xbox()["history"]?.AsArray() ?? new JsonArray();
                var titles = history.Select(h => (Catalog().FirstOrDefault(c => (string)c["pfn"] == (string)h["pfn"]), h))
                    .Where(t => t.Item1 != null).Select(t => (JsonNode)Title(t.Item1, t.h));
                return Results.Json(new JsonObject { ["xuid"] = xuid, ["titles"] = new JsonArray(titles.ToArray()) });
            }).RequireHost("titlehub.xboxlive.com");

            app.MapPost("/titles/batch/decoration/detail,image", async (HttpRequest request) =>
            {
                if (Authorized(request) == null)
                {
                    return Results.Unauthorized();
                }

                var pfns = (await Store.JsonBody(request))?["pfns"]?.AsArray().Select(p => (string)p).ToList() ?? [];
                var titles = Catalog().Where(c => pfns.Contains((string)c["pfn"], StringComparer.OrdinalIgnoreCase)).Select(c => (JsonNode)Title(c, null));
                return Results.Json(new JsonObject { ["titles"] = new JsonArray(titles.ToArray()) });
            }).RequireHost("titlehub.xboxlive.com");

            app.MapGet("/users/{xuid}/inbox", (HttpRequest request, string xuid, string subscriptionCategory) =>
            {
                if (Authorized(request) == null)
                {
                    return Results.Unauthorized();
                }

                var items = new JsonArray();
                if ((bool?)Xbox()["gamePass"] == true && xuid == (string)Xbox()["xuid"] && subscriptionCategory == "Microsoft.Xbox.GamePass")
                {
                    items.Add(new JsonObject { ["SubscriptionCategory"] = "Microsoft.Xbox.GamePass", ["Title"] = "Your Game Pass membership is active" });
                }

                return Results.Json(new JsonObject { ["items"] = items });
            }).RequireHost("notificationinbox.xboxlive.com");

            app.MapGet("/sigls/v2", (string id, string market) =>
            {
                var list = new JsonArray(new JsonObject { ["siglId"] = id, ["title"] = "PC Game Pass", ["requiresShuffling"] = "False" });
                foreach (var productId in Xbox()?["gamePassProducts"]?.AsArray() ?? new JsonArray())
                {
                    list.Add(new JsonObject { ["id"] = (string)productId });
                }

                return Results.Json(list);
            }).RequireHost("catalog.gamepass.com");

            app.MapGet("/v7.0/products", (string bigIds) =>
            {
                var ids = (bigIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                var products = Catalog().Where(c => ids.Contains((string)c["productId"])).Select(c => (JsonNode)new JsonObject
                {
                    ["ProductId"] = (string)c["productId"],
                    ["LocalizedProperties"] = new JsonArray(new JsonObject
                    {
                        ["ProductTitle"] = (string)c["name"],
                        ["DeveloperName"] = (string)c["developer"],
                        ["Images"] = new JsonArray(
                            new JsonObject { ["Uri"] = $"//store-images.example/{(string)c["pfn"]}/superhero.png", ["ImagePurpose"] = "SuperHeroArt" },
                            new JsonObject { ["Uri"] = $"//store-images.example/{(string)c["pfn"]}/poster.png", ["ImagePurpose"] = "Poster" })
                    }),
                    ["Properties"] = new JsonObject
                    {
                        ["Category"] = (string)c["genres"]?[0],
                        ["Categories"] = c["genres"]?.DeepClone(),
                        ["PackageFamilyName"] = (string)c["pfn"]
                    }
                });
                return Results.Json(new JsonObject { ["Products"] = new JsonArray(products.ToArray()) });
            }).RequireHost("displaycatalog.mp.microsoft.com");
        }
    }
}
