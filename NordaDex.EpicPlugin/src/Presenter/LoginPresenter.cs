/*
 * Passes the page content a login view reports to the account model and closes the view with the
 * answer it returns. The subscription is made in the constructor, so loads the view raises before
 * then are missed.
 */
using System;

using NordaDex.EpicPlugin.Model;
using NordaDex.EpicPlugin.View;

namespace NordaDex.EpicPlugin.Presenter
{
    public class LoginPresenter
    {
        private readonly ILoginView view;
        private readonly IEpicAccount epicAccount;

        public LoginPresenter(ILoginView view, IEpicAccount epicAccount)
        {
            this.epicAccount = epicAccount;
            this.view = view;
            this.view.ContentLoaded += ContentLoaded;
        }
        
        private async void ContentLoaded(string content)
        {
            var result = await epicAccount.SetAccountInfoAsync(content);
            // A null answer leaves the window open for later loads.
            if (result != null)
            {
                this.view.Close(result.Value);
            }
        }
    }
}
