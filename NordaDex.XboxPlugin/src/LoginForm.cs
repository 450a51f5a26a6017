using System;
using System.Globalization;
using System.Web;
using System.Windows.Forms;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using NordaDex.Forms.Mvp;
using NordaDex.XboxPlugin.Presenter;
using NordaDex.XboxPlugin.View;

namespace NordaDex.XboxPlugin
{
    /// <summary>
    /// Form présentant la page de connection Xbox
    /// </summary>
    [PresenterBinding(typeof(LoginPresenter))]
    public partial class LoginForm : MvpForm, ILoginView
    {
        private bool closedStatus;
        private bool loadedLogoutPage;
        /// <summary>
        /// Xbox logout adress
        /// </summary>
        private const string XBOX_LOGOUT_ADDRESS = "https://login.live.com/logout.srf?ru=https://login.live.com/login.srf?";

        /// <summary>
        /// Evenement courant quand un changement sur la WebView est détecté.
        /// </summary>
        public event Action<Uri> ContentChanged;

        /// <summary>
        /// Form presentant la web view de connection à un compte xbox.
        /// </summary>
        public LoginForm()
        {
            InitializeComponent();
            webView.DOMContentLoaded += WebViewContentChanged;
        }

        /// <summary>
        /// Evenement Load de la form.
        /// Navigue sur la page de connection Xbox
        /// </summary>
        private void LibraryLoginForm_Load(object sender, EventArgs e)
        {
            string url = $"https://login.live.com/oauth20_authorize.srf?response_type=code&scope=Xboxlive.signin+Xboxlive.offline_access&redirect_uri={HttpUtility.UrlEncode("https://login.live.com/oauth20_desktop.srf")}&client_id={HttpUtility.UrlEncode("<client-id>")}&locale=" + CultureInfo.CurrentUICulture.Name;
            webView.Navigate(url);
        }

        /// <summary>
        /// Evenement appele a chaque changement de l'url sur la webview
        /// </summary>
        private void WebViewContentChanged(object sender, WebViewControlDOMContentLoadedEventArgs e)
        {
            ContentChanged?.Invoke(e.Uri);

            if (loadedLogoutPage && e.Uri.ToString().StartsWith("https://login.live.com/login.srf"))
            {
                DialogResult = closedStatus ? DialogResult.OK : DialogResult.Cancel;
            }
        }

        /// <inheritdoc />
        public void Close(bool status)
        {
            closedStatus = status;
            loadedLogoutPage = true;
            webView.Navigate(XBOX_LOGOUT_ADDRESS);
        }

        private void LibraryLoginForm_Closed(object sender, FormClosedEventArgs e)
        {
            webView.DOMContentLoaded -= WebViewContentChanged;
            webView.Stop();
        }
    }
}
