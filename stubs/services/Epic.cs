/*
 * Stand-in for the Epic services the Epic plug-in calls, following their public endpoints and
 * formats: the sign-in page (approves the data file's account and keeps a session cookie), the
 * redirect page with the authorization code, the account service's OAuth token endpoint
 * (authorization_code and refresh_token grants; unknown or used codes and tokens are refused), the
 * library service's items and play time, the store's GraphQL catalog search and the store content
 * product pages. Everything comes from the "epic" part of the data file.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn
{
    public static class Epic
    {
        private const string SESSION_COOKIE = "EPIC_SESSION";

        public static void Map(WebApplication app, Store store)
        {
            JsonNode Epic() => store.Data["epic"];
            IEnumerable<JsonNode> Catalog() => Epic()?["catalog"]?.AsArray() ?? new JsonArray();

            app.MapGet("/id/login", (HttpContext context, string redirectUrl) =>
            {
                var account = (string)Epic()?["account"]?["id"];
                if (string.IsNullOrEmpty(account) || !Uri.TryCreate(redirectUrl, UriKind.Absolute, out var redirect))
                {
                    return Results.Content("<html><body><h1>Sign in with Epic Games</h1><form><input name=email></form></body></html>", "text/html");
                }

                context.Response.Cookies.Append(SESSION_COOKIE, store.Issue("epic-session", account), new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
                return Results.Redirect(redirect.AbsoluteUri);
            }).RequireHost("www.epicgames.com");

            app.MapGet("/id/api/redirect", (HttpContext context, string clientId, string responseType) =>
            {
                var account = store.Redeem("epic-session", context.Request.Cookies[SESSION_COOKIE], false);
                var code = account != null && responseType == "code" && !string.IsNullOrEmpty(clientId) ? store.Issue("epic-code", account) : null;
                return Results.Json(new JsonObject
                {
                    ["warning"] = "Do not share this code with any 3rd party service. It allows full access to your account.",
                    ["redirectUrl"] = code == null ? null : "https://localhost/launcher/authorized?code=" + code,
                    ["authorizationCode"] = code,
                    ["exchangeCode"] = null,
                    ["sid"] = null
                });
            }).RequireHost("www.epicgames.com");

            app.MapPost("/account/api/oauth/token", async (HttpRequest request) =>
            {
                var basic = request.Headers.Authorization.ToString();
                // Only the client id before the colon is read, and any non-empty one is accepted.
                // The secret after the colon is never checked, whereas an OAuth token endpoint
                // authenticates a confidential client with it.
                var client = basic.StartsWith("basic ", StringComparison.OrdinalIgnoreCase)
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..].Trim())).Split(':')[0]
                    : null;
                var form = await Store.FormBody(request);
                var account = string.IsNullOrEmpty(client) ? null : form.GetValueOrDefault("grant_type") switch
                {
                    "authorization_code" => store.Redeem("epic-code", form.GetValueOrDefault("code"), true),
                    "refresh_token" => store.Redeem("epic-refresh", form.GetValueOrDefault("refresh_token"), true),
                    _ => null
                };

                if (account == null)
                {
                    // A missing client, an unknown grant type and a bad code or refresh token all
                    // get this one authorization_code_not_found answer. OAuth defines separate
                    // errors for these cases, such as invalid_client and unsupported_grant_type.
                    return Results.Json(new JsonObject
                    {
                        ["errorCode"] = "errors.com.epicgames.account.oauth.authorization_code_not_found",
                        ["errorMessage"] = "Sorry the authorization code you supplied was not found.",
                        ["error"] = "invalid_grant"
                    }, statusCode: 400);
                }

                return Results.Json(new JsonObject
                {
                    ["access_token"] = store.Issue("epic-access", account),
                    ["expires_in"] = 7200,
                    ["expires_at"] = DateTime.UtcNow.AddHours(2).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["token_type"] = "bearer",
                    ["refresh_token"] = store.Issue("epic-refresh", account),
                    ["refresh_expires"] = 28800,
                    ["refresh_expires_at"] = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["account_id"] = account,
                    ["client_id"] = client,
                    ["displayName"] = (string)Epic()?["account"]?["displayName"],
                    ["app"] = "launcher"
                });
            }).RequireHost("account-public-service-prod03.ol.epicgames.com");

            string Bearer(HttpRequest request)
            {
                var header = request.Headers.Authorization.ToString();
                return header.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? store.Redeem("epic-access", header[7..].Trim(), false) : null;
            }

            app.MapGet("/library/api/public/items", (HttpRequest request) =>
            {
                if (Bearer(request) == null)
                {
                    return Results.Unauthorized();
                }

                var records = (Epic()?["items"]?.AsArray() ?? new JsonArray()).Select(item => (JsonNode)new JsonObject
                {
                    ["namespace"] = (string)item["namespace"],
                    ["catalogItemId"] = (string)item["catalogItemId"],
                    ["appName"] = (string)item["appName"],
                    ["sandboxName"] = (string)item["title"]
                });
                return Results.Json(new JsonObject
                {
                    ["responseMetadata"] = new JsonObject { ["nextCursor"] = null, ["stateToken"] = null },
                    ["records"] = new JsonArray(records.ToArray())
                });
            }).RequireHost("library-service.live.use1a.on.epicgames.com");

            app.MapGet("/library/api/public/playtime/account/{accountId}/all", (HttpRequest request, string accountId) =>
            {
                if (Bearer(request) is not string account || account != accountId)
                {
                    return Results.Unauthorized();
                }

                var playtime = (Epic()?["playtime"]?.AsObject() ?? new JsonObject()).Select(entry => (JsonNode)new JsonObject
                {
                    ["accountId"] = account,
                    ["artifactId"] = entry.Key,
                    ["totalTime"] = (long)entry.Value
                });
                return Results.Json(new JsonArray(playtime.ToArray()));
            }).RequireHost("library-service.live.use1a.on.epicgames.com");

            app.MapPost("/graphql", async (HttpRequest request) =>
            {
                // The GraphQL query text is ignored, and only variables.keywords is read. The same
                // four fields come back whatever the query selects, unlike a GraphQL server, which
                // returns just the fields the query asks for.
                var keywords = (string)(await Store.JsonBody(request))?["variables"]?["keywords"] ?? "";
                var elements = Catalog().Where(entry => ((string)entry["title"]).Contains(keywords, StringComparison.OrdinalIgnoreCase))
                    .Select(entry => (JsonNode)new JsonObject
                    {
                        ["title"] = (string)entry["title"],
                        ["id"] = (string)entry["id"],
                        ["productSlug"] = (string)entry["productSlug"],
                        ["url"] = null
                    });
                return Results.Json(new JsonObject { ["data"] = new JsonObject { ["Catalog"] = new JsonObject { ["searchStore"] = new JsonObject { ["elements"] = new JsonArray(elements.ToArray()) } } } });
            }).RequireHost("graphql.epicgames.com");

            app.MapGet("/api/en-US/content/products/{slug}", (string slug) =>
            {
                var entry = Catalog().FirstOrDefault(c => (string)c["productSlug"] == slug);
                if (entry == null)
                {
                    return Results.NotFound();
                }

                var images = $"https://cdn.example/epic/{slug}";
                var meta = new JsonObject
                {
                    ["developer"] = new JsonArray((string)entry["developer"]),
                    ["platform"] = entry["platforms"]?.DeepClone(),
                    ["tags"] = entry["tags"]?.DeepClone()
                };
                if (entry["releaseDate"] != null)
                {
                    meta["releaseDate"] = (string)entry["releaseDate"];
                }

                return Results.Json(new JsonObject
                {
                    ["productName"] = (string)entry["title"],
                    ["pages"] = new JsonArray(new JsonObject
                    {
                        ["_images_"] = new JsonArray($"{images}/screenshot-1.jpg", $"{images}/screenshot-2.jpg"),
                        ["type"] = "productHome",
                        ["data"] = new JsonObject
                        {
                            ["about"] = new JsonObject
                            {
                                ["title"] = (string)entry["title"],
                                ["description"] = (string)entry["description"],
                                ["developerAttribution"] = (string)entry["developer"],
                                ["publisherAttribution"] = (string)entry["developer"],
                                ["image"] = new JsonObject { ["src"] = $"{images}/logo.png" }
                            },
                            ["hero"] = new JsonObject { ["backgroundImageUrl"] = $"{images}/hero.jpg", ["portraitBackgroundImageUrl"] = $"{images}/portrait.jpg" },
                            ["meta"] = meta
                        }
                    })
                });
            }).RequireHost("store-content.ak.epicgames.com");
        }
    }
}
