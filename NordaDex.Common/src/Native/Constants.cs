/*
 * Credential persistence and credential type codes used with the Windows credential store.
 */
namespace NordaDex.Common.Native
{
    internal enum CredentialPersistence : uint
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }

    internal enum CredType : int
    {
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4,
        GenericCertificate = 5,
        DomainExtended = 6,
        Maximum = 7,
        /// <summary>
        /// Evaluates to 1007.
        /// </summary>
        MaximumEx = Maximum + 1000,
    }
}
