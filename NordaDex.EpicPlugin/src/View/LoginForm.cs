/*
 * Hosts a web view on the sign-in page. After each DOM load it raises ContentLoaded with the
 * document's full outer HTML, and the presenter bound through PresenterBinding answers by calling
 * Close.
 */
using System;
using System.Windows.Forms;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using NordaDex.EpicPlugin.Presenter;
using NordaDex.Forms.Mvp;

namespace NordaDex.EpicPlugin.View
{
    /// <summary>
    /// Shows Epic's sign-in page, which ends on the redirect page holding the authorization code,
    /// and passes the text of every page it loads to the presenter.
    /// </summary>
    [PresenterBinding(typeof(LoginPresenter))]
    public partial class LoginForm : MvpForm, ILoginView
    {
        /// <summary>
        /// The redirect address is URL-encoded into the query and carries the client id and a code
        /// response type.
        /// </summary>
        private const string EPIC_LOGIN_ADDRESS = "https://www.epicgames.com/id/login?redirectUrl=https%3A%2F%2Fwww.epicgames.com%2Fid%2Fapi%2Fredirect%3FclientId%3D" + Model.EpicAccount.EPIC_CLIENT_ID + "%26responseType%3Dcode";

        public event Action<string> ContentLoaded;

        public LoginForm()
        {
            InitializeComponent();
            webView.DOMContentLoaded += WebViewDOMContentLoaded;
        }

        private void LibraryLoginForm_Load(object sender, EventArgs e)
        {
            webView.Navigate(EPIC_LOGIN_ADDRESS);
        }

        private async void WebViewDOMContentLoaded(object sender, WebViewControlDOMContentLoadedEventArgs e)
        {
            // The HTML is read by script after every load, including intermediate pages, and the
            // presenter ignores pages without a code.
            ContentLoaded?.Invoke(await webView.InvokeScriptAsync("eval", "document.documentElement.outerHTML"));
        }

        public void Close(bool status)
        {
            // Setting DialogResult closes a form that is shown modally. OK means signed in; Cancel
            // means the exchange was refused.
            DialogResult = status ? DialogResult.OK : DialogResult.Cancel;
        }

        private void LibraryLoginForm_Closed(object sender, FormClosedEventArgs e)
        {
            // Unhooked and stopped on close, so no late load reaches the presenter after the
            // dialog ends.
            webView.DOMContentLoaded -= WebViewDOMContentLoaded;
            webView.Stop();
        }
    }
}
