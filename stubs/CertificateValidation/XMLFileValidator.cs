/*
 * Stand-in for the maker's Evritra.CertificateValidation library: checks an enveloped XML
 * signature with SignedXml and the signing certificate's chain against the machine's trust store.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.CertificateValidation
{
    public class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(XmlDocument document)
        {
            var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0)
            {
                return TrustStatus.NOT_SIGNED_REGISTERED;
            }

            try
            {
                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                var certificates = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(data => data.Certificates.Cast<X509Certificate2>()).ToList();
                var signer = certificates.FirstOrDefault(certificate => signedXml.CheckSignature(certificate, true));
                if (signer == null)
                {
                    return TrustStatus.NotTrusted;
                }

                return FileValidator.ChainStatus(signer, certificates);
            }
            catch
            {
                return TrustStatus.NotTrusted;
            }
        }
    }
}
