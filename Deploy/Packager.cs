using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Deploy
{
    /// <summary>
    /// Makes packages from folders and keeps them in package files (.cspkg): zip archives with
    /// one entry per parcel, the manifest "manifest.xml" among them
    /// </summary>
    public static class Packager
    {
        private const string ManifestName = "manifest.xml";

        /// <summary>
        /// A package with one parcel per file under srcDir, named by its path relative to srcDir.
        /// Each exclusion may hold several names separated by ';'; a name, with * and ?
        /// wildcards and ignoring case, leaves out each file or folder (whole) that it matches.
        /// </summary>
        public static Package PackageFolder(string name, string srcDir, int version, IEnumerable<string> exclusions)
        {
            List<Regex> excluded = exclusions
                .SelectMany(x => x.Split(';'))
                .Where(x => x.Length > 0)
                .Select(x => new Regex("^" + Regex.Escape(x).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase))
                .ToList();
            var package = new Package { Name = name, Version = version };
            string root = Path.GetFullPath(srcDir).TrimEnd(Path.DirectorySeparatorChar);
            AddFolder(package, new DirectoryInfo(srcDir), root.Length + 1, excluded);
            return package;
        }

        private static void AddFolder(Package package, DirectoryInfo dir, int rootLength, List<Regex> excluded)
        {
            foreach (FileSystemInfo info in dir.GetFileSystemInfos())
            {
                if (excluded.Any(x => x.IsMatch(info.Name)))
                    continue;
                if (info is DirectoryInfo)
                    AddFolder(package, (DirectoryInfo)info, rootLength, excluded);
                else
                    package.Parcels.Add(new FileParcel(info.FullName.Substring(rootLength), info.FullName));
            }
        }

        /// <summary>
        /// Gives the package its manifest: a root element with the package's name, version and
        /// the given attributes, and an element for each optional file
        /// </summary>
        public static void CreateManifest(Package package, Dictionary<string, string> attributes, IEnumerable<string> optionalFiles)
        {
            var root = new XElement("package",
                new XAttribute(PackageManifest.PackageAttributes.name.ToString(), package.Name),
                new XAttribute(PackageManifest.PackageAttributes.version.ToString(), package.Version));
            foreach (var attribute in attributes)
                root.SetAttributeValue(attribute.Key, attribute.Value);
            foreach (string file in optionalFiles ?? Enumerable.Empty<string>())
                root.Add(new XElement("optional", new XAttribute("file", file)));
            package.Manifest = new XDocument(root);
            ReadManifest(package);
            StoreManifest(package);
        }

        public static void CreateAction(Package package, PackageManifest.ActionTypes type, PackageManifest.ActionTriggers trigger, string spec)
        {
            package.Manifest.Root.Add(new XElement("action",
                new XAttribute("type", type),
                new XAttribute("trigger", trigger),
                new XAttribute("spec", spec)));
            StoreManifest(package);
        }

        public static string GeneratePackageFileName(string dir, string name, int version)
        {
            return Path.Combine(dir, name + "-" + version + ".cspkg");
        }

        /// <summary>
        /// Writes the package file, replacing any file at path
        /// </summary>
        public static void Save(Package package, string path)
        {
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                foreach (Parcel parcel in package.Parcels)
                {
                    using (Stream entry = archive.CreateEntry(parcel.Name.Replace(Path.DirectorySeparatorChar, '/')).Open())
                        entry.Write(parcel.FileContents, 0, parcel.FileContents.Length);
                }
            }
        }

        /// <summary>
        /// Reads a package file back; null for a file that is not a package
        /// </summary>
        public static Package Load(string path)
        {
            try
            {
                var package = new Package();
                using (var archive = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        var contents = new MemoryStream();
                        using (Stream stream = entry.Open())
                            stream.CopyTo(contents);
                        package.Parcels.Add(new FileParcel(entry.FullName.Replace('/', Path.DirectorySeparatorChar), contents.ToArray()));
                    }
                }
                Parcel manifest = package.Parcels.First(x => x.Name == ManifestName);
                package.Manifest = XDocument.Parse(Encoding.UTF8.GetString(manifest.FileContents));
                ReadManifest(package);
                return package;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void ReadManifest(Package package)
        {
            XElement root = package.Manifest.Root;
            package.Name = (string)root.Attribute(PackageManifest.PackageAttributes.name.ToString());
            package.Version = (int)root.Attribute(PackageManifest.PackageAttributes.version.ToString());
            XAttribute type = root.Attribute(PackageManifest.PackageAttributes.type.ToString());
            if (type != null)
                package.PackageType = (PackageManifest.PackageTypes)Enum.Parse(typeof(PackageManifest.PackageTypes), type.Value);
        }

        private static void StoreManifest(Package package)
        {
            package.Parcels.RemoveAll(x => x.Name == ManifestName);
            package.Parcels.Add(new FileParcel(ManifestName, Encoding.UTF8.GetBytes(package.Manifest.ToString())));
        }
    }
}
