using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Toolkit.Win32.UI.Controls;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NordaDex.Core.Logging;

namespace NordaDex.WebExtension
{
    /// <summary>
    /// Joins the page and the shell. The page sends window.external.notify('{"id":7,"name":"GetGameList",
    /// "param":{...}}'); the handler of that name runs with param and the page gets
    /// onShellResult(id, result as JSON), or onShellError(id, message) when the handler fails or no
    /// handler has that name. Notices go to the page as onShellNotify(name, param as JSON). Only
    /// messages from the page at the bridge's address are taken.
    /// </summary>
    public class JavaScriptBridge
    {
        private readonly IWebView webView;
        private readonly Uri source;
        private readonly Dictionary<string, Func<Dictionary<string, object>, Task<object>>> handlers = new Dictionary<string, Func<Dictionary<string, object>, Task<object>>>();

        private JavaScriptBridge(IWebView webView, Uri source)
        {
            this.webView = webView;
            this.source = source;
        }

        public static JavaScriptBridge CreateAndStart(IWebView webView, Uri source)
        {
            var bridge = new JavaScriptBridge(webView, source);
            webView.ScriptNotify += bridge.OnScriptNotify;
            return bridge;
        }

        public void AddScriptingHandler(string name, Func<Dictionary<string, object>, Task<object>> handler)
        {
            handlers[name] = handler;
        }

        public Task Notify(string name, object param)
        {
            return webView.InvokeScriptAsync("onShellNotify", name, JsonConvert.SerializeObject(param));
        }

        private async void OnScriptNotify(object sender, WebViewControlScriptNotifyEventArgs e)
        {
            if (e.Uri != source)
            {
                Logger.Info($"Ignoring a script notification from {e.Uri}");
                return;
            }

            string id = null;
            try
            {
                var message = JObject.Parse(e.Value);
                id = (string)message["id"];
                var name = (string)message["name"];
                if (name == null || !handlers.TryGetValue(name, out var handler))
                {
                    throw new InvalidOperationException($"No shell method named {name}");
                }

                var param = (message["param"] as JObject)?.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>();
                var result = await handler(param);
                await webView.InvokeScriptAsync("onShellResult", id, JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Logger.Exception("Shell method failed", ex);
                await webView.InvokeScriptAsync("onShellError", id ?? string.Empty, ex.Message);
            }
        }
    }
}
