using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;
using Deploy;

namespace PackagerCmd
{
    /// <summary>
    /// Provides processing of commandline options used in Packager.exe
    /// </summary>
    public class CommandlineOptions : IPackagerOptions
    {
        /// <summary>
        /// The exit code indicative of the success or failure of the the operation
        /// </summary>
        public enum ExitCodes
        {
            /// <summary>
            /// Success!
            /// </summary>
            Success = 0,

            /// <summary>
            /// Just wanted to show help
            /// </summary>
            ShowedHelp = 1,

            /// <summary>
            /// A failure
            /// </summary>
            Failure = 2,

            /// <summary>
            /// Required argument was missing
            /// </summary>
            MissingRequiredArgument = 3,

            /// <summary>
            /// Unknown argument given
            /// </summary>
            UnknownArgument = 4,

            /// <summary>
            /// The source directory is missing
            /// </summary>
            MissingSourceDir = 5,

            /// <summary>
            /// The source directory is empty
            /// </summary>
            EmptySourceDir = 6,

            /// <summary>
            /// The source application missing
            /// </summary>
            MissingEntryPoint = 7,

            /// <summary>
            /// There was some error in the application
            /// </summary>
            ProgramError = 8,

            /// <summary>
            /// Unable to create an output dir to write package to
            /// </summary>
            UnableToCreateOutputDir = 9,

            /// <summary>
            /// Unable to create a package from specified files
            /// </summary>
            UnableToPackageFolder = 10,

            /// <summary>
            /// Unable to decide on the entry point for the package
            /// </summary>
            UnableToResolveEntryPoint = 11,

            /// <summary>
            /// Unable to create a package in given folder
            /// </summary>
            UnableToCreateOutputPackage = 12,

            /// <summary>
            /// The package manifest file could not be created in the package
            /// </summary>
            UnableToCreatePackageManifest = 13,

            /// <summary>
            /// Unable to unpack a package
            /// </summary>
            UnpackError = 14,

            /// <summary>
            /// Required assembly dependency missing
            /// </summary>
            MissingAssemblyDependency = 15,
        }

        /// <summary>
        /// Stays at the default Success (0) until the constructor assigns a value.
        /// </summary>
        private ExitCodes _exitCode;

        /// <summary>
        /// Gets the exit code indicative of the success or failure of the the operation
        /// </summary>
        public ExitCodes ExitCode
        {
            get { return _exitCode; }
        }

        /// <summary>
        /// Initializes a new commandlineoptions
        /// </summary>
        /// <param name="args">Commandline arguments as supplied by the user</param>
        public CommandlineOptions(string[] args)
        {
            //specify how to parse the arguments
            CommandLineParser.CommandLineParser parser = new CommandLineParser.CommandLineParser();

            //extract the arguments out of the class (the one specified in the Main method)
            parser.ExtractArgumentAttributes(this);

            //check if command line options contain help, if no args supplied
            if (args.Length == 0 || args.Contains("-h") || args.Contains("--help"))
            {
                // Help short-circuits before parsing. Other arguments are ignored, the defaults
                // below are never applied, and Excludes stays null on this path.
                ShowUsage(parser);
                _exitCode = ExitCodes.ShowedHelp;
                return;
            }

            // This is Failure only until parsing completes. Any exception type not caught below
            // escapes the constructor, leaving no options object at all.
            _exitCode = ExitCodes.Failure;

            //Set some defaults
            Excludes = null;
            // Version is not bound to an argument. It starts at 0 and is left for later code to
            // derive from VersionSpec, whose default is "-1".
            Version = 0;

            try
            {
                //parse the arguments
                parser.ParseCommandLine(args);
                // Only reached when ParseCommandLine throws nothing.
                _exitCode = ExitCodes.Success;
            }
            catch (CommandLineException e)
            {
                Console.WriteLine(e.Message);
                string eMessageLower = e.Message.ToLower();
                // The exit code is chosen by matching fragments of the parser's English error
                // text. If that wording changes, the result falls through to ProgramError.
                if (eMessageLower.Contains("not marked as optional and was not found on the command line"))
                    _exitCode = ExitCodes.MissingRequiredArgument;
                else if (eMessageLower.Contains("unknown argument"))
                    _exitCode = ExitCodes.UnknownArgument;
                else if (eMessageLower.Contains("value argument") &&
                         eMessageLower.Contains("must be followed by a value."))
                    _exitCode = ExitCodes.MissingRequiredArgument;
                else
                    _exitCode = ExitCodes.ProgramError;
                ShowUsage(parser);
            }
            catch (FileNotFoundException fexp)
            {
                // The file and directory checks come from the FileMustExist and DirectoryMustExist
                // attributes. Their messages are trimmed of the parser-specific suffix before
                // printing. Any missing -i or -u file is reported as MissingEntryPoint.
                Console.WriteLine(fexp.Message.Replace(" and FileMustExist flag is set to true.", ""));
                _exitCode = ExitCodes.MissingEntryPoint;
            }
            catch (DirectoryNotFoundException dexp)
            {
                Console.WriteLine(dexp.Message.Replace(" and DirectoryMustExist flag is set to true.", ""));
                _exitCode = ExitCodes.MissingSourceDir;
            }
            // Defaults apply only when no -x was given. Supplying -x replaces the defaults
            // entirely rather than adding to them, so .svn, manifest.xml and *.cspkg are then
            // included unless listed again.
            if (Excludes == null)
            {
                Excludes = GetDefaultExcludes();
            }
        }

        private static string[] GetDefaultExcludes()
        {
            return new string[] {".svn", "manifest.xml", "*.cspkg"};
        }

        private static void ShowUsage(CommandLineParser.CommandLineParser parser)
        {
            //show usage with current commandline instance as parameter
            Console.WriteLine("PackagerCmd, version: " +
                              Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // Loads the Deploy assembly by simple name just to print its version. Help output
            // fails if it cannot be resolved.
            Assembly asm = Assembly.Load("Deploy");
            Console.WriteLine("  [Deploy version: " + asm.GetName().Version.ToString() + "]");
            parser.ShowUsage();
            Console.WriteLine("Exit codes:");
            Type exitCodes = typeof (ExitCodes);
            // Lists every exit code generated from the enum, so adding a member automatically
            // documents it in usage.
            foreach (object value in Enum.GetValues(exitCodes))
            {
                // {0,2} right-aligns codes to width 2, e.g. " 7: MissingEntryPoint" and "15:
                // MissingAssemblyDependency".
                Console.WriteLine(String.Format(" {0,2}: {1}", (int) value, Enum.GetName(exitCodes, value)));
            }
        }

        //define the arguments (short name, long name, description)
        [ValueArgument(typeof (string), 'a', LongName = "action", Description =
            "Add an action to this package.\n" +
            "\t\tActions are specified with the format:\n" +
            "\t\t<type>:<trigger>:<data>\n" +
            "\t\tfor example, to launch the file foo.bat from within the package after install, do:\n" +
            "\t\tlaunch:afterinstall:foo.bat\n" +
            "\t\tPossible types are: launch\n" +
            "\t\tPossible triggers are: beforeinstall, unpackfails, afterinstall", AllowMultiple = true,
            Optional = true)]
        public string[] Actions { get; set; }

        [SwitchArgument('b', false, LongName = "barf-out-manifest", Description = "Barf out the package manifest to the console for inspection", Optional = true)]
        public bool BarfPackageManifest { get; set; }

        [SwitchArgument('c', false, LongName = "check-dependencies", Description = "Check that the dependencies for your entry-point executable are satisfied", Optional = true)]
        public bool CheckDependencies { get; set; }

        /// <summary>
        /// The directory need not exist, so creating it is left to the packaging step; see
        /// UnableToCreateOutputDir.
        /// </summary>
        [DirectoryArgument('d', LongName = "dstdir", DirectoryMustExist = false, Description =
            "The directory that the .cspkg file must be created in. If omitted the .cspkg file will be created in the package base directory.", Optional = true)]
        public DirectoryInfo DstDir { get; set; }

        /// <summary>
        /// Existence is not enforced here, which allows AllowMissingEntryPoint to work.
        /// </summary>
        [FileArgument('e', LongName = "exe", Description =
            "The main executable from which to create a package. If specified, this program can determine the package name and base directory from the executable path.",
            FileMustExist = false, Optional = true)]
        public FileInfo ExeFile { get; set; }

        [SwitchArgument('f', false, LongName = "fileinfo", Description = "Includes package content file information in inspection output", Optional = true)]
        public bool ShowFileInfoInInspection { get; set; }

        [SwitchArgument('h', false, Description = "This help", LongName = "help", Optional = true)]
        public bool ShowHelp { get; set; }

        [FileArgument('i', LongName = "inspect", Description = "Inspect package files and print out information about them", FileMustExist = true, Optional = true, AllowMultiple = true)]
        public FileInfo[] InspectPackageFiles { get; set; }

        [SwitchArgument('m', false, LongName = "allow-missing-entrypoint", Description =
            "Allow specifying a missing entry-point. Use with caution: this is an advanced feature and you should check that your package works as intended after creating it.",
            Optional = true)]
        public bool AllowMissingEntryPoint { get; set; }

        [ValueArgument(typeof (string), 'o', LongName = "optional", Description =
            "Specify package files which are optional: these files will not overwrite the same-named files if they exist on the client", Optional = true, AllowMultiple = true)]
        public string[] OptionalFiles { get; set; }

        [ValueArgument(typeof (string), 'p', LongName = "packagename", Description =
            "The name of the package e.g. 'myapp'. Your package is created with this as part of the name, along with the version. If omitted, the base of the entry point name is used. Note that this name is also used for the short name of any service packages.", Optional = true)]
        public string PackageName { get; set; }

        /// <summary>
        /// Unlike dstdir, a missing srcdir makes parsing fail with a DirectoryNotFoundException,
        /// mapped to MissingSourceDir.
        /// </summary>
        [DirectoryArgument('s', LongName = "srcdir", Description =
            "The base directory to package. If omitted and exe is provided, the containing dir of that exe is used.",
            Optional = true, DirectoryMustExist = true)]
        public DirectoryInfo SrcDir { get; set; }

        [ValueArgument(typeof (string), 'r', LongName = "reldir", Description =
            "Create package relative to this folder, ie exclude files which are in this folder and match the same files in srcdir",
            Optional = true)]
        public string RelSrc { get; set; }

        /// <summary>
        /// Only the three listed names are accepted. When -t is omitted the value is program.
        /// </summary>
        [EnumeratedValueArgument(typeof (PackageManifest.PackageTypes), 't', LongName = "type", Description =
            "Type of package to create; one of: service, program, or hosted (default is program)", Optional = true, AllowedValues = "service;program;hosted", DefaultValue = PackageManifest.PackageTypes.program)]
        public PackageManifest.PackageTypes PackageType { get; set; }

        [FileArgument('u', LongName = "unpack", Description =
            "Unpack a package file somewhere (use -d to specify where to unpack if you don't want it in the current folder)",
            FileMustExist = true, Optional = true, AllowMultiple = false)]
        public FileInfo UnpackPackage { get; set; }

        [ValueArgument(typeof (string), 'v', LongName = "version", DefaultValue = "-1", Description =
            "The version number to be associated with this package or a symbolic version like 'next'.", Optional = true)]
        public string VersionSpec { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Has no Optional flag, unlike most arguments here.
        /// </summary>
        [ValueArgument(typeof (string), 'x', LongName = "excludes", Description = "A list of file and directory names to be excluded from the .cspkg Separate each filename with a semicolon." +
                                                                                   "Wildcards can be used to exclude files e.g. Habanero.*. Do not include spaces between operators and separator.", AllowMultiple = true)]
        public string[] Excludes { get; set; }

        [ValueArgument(typeof (string), 'y', LongName = "attribute", Description = "One or more arbitrary package attributes, for example the package description, specified in the format \"attribute=value\", eg: \"description=Some long description\"", AllowMultiple = true)]
        public string[] PackageAttributes { get; set; }

        [ValueArgument(typeof (string), 'z', LongName = "hostedsignalidentifier", Optional = true, Description = "The identifier to use for hosted package signals. This normally defaults to the name of the hosted package but you can override it here")]
        public string HostedSignalIdentifier { get; set; }
    }
}
