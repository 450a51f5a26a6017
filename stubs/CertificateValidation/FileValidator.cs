/*
 * Stand-in for the maker's Evritra.CertificateValidation library: checks a file's Authenticode
 * signature with Mono.Security and its signer's chain against the machine's trust store.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Mono.Security.Authenticode;

namespace Evritra.CertificateValidation
{
    public static class FileValidator
    {
        private const int REASON_VALID = 0;
        private const int REASON_NOT_SIGNED = 1;
        private const int REASON_UNTRUSTED_CHAIN = 6;

        public static TrustStatus GetTrustStatus(string path)
        {
            AuthenticodeDeformatter deformatter;
            try
            {
                deformatter = new AuthenticodeDeformatter(path);
            }
            catch
            {
                return TrustStatus.NotTrusted;
            }

            switch (deformatter.Reason)
            {
                case REASON_NOT_SIGNED:
                    return TrustStatus.NOT_SIGNED_REGISTERED;
                case REASON_VALID:
                case REASON_UNTRUSTED_CHAIN:
                    if (deformatter.SigningCertificate == null)
                    {
                        return TrustStatus.NotTrusted;
                    }

                    var signer = new X509Certificate2(deformatter.SigningCertificate.RawData);
                    var extra = deformatter.Certificates.Cast<Mono.Security.X509.X509Certificate>().Select(c => new X509Certificate2(c.RawData));
                    return ChainStatus(signer, extra);
                default:
                    return TrustStatus.NotTrusted;
            }
        }

        /// <summary>
        /// Trusted for the maker's chained certificate, TrustedRoot for another publisher's,
        /// IsValid when no trusted root is reached.
        /// </summary>
        internal static TrustStatus ChainStatus(X509Certificate2 signer, System.Collections.Generic.IEnumerable<X509Certificate2> extra)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach (var certificate in extra)
                {
                    chain.ChainPolicy.ExtraStore.Add(certificate);
                }

                if (!chain.Build(signer))
                {
                    return TrustStatus.IsValid;
                }
            }

            return IsMaker(signer) ? TrustStatus.Trusted : TrustStatus.TrustedRoot;
        }

        private static bool IsMaker(X509Certificate2 certificate)
        {
            return Regex.IsMatch(certificate.Subject, @"(^|,\s*)O=""?Evritra""?(\s*,|$)");
        }
    }
}
