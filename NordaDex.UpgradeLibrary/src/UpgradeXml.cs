/*
 * Maps the upgrade manifest's mandatory URL and version; MandatoryPath holds the local installer
 * path and is never serialized.
 */
using System;
using System.Xml.Serialization;

namespace NordaDex.UpgradeLibrary
{
    [XmlRoot("upgrade")]
    public class UpgradeXml
    {
        [XmlElement("mandatory-url")]
        public string MandatoryUrl { get; set; }

        [XmlElement("mandatory-version")]
        public string MandatoryVersion { get; set; }

        [XmlIgnore]
        public string MandatoryPath { get; set; }

        /// <summary>
        /// Parsed on each read; throws if MandatoryUrl is null or not absolute.
        /// </summary>
        public Uri MandatoryDownloadUri
        {
            get => new Uri(MandatoryUrl);
        }

        /// <summary>
        /// Parsed on each read; throws on null or malformed version text.
        /// </summary>
        public Version MandatoryLastVersion
        {
            get => new Version(MandatoryVersion);
        }
    }
}
