/*
 * Navigates the web view to the Steam sign-in page on load, and each time a page's DOM is ready
 * reads the document's full HTML through a script call and raises ContentLoaded with it.
 * Close(bool) sets DialogResult, which closes a modally shown form as OK or Cancel.
 */
using System;
using System.Windows.Forms;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using NordaDex.Forms.Mvp;
using NordaDex.SteamPlugin.Presenter;

namespace NordaDex.SteamPlugin.View
{
    /// <summary>
    /// Shows Steam's sign-in page and passes the text of every page it loads to the presenter.
    /// </summary>
    [PresenterBinding(typeof(LoginPresenter))]
    public partial class LoginForm : MvpForm, ILoginView
    {
        private const string STEAM_LOGIN_ADDRESS = "https://steamcommunity.com/login/home/?goto=";

        public event Action<string> ContentLoaded;

        public LoginForm()
        {
            InitializeComponent();
            webView.DOMContentLoaded += WebViewDOMContentLoaded;
        }

        private void LibraryLoginForm_Load(object sender, EventArgs e)
        {
            webView.Navigate(STEAM_LOGIN_ADDRESS);
        }

        private async void WebViewDOMContentLoaded(object sender, WebViewControlDOMContentLoadedEventArgs e)
        {
            ContentLoaded?.Invoke(await webView.InvokeScriptAsync("eval", "document.documentElement.outerHTML"));
        }

        public void Close(bool status)
        {
            DialogResult = status ? DialogResult.OK : DialogResult.Cancel;
        }

        private void LibraryLoginForm_Closed(object sender, FormClosedEventArgs e)
        {
            // Unhooked on close so a page finishing afterwards sends no content to the presenter.
            webView.DOMContentLoaded -= WebViewDOMContentLoaded;
            webView.Stop();
        }
    }
}
