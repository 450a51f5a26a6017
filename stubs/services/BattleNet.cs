/*
 * Stand-in for Battle.net's sign-in (us.battle.net, www.battlenet.com.cn): the authorize page
 * approves the data file's account at once and redirects to redirect_uri with a new code; without
 * an account it shows a sign-in page with no code. The callback and logout pages answer with what
 * they were given.
 */
using System.Net;

namespace StandIn
{
    public static class BattleNet
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/oauth/authorize", (HttpRequest request, string redirect_uri, string client_id, string response_type) =>
            {
                var account = (string)store.Data["battle"]?["account"];
                if (string.IsNullOrEmpty(account) || response_type != "code" || string.IsNullOrEmpty(client_id)
                    || !Uri.TryCreate(redirect_uri, UriKind.Absolute, out var redirect))
                {
                    return Results.Content("<html><body><h1>Battle.net sign in</h1><form>Account: <input name=account></form></body></html>", "text/html");
                }

                var code = store.Issue("battle-code", account);
                return Results.Redirect($"{redirect}{(redirect.Query.Length > 0 ? "&" : "?")}code={code}");
            }).RequireHost("us.battle.net", "www.battlenet.com.cn");

            app.MapGet("/callback/oauth2/code", (string code) =>
            {
                var account = store.Redeem("battle-code", code, false);
                return account == null
                    ? Results.Content("<html><body>Unknown code</body></html>", "text/html", null, 400)
                    : Results.Content($"<html><body>Signed in as {WebUtility.HtmlEncode(account)}</body></html>", "text/html");
            }).RequireHost("us.battlenet.net");

            app.MapGet("/api/logout", (HttpRequest request) =>
                Results.Content($"<html><body>Signed out of {request.Host.Host}</body></html>", "text/html"))
                .RequireHost("account.battle.net", "account.battlenet.com.cn");
        }
    }
}
