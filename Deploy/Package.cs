using System.Collections.Generic;
using System.Xml.Linq;

namespace Deploy
{
    /// <summary>
    /// A named, versioned set of parcels (the files of a program) described by its manifest
    /// </summary>
    public class Package
    {
        private readonly List<Parcel> _parcels = new List<Parcel>();

        public string Name { get; set; }

        public int Version { get; set; }

        public PackageManifest.PackageTypes PackageType { get; set; }

        public List<Parcel> Parcels
        {
            get { return _parcels; }
        }

        /// <summary>
        /// The manifest, also held as the parcel "manifest.xml"; null until the package has one
        /// </summary>
        public XDocument Manifest { get; set; }
    }
}
