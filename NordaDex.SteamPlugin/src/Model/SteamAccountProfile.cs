using System.Xml.Serialization;

namespace NordaDex.SteamPlugin.Model
{
    /// <summary>
    /// The games list document of a Steam profile (?xml=1); Error is set when the profile is private.
    /// </summary>
    [XmlRoot("gamesList")]
    public class SteamAccountProfile
    {
        [XmlElement("error")]
        public string Error { get; set; }
    }
}
