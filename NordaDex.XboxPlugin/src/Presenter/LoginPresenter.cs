/*
 * Links the login view to the account. Each URI the view reports is passed to SetAccountInfoAsync,
 * and a non-null result closes the view with that status.
 */
using System;
using NordaDex.XboxPlugin.Model;
using NordaDex.XboxPlugin.View;

namespace NordaDex.XboxPlugin.Presenter
{
    public class LoginPresenter
    {
        private readonly ILoginView view;
        private IXboxAccount xboxAccount;

        public LoginPresenter(ILoginView view,  IXboxAccount xboxAccount)
        {
            this.view = view;
            this.xboxAccount = xboxAccount;

            view.ContentChanged += ContentChanged;
        }

        private async void ContentChanged(Uri uri)
        {
            bool? status =  await xboxAccount.SetAccountInfoAsync(uri);

            // A null result leaves the view open, so later page loads are checked again.
            if (status.HasValue)
                 view.Close(status.Value);
        }
    }
}
