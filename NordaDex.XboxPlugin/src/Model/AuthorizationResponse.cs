/*
 * Deserialization targets for an authorization reply: the token, its NotAfter expiry, and display
 * claims holding a list of entries under xui, each with xid and uhs strings.
 */
using System;
using System.Collections.Generic;

namespace NordaDex.XboxPlugin.Model
{
    public class AuthorizationResponse
    {
        public string Token { get; set; }

        public DateTime NotAfter { get; set; }

        public XboxDisplayClaimsData DisplayClaims { get; set; }
    }

    public class XboxDisplayClaimsData
    {
        public List<XboxClaimData> xui { get; set; }
    }

    public class XboxClaimData
    {
        public string xid { get; set; }

        public string uhs { get; set; }
    }
}
