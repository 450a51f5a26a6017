/*
 * Stand-in for the EdgeHTML web view's interface (Microsoft.Toolkit.Win32.UI.Controls.IWebView):
 * only the members the project calls.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Win32.UI.Controls
{
    public interface IWebView
    {
        event EventHandler<WebViewControlScriptNotifyEventArgs> ScriptNotify;

        event EventHandler<WebViewControlNewWindowRequestedEventArgs> NewWindowRequested;

        void NavigateToLocal(string relativePath);

        Task<string> InvokeScriptAsync(string scriptName, params string[] arguments);
    }
}
