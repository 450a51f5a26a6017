using NordaDex.SteamPlugin.Model;
using NordaDex.SteamPlugin.View;

namespace NordaDex.SteamPlugin.Presenter
{
    /// <summary>
    /// Hands each page the sign-in window loads to the account and closes the window once the
    /// account answers; a null answer keeps it open.
    /// </summary>
    public class LoginPresenter
    {
        private readonly ILoginView view;
        private readonly ISteamAccount steamAccount;

        public LoginPresenter(ILoginView view, ISteamAccount steamAccount)
        {
            this.view = view;
            this.steamAccount = steamAccount;
            view.ContentLoaded += ContentLoaded;
        }

        private async void ContentLoaded(string content)
        {
            var status = await steamAccount.SetAccountInfoAsync(content);
            if (status.HasValue)
            {
                view.Close(status.Value);
            }
        }
    }
}
