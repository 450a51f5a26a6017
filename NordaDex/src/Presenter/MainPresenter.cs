/*
 * Connects the main view's web view to the shell wrapper. On the first InitWebview it starts a
 * JavaScript bridge on the local UI page and registers as script handlers each public instance
 * method of the wrapper whose name ends in InjectMethodEnd. It then navigates to the page and
 * subscribes to the wrapper's events. Wrapper notifications go back to the page through the bridge
 * on the UI thread. UI actions are queued on the view, and new-window requests for http or https
 * links are opened by the shell through the view's foreground path.
 */
using NordaDex.Core.Logging;
using NordaDex.Model;
using NordaDex.Properties;
using NordaDex.Views;
using NordaDex.WebExtension;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Toolkit.Forms.UI.Controls;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Toolkit.Win32.UI.Controls;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace NordaDex.Presenter
{
    public class MainPresenter
    {
        private JavaScriptBridge bridge;
        private readonly IShellMethodWrapper wrapper;
        private readonly IMainView view;
        /// <summary>
        /// Used both in the bridge's start URI and in NavigateToLocal, so the two always point at
        /// the same page.
        /// </summary>
        private readonly string uiRelativePath = "/nordadex-ui/index.html";

        public MainPresenter(IShellMethodWrapper wrapper, IMainView view)
        {
            this.wrapper = wrapper;
            this.view = view;
            // The presenter lives on through this subscription, and InitWebview runs each time the
            // form raises Load.
            view.InitWebview += this.InitWebview;
        }

        private void InitWebview(IWebView webView)
        {
            // The null check makes later InitWebview calls do nothing, so handlers are not
            // registered twice and events are not subscribed twice.
            if (bridge == null)
            {
                bridge = JavaScriptBridge.CreateAndStart(webView, new Uri("ms-local-stream://Microsoft.Win32WebViewHost_cw5n1h2txyewy_4c6f63616c436f6e74656e74" + this.uiRelativePath));
                // Selection is by name only: every public instance method ending in
                // InjectMethodEnd is picked, and its script name is the method name with that text
                // removed.
                var methods = wrapper.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name.EndsWith(wrapper.InjectMethodEnd)).ToList();
                methods.ForEach(method => {
                    // CreateDelegate throws unless the method takes a Dictionary<string, object>
                    // and returns Task<object>, so any matching method with another signature
                    // makes InitWebview fail.
                    bridge.AddScriptingHandler(method.Name.Replace(wrapper.InjectMethodEnd, string.Empty), (Func<Dictionary<string, object>, Task<object>>)method.CreateDelegate(typeof(Func<Dictionary<string, object>, Task<object>>), wrapper));
                });

                webView.NavigateToLocal(this.uiRelativePath);
                webView.NewWindowRequested += OnNewWindowRequested;
                wrapper.Notify += OnNotify;
                wrapper.UIExecute += OnUIExecute;
                wrapper.OpenInForeground +=OnOpenInForeground;
            }
        }

        private void OnNewWindowRequested(object sender, WebViewControlNewWindowRequestedEventArgs e)
        {
            // Null, relative and non-web URIs, such as mailto: or file:, are logged and dropped
            // without opening anything.
            if (e.Uri == null || !e.Uri.IsAbsoluteUri ||
                (e.Uri.Scheme != Uri.UriSchemeHttp && e.Uri.Scheme != Uri.UriSchemeHttps))
            {
                Logger.Info(string.Format("Ignoring new window request for {0}", e.Uri));
                return;
            }
            OnOpenInForeground(()=> 
                               {
                                   try
                                   {
                                       // Process.Start is given the URL string, and a launch
                                       // failure is logged instead of being passed up.
                                       System.Diagnostics.Process.Start(e.Uri.ToString());
                                   }
                                   catch(Exception ex)
                                   {
                                       Logger.Exception(string.Format("Launching {0} fail", e.Uri.ToString()), ex);
                                   }
                               });
        }

        private void OnNotify(string name, object param)
        {
            // The async lambda runs as a fire-and-forget Action, so the try/catch inside it is the
            // only thing that sees a failed bridge.Notify.
            view?.UIInvoke(async () =>
            {
                try
                {
                    await bridge.Notify(name, param);
                }
                catch (Exception ex)
                {
                    Logger.Exception($"Error is happened during {nameof(OnNotify)}", ex);
                }
            });
        }

        private void OnUIExecute(Action action)
        {
            view?.UIInvoke(action);
        }

        private void OnOpenInForeground(Action action)
        {
            view?.InvokeInForeground(action);
        }
    }
}
