/*
 * Stand-in for every web service NordaDex calls: sign-in pages, store web APIs, the ranking
 * service, telemetry and updates. It listens on 127.0.0.1:443; /etc/hosts points the code's host
 * names here, and its certificate comes from the test CA that stubs/setup.sh makes and trusts.
 * Every answer is computed from data.json (read from the state folder on each request, so a run
 * may change it) and from what the program sent; what it receives is kept under the state folder.
 * Usage: NordaDex.StandIn.Services <state folder>
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using StandIn;

var state = Path.GetFullPath(args.Length > 0 ? args[0] : "/var/lib/nordadex-stubs");
var store = new Store(state);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(state, "pki/services.crt"), Path.Combine(state, "pki/services.key")))));
var app = builder.Build();

app.Use(async (context, next) =>
{
    await next();
    store.Log("requests.log", $"{context.Request.Method} {context.Request.Host}{context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

Metrics.Map(app, store);
Upgrade.Map(app, store);
BattleNet.Map(app, store);
Xbox.Map(app, store);
Steam.Map(app, store);
Epic.Map(app, store);

app.Run();

namespace StandIn
{
    /// <summary>
    /// The state folder: the data file, the keys and what the services received.
    /// </summary>
    public class Store(string root)
    {
        private readonly object gate = new();

        public JsonNode Data => JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data.json")));

        public string PathOf(string name) => Path.Combine(root, name);

        public void Log(string name, string line)
        {
            lock (gate)
            {
                File.AppendAllText(PathOf("services/" + name), line + "\n");
            }
        }

        public IEnumerable<string> Lines(string name)
        {
            lock (gate)
            {
                return File.Exists(PathOf("services/" + name)) ? File.ReadAllLines(PathOf("services/" + name)) : [];
            }
        }

        /// <summary>A new token of that kind for the account, kept until it is consumed or, when given, until it expires.</summary>
        public string Issue(string kind, string account, DateTime? expires = null)
        {
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Log("tokens.jsonl", new JsonObject { ["kind"] = kind, ["token"] = token, ["account"] = account, ["expires"] = expires }.ToJsonString());
            return token;
        }

        /// <summary>The account a live token of that kind was issued to, or null; consuming or expiry ends the token.</summary>
        public string Redeem(string kind, string token, bool consume)
        {
            lock (gate)
            {
                var entries = Lines("tokens.jsonl").Select(line => JsonNode.Parse(line)).Where(e => (string)e["token"] == token).ToList();
                var issued = entries.FirstOrDefault(e => (string)e["kind"] == kind);
                if (string.IsNullOrEmpty(token) || issued == null || entries.Any(e => (bool?)e["consumed"] == true) || (DateTime?)issued["expires"] < DateTime.UtcNow)
                {
                    return null;
                }

                if (consume)
                {
                    Log("tokens.jsonl", new JsonObject { ["token"] = token, ["consumed"] = true }.ToJsonString());
                }

                return (string)issued["account"];
            }
        }

        public static async Task<JsonNode> JsonBody(HttpRequest request)
        {
            try
            {
                return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        public static async Task<Dictionary<string, string>> FormBody(HttpRequest request)
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            return text.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "");
        }
    }
}
