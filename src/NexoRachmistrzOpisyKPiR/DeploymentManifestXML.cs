/*
 * XmlSerializer mapping of the deployment manifest XML stored for a subject database. A
 * DeploymentManifest root carries the product fields as attributes and holds one
 * AdditionalPackages element with repeated AdditionalPackage children. Version parts stay strings
 * exactly as read from the attributes, so they are compared and ordered as text.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NexoRachmistrzOpisyKPiR
{
    [XmlRootAttribute("AdditionalPackage")]
    public class AdditionalPackage
    {
        [XmlAttribute("Name")]
        public string? Name { get; set; }
        [XmlAttribute("VersionMajor")]
        public string? VersionMajor { get; set; }
        [XmlAttribute("VersionMinor")]
        public string? VersionMinor { get; set; }
        [XmlAttribute("VersionBuild")]
        public string? VersionBuild { get; set; }
        [XmlAttribute("VersionRevision")]
        public string? VersionRevision { get; set; }
    }

    [XmlRootAttribute("AdditionalPackages")]
    public class AdditionalPackages
    {
        /// <summary>
        /// XmlElement on a list makes each AdditionalPackage child a list item directly, with no
        /// extra wrapper element between them.
        /// </summary>
        [XmlElementAttribute("AdditionalPackage")]
        public List<AdditionalPackage>? AdditionalPackage { get; set; }
    }

    [XmlRootAttribute("DeploymentManifest")]
    public class DeploymentManifestXML
    {

        private AdditionalPackages additionalPackagesField;

        [XmlAttribute()]
        public string? ProductName { get; set; }

        [XmlAttribute()]
        public string? ProductVersionMajor { get; set; }

        [XmlAttribute()]
        public string? ProductVersionMinor { get; set; }

        [XmlAttribute()]
        public string? ProductVersionBuild { get; set; }

        [XmlAttribute()]
        public string? ProductVersionRevision { get; set; }
        [XmlAttribute()]
        public string? DeploymentName { get; set; }

        /// <summary>
        /// This stays null when the element is absent, and PobierzPakiety then throws that no
        /// packages are listed.
        /// </summary>
        [XmlElementAttribute()]
        public AdditionalPackages? AdditionalPackages
        {
            get
            {
                return this.additionalPackagesField;
            }
            set
            {
                this.additionalPackagesField = value;
            }
        }
    }
}
