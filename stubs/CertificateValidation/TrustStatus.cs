/*
 * Stand-in for the maker's Evritra.CertificateValidation library: the trust verdicts that
 * FileValidator and XMLFileValidator give.
 */
namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        /// <summary>Signed by the maker and chained to a trusted root.</summary>
        Trusted,
        /// <summary>Signed by another publisher and chained to a trusted root.</summary>
        TrustedRoot,
        /// <summary>A valid signature that is not chained to a trusted root.</summary>
        IsValid,
        /// <summary>A signature that does not match what it signs.</summary>
        NotTrusted,
        /// <summary>No signature at all.</summary>
        NOT_SIGNED_REGISTERED
    }
}
