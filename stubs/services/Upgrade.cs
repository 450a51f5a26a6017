/*
 * Stand-in for the update service (updates.example): Upgrade.xml offers the data file's mandatory
 * version and installer, enveloped-signed with the publisher's key that the data file names
 * ("maker" or "other"); the installers are the signed client stand-ins that stubs/setup.sh placed
 * in the state folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace StandIn
{
    public static class Upgrade
    {
        private const string HOST = "updates.example";

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/Arena/Upgrade.xml", () =>
            {
                var upgrade = store.Data["upgrade"];
                var signature = (string)upgrade["signature"] ?? "maker";
                var document = new XmlDocument { PreserveWhitespace = true };
                var root = document.AppendChild(document.CreateElement("upgrade"));
                root.AppendChild(document.CreateElement("mandatory-url")).InnerText = $"https://{HOST}/Arena/{(string)upgrade["installer"]}";
                var version = root.AppendChild(document.CreateElement("mandatory-version"));
                version.InnerText = (string)upgrade["mandatoryVersion"];

                Sign(document, signature == "other" ? "other" : "maker");

                return Results.Text(document.OuterXml, "application/xml");
            }).RequireHost(HOST);

            app.MapGet("/Arena/{file}", (string file) =>
            {
                var path = store.PathOf(Path.Combine("installers", Path.GetFileName(file)));
                return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
            }).RequireHost(HOST);

            void Sign(XmlDocument document, string publisher)
            {
                using var certificate = X509Certificate2.CreateFromPemFile(store.PathOf($"pki/{publisher}.crt"), store.PathOf($"pki/{publisher}.key"));
                var signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
                var reference = new Reference { Uri = "" };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.ComputeSignature();
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            }
        }
    }
}
