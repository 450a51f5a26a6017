/*
 * Runs a sign-in window: on load it points the embedded web view at the region's authorization
 * page and checks each page that finishes loading. When a loaded URL carries the authorization
 * code, it raises ContentLoaded with that URL and the region. The presenter then calls Close: true
 * sets canQuit and loads the logout page, whose load sets the OK result; false cancels at once.
 */
using NordaDex.BattleNetPlugin.Presenter;
using NordaDex.Forms.Mvp;
using Microsoft.Toolkit.Forms.UI.Controls;
using System;
using System.Windows.Forms;

namespace NordaDex.BattleNetPlugin.View
{
    [PresenterBinding(typeof(LoginPresenter))]
    public partial class LoginForm : MvpForm, ILoginView
    {
        /// <summary>
        /// Passes the full callback URL, query included, plus the region; the code is not extracted
        /// here.
        /// </summary>
        public event Action<string, string> ContentLoaded;

        private const string BATTLENET_CLIENTID = "YOUR_BATTLENET_CLIENT_ID";
        private const string BATTLENET_REDIRECTURL = "https://us.battlenet.net/callback/oauth2/code";

        private readonly string region;
        /// <summary>
        /// Stays false until Close(true), so pages loaded before logout never end the dialog.
        /// </summary>
        private bool canQuit;

        public LoginForm(string region)
        {
            InitializeComponent();
            this.region = region;
            webView.DOMContentLoaded += new System.EventHandler<Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT.WebViewControlDOMContentLoadedEventArgs>(this.WebViewDOMContentLoaded);
        }

        private void LibraryLoginForm_Load(object sender, EventArgs e)
        {
            var url = GetLoginUrlByRegion(this.region);
            this.canQuit = false;
            webView.Navigate(url);
        }

        private async void WebViewDOMContentLoaded(object sender, Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT.WebViewControlDOMContentLoadedEventArgs e)
        {
            // Tested before canQuit, so a code-bearing page always raises ContentLoaded and never
            // sets the result.
            if (e.Uri.ToString().Contains("callback/oauth2/code?code="))
            {
                this.ContentLoaded?.Invoke(e.Uri.ToString(), region);
                return;
            }

            if (!this.canQuit)
            {
                return;
            }
            else
            {
                // Setting DialogResult on a modally shown form closes it.
                this.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// On success the form stays open until the logout page loads.
        /// </summary>
        public async void Close(bool status)
        {
            if (status)
            {
                canQuit = true;
                string url = GetLogoutUrl(this.region);
                webView.Navigate(url);
            }
            else
            {
                DialogResult = DialogResult.Cancel;
            }
        }

        private void LibraryLoginForm_Closed(object sender, FormClosedEventArgs e)
        {
            // Unhooked and stopped so no later page load raises events on the closed form.
            webView.DOMContentLoaded -= this.WebViewDOMContentLoaded;
            webView.Stop();
        }

        private string GetLogoutUrl(string region)
        {
            switch (region)
            {
                case "CN":
                    return "https://account.battlenet.com.cn:443/api/logout";

                default:
                    return "https://account.battle.net/api/logout?ref=https://account.battle.net/";
            }
        }

        /// <summary>
        /// Example: "CN" selects the .com.cn base; any other value, including null, keeps the US
        /// base.
        /// </summary>
        private string GetLoginUrlByRegion (string region)
        {
            string url = "https://us.battle.net/oauth/authorize?response_type=code";

            switch (region)
            {
                case "CN":
                    url = "https://www.battlenet.com.cn/oauth/authorize?response_type=code";
                    break;
                default:
                    break;
            }

            return url + $"&client_id={BATTLENET_CLIENTID}&redirect_uri={BATTLENET_REDIRECTURL}&scope=wow.profile+sc2.profile";
        }
    }
}
