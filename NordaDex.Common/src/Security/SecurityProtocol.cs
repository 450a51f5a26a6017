/*
 * Removes SSL 3.0, TLS 1.0 and TLS 1.1 from the process-wide protocol set, adding TLS 1.2 only
 * when nothing else would remain; e.g. Ssl3|Tls becomes Tls12, and Tls|Tls12 becomes Tls12. Sets
 * without those flags, including the zero system default, are left unchanged, and errors are
 * ignored.
 */
using System;
using System.Net;

namespace NordaDex.Common.Security
{
    public class SecurityProtocol
    {
        public static void SetSecurityProtocol()
        {
            try
            {
                var currentSecurityProtocolType = ServicePointManager.SecurityProtocol;

                if (currentSecurityProtocolType.HasFlag(SecurityProtocolType.Ssl3) ||
                    currentSecurityProtocolType.HasFlag(SecurityProtocolType.Tls) ||
                    currentSecurityProtocolType.HasFlag(SecurityProtocolType.Tls11))
                {
                    currentSecurityProtocolType &= ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11);

                    if (currentSecurityProtocolType == 0)
                    {
                        currentSecurityProtocolType |= SecurityProtocolType.Tls12;
                    }

                    ServicePointManager.SecurityProtocol = currentSecurityProtocolType;
                }
            }
            catch(Exception )
            {
            }
        }
    }
}
