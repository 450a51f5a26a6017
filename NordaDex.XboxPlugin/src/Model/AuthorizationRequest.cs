/*
 * Request body types for the authorization step. They follow the authentication request shape, but
 * their properties hold a sandbox and a list of user tokens, and the Default members build fresh
 * instances on each access.
 */
using System.Collections.Generic;

namespace NordaDex.XboxPlugin.Model
{
    public class AuthorizationRequest
    {
        public string RelyingParty { get; set; }

        public string TokenType { get; set; }

        public AuthorizationReqProperties Properties { get; set; }

        /// <summary>
        /// Each access returns a new object with its own properties instance, so filling in one
        /// request leaves later defaults untouched.
        /// </summary>
        public static AuthorizationRequest Default => new AuthorizationRequest 
                                                        { 
                                                            RelyingParty = "http://xboxlive.com", 
                                                            TokenType = "JWT", 
                                                            Properties = AuthorizationReqProperties.Default 
                                                        };
    }

    public class AuthorizationReqProperties
    {
        public string SandboxId { get; set; }

        public List<string> UserTokens { get; set; }

        /// <summary>
        /// UserTokens starts as an empty list rather than null, so callers can Add to it directly.
        /// </summary>
        public static AuthorizationReqProperties Default => new AuthorizationReqProperties 
                                                            { 
                                                                SandboxId = "RETAIL", 
                                                                UserTokens = new List<string>() 
                                                            };
    }
}
