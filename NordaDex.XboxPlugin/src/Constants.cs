/*
 * Holds compile-time settings for signing in to Xbox services and storing results: Microsoft OAuth
 * and Xbox Live endpoint addresses, sign-in request parameters, key strings for cached data, and a
 * split size.
 */
namespace NordaDex.XboxPlugin
{
    internal static class Constants
    {
        #region XBox API Constants
        public const string XBOX_CLIENT_ID = "YOUR_XBOX_CLIENT_ID";
        public const string XBOX_GAMES_CACHED_KEY = "XboxCachedData";
        public const string XBOX_APPS_CACHED_KEY = "XboxAppsCachedData";
        public const string XBOX_LOGIN_KEY = "NordaDex.Xbox";
        /// <summary>
        /// "code" is the OAuth 2.0 authorization-code response type, so the login redirect returns
        /// a code that must then be exchanged at the token endpoint.
        /// </summary>
        public const string XBOX_RESPONSE_TYPE= "code";
        /// <summary>
        /// The two scopes are joined with '+', the form-encoded space, so the value can be placed
        /// into a query string unchanged.
        /// </summary>
        public const string XBOX_SCOPE = "Xboxlive.signin+Xboxlive.offline_access";
        public const string XBOX_REDIRECT_URL= "https://login.live.com/oauth20_desktop.srf";
        public const string XBOX_AUTHENTICATE_URL= "https://user.auth.xboxlive.com/user/authenticate";
        public const string XBOX_AUTHORIZE_URL= "https://xsts.auth.xboxlive.com/xsts/authorize";
        public const string XBOX_LOGIN_ADDRESS = "https://login.live.com/oauth20_authorize.srf";
        public const string XBOX_REFRESHTOKEN_URL = "https://login.live.com/oauth20_token.srf";
        public const string XBOX_GAMES_PRODUCTIDS = "XboxProductIds";
        public const string XBOX_GAMES_GAMEPASS = "Microsoft.Xbox.GamePass";
        public const string XBOX_GAMEPASS_KEY= "XboxGamePassCachedData";
        public const int XBOX_GAMES_SPLITSIZE = 50;
        #endregion
    }
}
