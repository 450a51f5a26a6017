namespace NordaDex.XboxPlugin.Model
{
    public class AuthenticationRequest
    {
        public string RelyingParty { get; set; }

        public string TokenType { get; set; }

        public AthenticationReqProperties Properties { get; set; }

        public static AuthenticationRequest Default => new AuthenticationRequest 
                                                        { 
                                                            RelyingParty = "http://auth.xboxlive.com", 
                                                            TokenType = "JWT", 
                                                            Properties = AthenticationReqProperties.Default 
                                                        };
    }

    public class AthenticationReqProperties
    {
        public string AuthMethod { get; set; }

        public string SiteName { get; set; }

        public string RpsTicket { get; set; }

        public static AthenticationReqProperties Default => new AthenticationReqProperties 
                                                            { 
                                                                AuthMethod = "RPS", 
                                                                SiteName = "user.auth.xboxlive.com" 
                                                            };
    }
}
