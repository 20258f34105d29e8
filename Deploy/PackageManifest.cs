namespace Deploy
{
    /// <summary>
    /// The names that a package manifest (manifest.xml) uses
    /// </summary>
    public static class PackageManifest
    {
        /// <summary>
        /// Attributes of the manifest's root element
        /// </summary>
        public enum PackageAttributes
        {
            name,
            version,
            executable,
            type,
            hostsignal,
            description,
        }

        public enum PackageTypes
        {
            service,
            program,
            hosted,
        }

        public enum ActionTypes
        {
            launch,
        }

        public enum ActionTriggers
        {
            beforeinstall,
            unpackfails,
            afterinstall,
        }
    }
}
