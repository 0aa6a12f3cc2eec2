/*
 * Maps a plugin's Manifest XML root to an object; PluginService reads FileName from it to locate
 * the plugin library whose file version it reports.
 */
using System.Xml.Serialization;

namespace App.Models
{
    [XmlRoot(ElementName = "Manifest")]
    public class PluginManifest
    {
        [XmlElement(ElementName = "FileName")]
        public string FileName { get; set; }

        [XmlElement(ElementName = "TypeName")]
        public string TypeName { get; set; }

        [XmlElement(ElementName = "ApiVersion")]
        public string ApiVersion { get; set; }

        [XmlElement(ElementName = "LicenseModuleId")]
        public string LicenseModuleId { get; set; }
    }
}
