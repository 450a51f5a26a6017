/*
 * Request body types for the authentication step, each holding a relying party, a token type and a
 * nested properties object. The Default members return prefilled instances that callers complete
 * before use.
 */
namespace NordaDex.XboxPlugin.Model
{
    public class AuthenticationRequest
    {
        public string RelyingParty { get; set; }

        public string TokenType { get; set; }

        public AuthenticationReqProperties Properties { get; set; }

        /// <summary>
        /// Expression-bodied, so each read builds a new object, and changing one default instance
        /// never affects the next.
        /// </summary>
        public static AuthenticationRequest Default => new AuthenticationRequest 
                                                        { 
                                                            RelyingParty = "http://auth.xboxlive.com", 
                                                            TokenType = "JWT", 
                                                            Properties = AuthenticationReqProperties.Default 
                                                        };
    }

    public class AuthenticationReqProperties
    {
        public string AuthMethod { get; set; }

        public string SiteName { get; set; }

        public string RpsTicket { get; set; }

        /// <summary>
        /// RpsTicket is left null here, so the caller sets it on the returned instance.
        /// </summary>
        public static AuthenticationReqProperties Default => new AuthenticationReqProperties 
                                                            { 
                                                                AuthMethod = "RPS", 
                                                                SiteName = "user.auth.xboxlive.com" 
                                                            };
    }
}
