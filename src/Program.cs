/*
 * Packs a source folder into a versioned package file, unpacks a package's file parcels into a
 * folder, or prints details of one or more package files, and returns a CommandlineOptions exit
 * code as the process exit code. Main first hooks assembly resolution so that DLLs embedded as
 * resources can be loaded, and then hands over to __Main__. __Main__ parses the arguments and runs
 * CheckOptions, which validates them and also writes defaults (name, folders, resolved version)
 * back into the shared options object. It then dispatches in a fixed order: unpack, then inspect,
 * else pack. Packing builds the package, may drop parcels that are unchanged from a reference,
 * resolves the entry point, writes the manifest and actions, saves the file and can then check
 * assembly dependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Deploy;
using Utilities;
using System.Xml.Linq;
using PackageManifest = Deploy.PackageManifest;
using ChilliAgent;
using GIPC;

namespace PackagerCmd
{
    public class Program
    {
        /// <summary>
        /// Cache of assemblies already loaded from embedded resources, keyed by resource name, so
        /// each one is read and loaded at most once per process.
        /// </summary>
        static Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string,Assembly>();

        public static int Main(string[] args)
        {
            // The handler is attached before anything else runs. The work stays in __Main__ so
            // that the types it uses are resolved when that method is compiled, which is after the
            // handler exists.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveBundledAssembly;
            return __Main__(args);
        }
       
        private static int __Main__(string[] args)
        {
            // A non-success ExitCode means parsing already decided the outcome, and that code is
            // returned unchanged.
            CommandlineOptions options = new CommandlineOptions(args);
            if (options.ExitCode != CommandlineOptions.ExitCodes.Success)
            {
                return (int)options.ExitCode;
            }

            // Besides validating, this fills missing defaults into options, so it must run before
            // any of the Do* methods.
            var preOptionsStatus = CheckOptions(options);
            if (preOptionsStatus != CommandlineOptions.ExitCodes.Success)
            {
                return (int)preOptionsStatus;
            }

            // Unpack takes precedence over inspect, and inspect over pack. This matches the early
            // returns in CheckOptions, which skip the pack-only checks in these two modes.
            if (options.UnpackPackage != null)
            {
                return (int)DoUnpack(options);
            }
            if(options.InspectPackageFiles != null && options.InspectPackageFiles.Count() > 0)
            {
                return (int)DoInspections(options);
            }

            // Only the pack path gets completion feedback, which finishes the "Creating
            // Package..." line that DoPack started.
            var result = DoPack(options);
            CompletionFeedback(result);
            return (int)result;        
        }

        /// <summary>
        /// Prints a summary of each package file in turn. A file that fails to load sets the result
        /// to Failure, but the remaining files are still inspected, so one bad file does not hide
        /// the others.
        /// </summary>
        public static CommandlineOptions.ExitCodes DoInspections(CommandlineOptions options)
        {
            var result = CommandlineOptions.ExitCodes.Success;
            // True once one package has been printed, so the separator appears only between
            // packages.
            bool anyPrinted = false;
            foreach (var f in options.InspectPackageFiles)
            {
                // A null return is treated as an unreadable package file.
                var pkg = Packager.Load(f.FullName);
                if (pkg == null)
                {
                    Console.WriteLine("Unable to load package file at: " + f.FullName);
                    result = CommandlineOptions.ExitCodes.Failure;
                    continue;
                }
                
                if (anyPrinted)
                {
                    Console.WriteLine("\n\n=====================\n\n");
                }
                anyPrinted = true;

                Console.WriteLine("Package file: " + f.FullName);
                Console.WriteLine("  Name:       " + (pkg.Name ?? "(null)"));
                Console.WriteLine("  Version:    " + pkg.Version.ToString());
                Console.WriteLine("  Parcels:    " + pkg.Parcels.Count().ToString());
                Console.WriteLine("  Type:       " + pkg.PackageType);
                Console.WriteLine("  Hashcode:   " + pkg.GetHashCode().ToString());
                Console.WriteLine("  Entrypoint: " + GrokEntryPoint(pkg));

                // Optionally dumps the full manifest XML. A package without a manifest is
                // reported, and the other output still appears.
                if (options.BarfPackageManifest)
                {
                    XDocument manifest = pkg.Manifest;
                    if (manifest == null)
                        Console.WriteLine("Package has no manifest! Bailing out of barf routine.");
                    else
                        Console.WriteLine(manifest.ToString(SaveOptions.None));
                }

                if (options.ShowFileInfoInInspection)
                {
                    foreach (var p in pkg.Parcels)
                    {
                        Console.WriteLine("    " + p.Name);
                        // Only file parcels have contents, so other parcel kinds are listed by
                        // name alone.
                        if (!(p is FileParcel))
                        {
                            Console.WriteLine("      (not a file parcel)");
                            continue;
                        }
                        Console.WriteLine("      Length: " + ((FileParcel)p).FileContents.Length);
                        Console.WriteLine("      CRC32:  " + ((FileParcel)p).GetFileCRC());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the executable attribute from the manifest root element and falls back to
        /// "(unknown)" when the manifest or the attribute is absent.
        /// </summary>
        private static string GrokEntryPoint(Package pkg)
        {
            XDocument manifest = pkg.Manifest;
            if (manifest == null)
                return "(unknown)";
            XAttribute exe = manifest.Root.Attribute(PackageManifest.PackageAttributes.executable.ToString());
            if (exe == null)
                return "(unknown)";
            return exe.Value;
        }

        /// <summary>
        /// Writes every file parcel to the output folder. Any exception, including one from loading
        /// the package, ends the run with UnpackError, and files written before the failure stay on
        /// disk.
        /// </summary>
        public static CommandlineOptions.ExitCodes DoUnpack(CommandlineOptions options)
        {
            try
            {
                var package = Packager.Load(options.UnpackPackage.FullName);
                if (options.DstDir == null)
                {
                    // The default folder name joins the name and version with no separator. For
                    // example, package "MyApp" at version 3 unpacks to ".\MyApp3" under the
                    // current directory.
                    string outDir = Path.Combine(Environment.CurrentDirectory, string.Join("", package.Name, package.Version.ToString()));
                    FileSystemHelper.EnsureDirExists(outDir);
                    options.DstDir = new DirectoryInfo(outDir);
                }

                // A trailing separator is added so that the prefix test below cannot accept a
                // sibling folder. Without it, "C:\out2\x" would pass as being inside "C:\out".
                string baseDir = Path.GetFullPath(options.DstDir.FullName);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;

                foreach (var p in package.Parcels)
                {
                    if (!(p is FileParcel))
                    {
                        Console.WriteLine(string.Join("", 
                            "Unable to unpack parcel: ",
                            p.Name,
                            ": is not a FileParcel"));
                        continue;
                    }
                    var fp = (FileParcel)p;
                    // The parcel name is combined and then normalised. A name containing ".."
                    // segments, or a rooted name (which Path.Combine returns as it is), can
                    // therefore resolve outside baseDir.
                    var outPath = Path.GetFullPath(Path.Combine(baseDir, fp.Name));
                    // The comparison ignores case, and a parcel that escapes the folder is skipped
                    // with a message instead of failing the whole unpack.
                    if (!outPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(string.Join("",
                            "Unable to unpack parcel: ",
                            p.Name,
                            ": resolves outside the output folder"));
                        continue;
                    }
                    // Parcel names may contain subfolders, so the parent directory is created
                    // before each write.
                    FileSystemHelper.EnsureDirExists(Path.GetDirectoryName(outPath));

                    File.WriteAllBytes(outPath, fp.FileContents);
                }

                return CommandlineOptions.ExitCodes.Success;
            }
            catch(Exception e)
            {
                Console.WriteLine(string.Join("",
                    "Error unpacking \"",
                    options.UnpackPackage.FullName,
                    "\": ",
                    e.Message));
                return CommandlineOptions.ExitCodes.UnpackError;
            }
        }
        
        /// <summary>
        /// Maps a failed assembly request to an embedded resource named namespace.assembly.dll. For
        /// example, a request for "Utilities, Version=..." becomes "PackagerCmd.Utilities.dll".
        /// </summary>
        public static Assembly ResolveBundledAssembly(object sender, ResolveEventArgs args)
        {
            var resourceName = string.Join(".", 
                typeof(Program).Namespace, 
                new AssemblyName(args.Name).Name,
                "dll");
            // A repeated request returns the cached assembly instead of loading the bytes a second
            // time.
            if (LoadedAssemblies.Keys.Contains(resourceName))
                return LoadedAssemblies[resourceName];
            using (Stream assemblyData = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // Returning null leaves the runtime to report the load failure as it normally
                // would.
                if (assemblyData == null) return null;
                byte[] rawAssembly = new byte[assemblyData.Length];
                assemblyData.Read(rawAssembly, 0, rawAssembly.Length);
                // The raw bytes are loaded and cached under the resource name.
                LoadedAssemblies[resourceName] = Assembly.Load(rawAssembly);
                return LoadedAssemblies[resourceName];
            }
        }

        /// <summary>
        /// Validates pack-mode options and fills their defaults. It returns Success, or the first
        /// failing exit code, and it may rewrite ExeFile, PackageName, SrcDir, DstDir and Version
        /// on the shared options.
        /// </summary>
        public static CommandlineOptions.ExitCodes CheckOptions(IPackagerOptions options)
        {
            // have to support several work modes:
            //  * unpacking a package
            //  * inspecting a package (-i)
            //  * packaging a folder

            if(options.UnpackPackage != null)
                return CommandlineOptions.ExitCodes.Success;

            if (options.InspectPackageFiles != null && options.InspectPackageFiles.Length > 0)
                return CommandlineOptions.ExitCodes.Success;

            // Every later step in pack mode dereferences ExeFile, so its absence is checked first.
            if (options.ExeFile == null)
            {
                Console.WriteLine("Missing entry point argument (-e)");
                return CommandlineOptions.ExitCodes.MissingEntryPoint;
            }

            if (options.DstDir != null)
            {
                try
                {
                    // The destination folder is created here, during validation. Any exception is
                    // reported only as UnableToCreateOutputDir.
                    FileSystemHelper.EnsureDirExists(options.DstDir.FullName);
                }
                catch (Exception)
                {
                    return CommandlineOptions.ExitCodes.UnableToCreateOutputDir;			    
                }
            }
            if (options.SrcDir != null)
            {
                // if src dir is provided and exe file is full qualified path relative to src dir
                // they should play nicely
                string testFile = Path.Combine(options.SrcDir.FullName, options.ExeFile.Name);
                if (File.Exists(testFile))
                    options.ExeFile = new FileInfo(testFile);

                // SrcDir must exist and must contain at least one file or subfolder.
                if (!Directory.Exists(options.SrcDir.FullName))
                    return CommandlineOptions.ExitCodes.MissingSourceDir;
                if (Directory.GetFiles(options.SrcDir.FullName).Count() == 0 &&
                    Directory.GetDirectories(options.SrcDir.FullName).Count() == 0)
                    return CommandlineOptions.ExitCodes.EmptySourceDir;
            }
            // With AllowMissingEntryPoint, an entry point that does not exist passes here, and
            // ResolveEntryPoint later decides how to store it.
            if (!File.Exists(options.ExeFile.FullName) && !options.AllowMissingEntryPoint)
            {
                return CommandlineOptions.ExitCodes.MissingEntryPoint;
            }

            // apply vars
            if (options.PackageName == null)
                options.PackageName = Path.GetFileNameWithoutExtension(options.ExeFile.Name);
            if (options.SrcDir == null)
                options.SrcDir = new DirectoryInfo(options.ExeFile.DirectoryName);
            if (options.DstDir == null)
                options.DstDir = new DirectoryInfo(options.ExeFile.DirectoryName);

            // The version is resolved once DstDir has its default, so "next" looks in the folder
            // the package is written to.
            options.Version = GrokVersion(options);

            // This rejects 0, which GrokVersion returns for a spec it cannot read, as well as any
            // zero or negative number given directly.
            if (options.Version < 1)
            {
                Console.WriteLine("Invalid or missing version argument: version must be supplied > 0");
                return CommandlineOptions.ExitCodes.MissingRequiredArgument;
            }
            return CommandlineOptions.ExitCodes.Success;
        }

        /// <summary>
        /// Turns VersionSpec into a number. Numeric text is returned as it is, and "next" scans
        /// DstDir. Anything else, including a null spec, prints a message and returns 0, which
        /// CheckOptions rejects.
        /// </summary>
        public static int GrokVersion(IPackagerOptions options)
        {
			// handle a numeric value
            int number;
            if (int.TryParse(options.VersionSpec, out number))
                return number;

            switch (options.VersionSpec)
            {
                case "next":
                    // A destination folder that does not exist holds no packages, so the first
                    // version is 1.
                    if (!options.DstDir.Exists)
                        return 1;
                    int highest = 0;
                    // Only top-level files are scanned, and files for which Load returns null are
                    // ignored. For example, packages at versions 2 and 5 give 6, and a folder with
                    // no packages gives 1.
                    foreach (string file in Directory.GetFiles(options.DstDir.FullName))
                    {
                        var package = Packager.Load(file);
                        if (package != null && package.Version > highest)
                            highest = package.Version;
                    }
                    return highest + 1;
            }

            Console.WriteLine("Unable to glean version meaning from supplied version: " + options.VersionSpec);
            return 0;
        }

        /// <summary>
        /// Runs the pack pipeline: build the parcels, resolve the entry point, write the manifest
        /// and actions, then save. Each stage that fails returns its own exit code, and nothing is
        /// written to disk before the save.
        /// </summary>
        public static CommandlineOptions.ExitCodes DoPack(IPackagerOptions options)
        {            
            // The output path comes from DstDir, name and version, all of which CheckOptions has
            // already filled in.
            string package = Packager.GeneratePackageFileName(
                options.DstDir.FullName,
                options.PackageName,
                options.Version);       
            // This prints without a newline. The "(ok)" below, or CompletionFeedback on failure,
            // finishes the line.
            StartFeedback();

            // PackageFolder returns null for any failure, including a reference source that could
            // not be loaded.
            Package pkg = PackageFolder(options);
            if (pkg == null)
                return CommandlineOptions.ExitCodes.UnableToPackageFolder;

            string entryPoint = ResolveEntryPoint(pkg, options);
            if (entryPoint == null)
                return CommandlineOptions.ExitCodes.UnableToResolveEntryPoint;

            try
            {
                // Attribute generation, manifest creation and actions share one try block. A bad
                // action specification therefore exits with UnableToCreatePackageManifest.
                var attribs = GeneratePackageAttributes(options, pkg, entryPoint);
                Packager.CreateManifest(pkg, attribs, options.OptionalFiles);
                SetPackageActions(options, pkg);
            }
            catch(Exception e)
            {
                Console.WriteLine("Unable to create package manifest: " + e.Message);
                return CommandlineOptions.ExitCodes.UnableToCreatePackageManifest;
            }

            try
            {                
                Console.WriteLine("(ok)");
                Console.Out.Write("Saving package to: " + package + " ...");
                // Any exception while saving maps to UnableToCreateOutputPackage.
                Packager.Save(pkg, package);
                Console.WriteLine("(ok)");
            }
            catch (Exception)
            {
                Console.WriteLine("(fail)");
                return CommandlineOptions.ExitCodes.UnableToCreateOutputPackage;
            }

            // check dependencies

            if (options.CheckDependencies) return CheckPackageDependencies(options, entryPoint);

            // This line is reached only when dependency checking is off. When it is on, the
            // check's result is returned instead, and the package has already been saved by that
            // point.
            return CommandlineOptions.ExitCodes.Success;
        }

        /// <summary>
        /// User-supplied attributes are applied first, so the executable and type values set
        /// afterwards overwrite any user entries with the same keys.
        /// </summary>
        private static Dictionary<string, string> GeneratePackageAttributes(IPackagerOptions options, Package package, string entryPoint)
        {
            var attribs = new Dictionary<string, string>();
            GrokProvidedAttributes(options, attribs);

            // these options fall here because the packager is the 
            // green "fills in the blanks" with settings that are in a wierd state
            attribs[PackageManifest.PackageAttributes.executable.ToString()] = entryPoint;
            attribs[PackageManifest.PackageAttributes.type.ToString()] = options.PackageType.ToString();

            // Only hosted packages get a hostsignal attribute.
            if(options.PackageType == PackageManifest.PackageTypes.hosted)
                SetHostedPackageSignal(options, attribs, package);

            return attribs;
        }

        /// <summary>
        /// Parses "key=value" entries into attribs. A later duplicate key overwrites an earlier
        /// one, and "key=" stores an empty value.
        /// </summary>
        private static void GrokProvidedAttributes(IPackagerOptions options, Dictionary<string, string> attribs)
        {
            if(options.PackageAttributes == null) return;
            foreach(var attrib in options.PackageAttributes)
            {
                var components = attrib.Split(new[] { '=' });
                // An entry with no '=' is skipped with a message rather than failing the pack.
                if (components.Length < 2)
                {
                    Console.WriteLine("Ignoring broken attribute specification: " + attrib);
                    continue;
                }
                var key = components[0];
                // For example, "args=a=b" gives key "args" and value "a=b".
                var val = string.Join("=", components.Skip(1).ToArray()); // in case value contains = signs
                PackageManifest.PackageAttributes manifestKey;
                // Keys that are not PackageAttributes names are still stored after the warning.
                if(!Enum.TryParse(key, out manifestKey))
                {
                    Console.WriteLine("WARNING: unrecognised package attribute: " + key + " (setting anyway, assuming you know what you're doing)");
                }
                attribs[key] = val;
            }            
        }

        /// <summary>
        /// Each entry has the form "type:trigger:spec". Everything after the second colon is the
        /// spec, so "T:R:a:b" (for valid type T and trigger R) gives spec "a:b". The first bad
        /// entry throws, and actions added before it remain on the package.
        /// </summary>
        private static void SetPackageActions(IPackagerOptions options, Package package)
        {
            if(options.Actions == null) return;
            foreach (var action in options.Actions)
            {
                var comps = action.Split(new[] { ':' });
                if (comps.Length < 3)
                    throw new Exception("Bad action specification: \"" + action + "\"");
                PackageManifest.ActionTypes actionType;
                PackageManifest.ActionTriggers actionTrigger;
                if (!Enum.TryParse(comps[0], out actionType))
                    throw new Exception("Bad action type: \"" + comps[0] + "\"");
                if (!Enum.TryParse(comps[1], out actionTrigger))
                    throw new Exception("Bad action trigger: \"" + comps[1] + "\"");
                var spec = string.Join(":", comps.Skip(2));
                Packager.CreateAction(package, actionType, actionTrigger, spec);
            }
        }

        private static void SetHostedPackageSignal(IPackagerOptions options, Dictionary<string, string> attribs, Package package)
        {
            // The identifier falls back to the package name when none is given. The descriptor
            // string built from this message becomes the hostsignal attribute value.
            var signal = new HostedPackageMessage()
                {
                    Identifier = options.HostedSignalIdentifier ?? package.Name,
                    Protocol = GIPCBase.Protocols.NamedPipe,
                    MessageType = HostedPackageMessage.MessageTypes.Text,
                };
            attribs[PackageManifest.PackageAttributes.hostsignal.ToString()] = signal.Descriptor;
        }

        /// <summary>
        /// Finds the entry file on disk and reports its missing assembly dependencies. An entry
        /// file that cannot be found is reported, but still returns Success.
        /// </summary>
        private static CommandlineOptions.ExitCodes
            CheckPackageDependencies(IPackagerOptions options, string entryPoint)
        {
            string tempDir = FileSystemHelper.GetTempDir();

            string entryFile;
            // The original ExeFile path is preferred. Otherwise the stored relative entry point is
            // looked up under SrcDir.
            if (File.Exists(options.ExeFile.FullName))
                entryFile = options.ExeFile.FullName;
            else if (File.Exists(Path.Combine(options.SrcDir.FullName, entryPoint)))
                entryFile = Path.Combine(options.SrcDir.FullName, entryPoint);
            else
                entryFile = null;

            if (entryFile != null)
            {
                AssemblyDependencyChecker checker = new AssemblyDependencyChecker(entryFile);
                List<string> missing = checker.MissingDependencies;
                // Any missing dependency makes the exit code MissingAssemblyDependency, even
                // though the package file was already written.
                if (missing.Count() > 0)
                {
                    Console.WriteLine("WARNING: created package has assembly dependency issues and may not deploy correctly");
                    foreach (var dependency in missing)
                    {
                        Console.WriteLine("\t" + dependency);
                    }
                    return CommandlineOptions.ExitCodes.MissingAssemblyDependency;
                }
            }
            else
                Console.WriteLine("Can't determine absolute path to entrypoint!");
            return CommandlineOptions.ExitCodes.Success;
        }
        /// <summary>
        /// Returns the entry point path as stored in the manifest. When ExeFile lies outside
        /// SrcDir, it is added as a parcel at the package root and stored by its file name alone.
        /// </summary>
        public static string
            ResolveEntryPoint(Package pkg, IPackagerOptions options)
        {
            string entryPoint = options.ExeFile.FullName;
            // An entry point under SrcDir is stored relative to it, e.g. "C:\src\bin\app.exe" with
            // SrcDir "C:\src" (or "C:\src\") gives "bin\app.exe". The +1 drops the separator. The
            // comparison is case-sensitive and has no folder boundary check.
            if (entryPoint.StartsWith(options.SrcDir.FullName)) // the entry point is included in package
                entryPoint = entryPoint.Substring(options.SrcDir.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
            else // hackalicious
            {
                try
                {
                    // Adding the file is attempted even when it does not exist on disk. Any
                    // exception here falls through to the AllowMissingEntryPoint check.
                    pkg.Parcels.Add(new FileParcel(Path.GetFileName(options.ExeFile.Name), options.ExeFile.FullName));
                }
                catch (Exception)
                {

                    // With the flag set, the bare name is still returned, so the manifest names an
                    // executable that the package does not contain. Without the flag, null makes
                    // DoPack return UnableToResolveEntryPoint.
                    if (options.AllowMissingEntryPoint)
                    {
                        Console.WriteLine("WARNING: Entry point " + options.ExeFile.Name + " missing but allowing anyway because --allow-missing-entrypoint specified on commandline. Please check your output package before deploying");
                        return options.ExeFile.Name;
                    }
                    return null;
                }
                entryPoint = options.ExeFile.Name;
            }
            return entryPoint;        
        }

        /// <summary>
        /// Builds the package from SrcDir. When RelSrc is set, it removes every parcel whose bytes
        /// equal those of the same-named parcel in a reference package, leaving only changed or new
        /// files. Any exception yields null.
        /// </summary>
        public static Package PackageFolder(IPackagerOptions options)
        {
            try
            {
                // we have to go through each file and remove files from
                // the package that are already existent in our relativePackage

                List<string> exclusions = new List<string>();
                exclusions.AddRange(options.Excludes);
                // Exclusions are applied while the source folder is packaged.
                Package pkg = Packager.PackageFolder(options.PackageName, options.SrcDir.FullName, options.Version, exclusions);

                if (options.RelSrc == null)
                    return pkg;

                Package relativePackage = null;

                // RelSrc may be a folder, which is packaged in memory with the same name, version
                // and exclusions, or a saved package file. Anything else leaves relativePackage
                // null.
                if (Directory.Exists(options.RelSrc))
                {
                    relativePackage = Packager.PackageFolder(options.PackageName, options.RelSrc, options.Version, exclusions);
                }
                else if (File.Exists(options.RelSrc))
                {
                    relativePackage = Packager.Load(options.RelSrc);
                }
                if (relativePackage == null)
                {
                    Console.WriteLine("Unable to load package from: " + options.RelSrc);
                    // Throwing here sends control to the catch below, so an unloadable reference
                    // source makes the method return null.
                    throw new Exception("Breaking...");
                }

				//remove duplicates from pkg

                List<FileParcel> dups = new List<FileParcel>();
                foreach (Parcel p in relativePackage.Parcels)
                {
                    // The manifest is never compared.
                    if (p.Name == "manifest.xml")
                        continue;
                    // Skips the parcel whose name is the tail of the entry point path
                    // (case-insensitive), so the entry point is never omitted even if unchanged.
                    if (options.ExeFile.FullName.ToLower().LastIndexOf(p.Name.ToLower()) == options.ExeFile.FullName.Length - p.Name.Length)
                        continue;
                    // Names match case-insensitively and the first match is used. A match that is
                    // not a FileParcel is never omitted.
                    var pk = pkg.Parcels.Where(x => x.Name.ToLower() == p.Name.ToLower()).FirstOrDefault() as FileParcel;
                    if (pk == null)
                        continue;
                    // Only byte-for-byte identical contents count as duplicates.
                    if (pk.FileContents.SequenceEqual(p.FileContents))
                        dups.Add(pk);
                }
                // Duplicates are removed after the scan has finished.
                if (dups.Count > 0)
                {
                    // Spaces followed by a carriage return wipe the "Creating Package..." text so
                    // that the "Omitting" lines start cleanly. StartFeedback then reprints it for
                    // the "(ok)" that follows.
                    Console.Out.Write("\r                                         \r");
                    foreach (FileParcel p in dups)
                    {
                        Console.WriteLine("Omitting: " + p.Name);
                        pkg.Parcels.Remove(p);
                    }
                    StartFeedback();
                }
                return pkg;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The flush makes the message visible before packaging, which can take a while.
        /// </summary>
        static void StartFeedback()
        {
            Console.Write("Creating Package...");
            Console.Out.Flush();
        }

        /// <summary>
        /// Success prints nothing, because DoPack has already ended the line with "(ok)". A failure
        /// appends the status name, for example " (failed: UnableToPackageFolder)".
        /// </summary>
        static void CompletionFeedback(CommandlineOptions.ExitCodes status)
        {
            if (status == CommandlineOptions.ExitCodes.Success)
                return;
            Console.WriteLine(" (failed: " + status + ")");
        }
    }

    /// <summary>
    /// Settings read by the check and pack steps. Most properties have setters because CheckOptions
    /// writes defaults and the resolved version back into them.
    /// </summary>
    public interface IPackagerOptions
    {
        FileInfo ExeFile { get; set; }
        string PackageName { get; set; }
        DirectoryInfo SrcDir { get; set; }
        /// <summary>
        /// A folder or a saved package file to compare against, or null to skip duplicate removal.
        /// </summary>
        string RelSrc { get; set; }
        DirectoryInfo DstDir { get; set; }
        /// <summary>
        /// The resolved number that CheckOptions fills in from VersionSpec, either the literal
        /// number or "next".
        /// </summary>
        int Version { get; set; }
        string VersionSpec { get; set; }
        CommandlineOptions.ExitCodes ExitCode { get; }
        string[] Excludes { get; set; }
        PackageManifest.PackageTypes PackageType { get; set; }
        FileInfo UnpackPackage { get; set; }
        FileInfo[] InspectPackageFiles { get; set; }
        bool CheckDependencies { get; set; }
        bool ShowFileInfoInInspection { get; set; }
        /// <summary>
        /// Passed unchanged to Packager.CreateManifest.
        /// </summary>
        string[] OptionalFiles { get; set; }
        string HostedSignalIdentifier { get; set; }

        /// <summary>
        /// Entries of the form "type:trigger:spec", parsed by SetPackageActions.
        /// </summary>
        string[] Actions { get; set; }
        /// <summary>
        /// Entries of the form "key=value", parsed by GrokProvidedAttributes.
        /// </summary>
        string[] PackageAttributes { get; set; }
        bool AllowMissingEntryPoint { get; set; }
        bool BarfPackageManifest { get; set; }
    }
}
