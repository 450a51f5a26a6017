/*
 * Connects the login view to the account. When the view reports loaded content, the presenter
 * stores the content and its region through SetAccountInfoAsync, then closes the view with the
 * success flag.
 */
namespace NordaDex.BattleNetPlugin.Presenter
{
    using NordaDex.BattleNetPlugin.Model;
    using NordaDex.BattleNetPlugin.View;

    public class LoginPresenter
    {
        private readonly ILoginView view;
        private readonly IBattleNetAccount battleNetAccount;

        public LoginPresenter(ILoginView view, IBattleNetAccount battleNetAccount)
        {
            this.battleNetAccount = battleNetAccount;
            this.view = view;
            view.ContentLoaded += ContentLoaded;
        }

        private async void ContentLoaded(string content, string region) => view.Close(await battleNetAccount.SetAccountInfoAsync(content, region));
    }
}
