/*
 * Signals that DataProtectionStorage could not store its salt credential.
 */
using System;

namespace NordaDex.Common.Storage
{
    public class CredentialWriteFailureException: Exception
    {
        public CredentialWriteFailureException(string message): base(message) 
        {

        }
    }
}
