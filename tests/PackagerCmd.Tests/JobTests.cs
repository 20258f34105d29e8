/*
 * Runs the packager as a user would and checks the results: each test calls Program.Main, or in
 * one test a separate mono process, with a real command line inside a fresh temporary folder that
 * the constructor makes current. It then checks the exit code, the captured console text, and the
 * package files read back through Packager.Load. The tests share the process-wide current
 * directory and Console.Out, so the assembly attribute turns off parallel runs. xUnit builds a new
 * instance for each test, so each test gets its own folder, which Dispose removes. Write and
 * WriteZip build the inputs, and Manifest and Names inspect the outputs.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ChilliAgent;
using Deploy;
using Microsoft.CSharp;
using PackagerCmd;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PackagerCmd.Tests
{
    /// <summary>
    /// One test for each job of the job list, run as a user runs it: Program.Main with a command
    /// line, in a fresh working folder
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Saved before the constructor changes the current directory, so that Dispose can put it
        /// back.
        /// </summary>
        private readonly string _previousDir = Environment.CurrentDirectory;
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no dashes, which gives every test instance
        /// its own folder name.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "packager-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Console text of the last Run call, stored even when Main throws.
        /// </summary>
        private string _output;

        public JobTests()
        {
            Directory.CreateDirectory(_dir);
            // Relative paths in the command lines, such as "dist/app.exe" or "-d out", resolve
            // against this folder.
            Environment.CurrentDirectory = _dir;
        }

        public void Dispose()
        {
            // Restored before the delete, so the process is not left with a current directory that
            // no longer exists.
            Environment.CurrentDirectory = _previousDir;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter while Main runs; the finally block restores the
        /// real writer and keeps the text, so a throwing Main neither loses output nor leaves the
        /// console captured.
        /// </summary>
        private int Run(params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                _output = output.ToString();
            }
        }

        /// <summary>
        /// Absolute path inside the test folder, needed wherever Program prints full paths, as in
        /// "Saving package to:".
        /// </summary>
        private string Full(string path)
        {
            return Path.Combine(_dir, path);
        }

        /// <summary>
        /// Creates the parent folders first; the default contents "x" just make the file non-empty.
        /// </summary>
        private void Write(string path, string contents = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            File.WriteAllText(Full(path), contents);
        }

        /// <summary>
        /// Load gives null for a file that is not a package, so a bad package makes this helper
        /// throw and the test fail.
        /// </summary>
        private XElement Manifest(string package)
        {
            return Packager.Load(Full(package)).Manifest.Root;
        }

        /// <summary>
        /// Parcel names with '/' separators, sorted ordinally so the expected arrays are the same
        /// on every platform; '.' sorts before letters, so ".svn/entries" comes first and "a.pdb"
        /// before "app.exe".
        /// </summary>
        private string[] Names(string package)
        {
            return Packager.Load(Full(package)).Parcels.Select(x => x.Name.Replace(Path.DirectorySeparatorChar, '/')).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Writes an archive directly, not through Packager, from name and content pairs taken two
        /// at a time; this can produce entries Packager would not make, such as "../evil.txt", or
        /// an archive with no manifest.
        /// </summary>
        private void WriteZip(string path, params string[] namesAndContents)
        {
            using (var archive = new ZipArchive(File.Create(Full(path)), ZipArchiveMode.Create))
            {
                for (int i = 0; i < namesAndContents.Length; i += 2)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(namesAndContents[i]).Open()))
                        writer.Write(namesAndContents[i + 1]);
                }
            }
        }

        [Fact]
        public void Help_ListsEveryArgumentAndExitCode()
        {
            // With no arguments, Program prints usage and returns 1; the last assert shows that
            // --help alongside other arguments also returns 1.
            Assert.Equal(1, Run());
            Assert.Contains("PackagerCmd, version: ", _output);
            Assert.Contains("  [Deploy version: ", _output);
            Assert.Contains("-v, --version", _output);
            Assert.Contains("-z, --hostedsignalidentifier", _output);
            Assert.Contains("Exit codes:", _output);
            Assert.Contains(" 0: Success", _output);
            Assert.Contains("15: MissingAssemblyDependency", _output);
            Assert.Equal(1, Run("-e", "app.exe", "--help"));
        }

        [Theory]
        [InlineData(4, "-q")]
        [InlineData(3, "-v")]
        [InlineData(7, "-i", "missing.cspkg")]
        [InlineData(5, "-s", "missing-dir")]
        [InlineData(8, "-t", "bogus")]
        public void ArgumentErrors_GiveTheirExitCodes(int exitCode, params string[] args)
        {
            // The last word of each command line must appear in the error text; the stub parser's
            // "flag is set to true" message must not, so the test requires Program to report
            // missing files and folders in its own words.
            Assert.Equal(exitCode, Run(args));
            Assert.Contains(args.Last(), _output);
            Assert.DoesNotContain("flag is set to true", _output);
        }

        [Fact]
        public void Pack_HoldsEveryFileAndTheManifest()
        {
            // With no -s, -p or -d, the exe's folder is the source and destination and the package
            // is named after the exe without its extension.
            Write("dist/app.exe", "exe");
            Write("dist/sub/data.txt", "data");
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "3"));
            Assert.Contains("Creating Package...(ok)", _output);
            Assert.Contains("Saving package to: " + Full("dist/app-3.cspkg") + " ...(ok)", _output);
            Package package = Packager.Load(Full("dist/app-3.cspkg"));
            Assert.Equal("app", package.Name);
            Assert.Equal(3, package.Version);
            // PackageType is program when no -t is given.
            Assert.Equal(PackageManifest.PackageTypes.program, package.PackageType);
            Assert.Equal("data", Encoding.UTF8.GetString(package.Parcels.Single(x => x.Name == Path.Combine("sub", "data.txt")).FileContents));
            Assert.Equal("app.exe", (string)package.Manifest.Root.Attribute("executable"));

            // a source folder typed with a trailing separator, a package name and a destination
            Assert.Equal(0, Run("-s", "dist" + Path.DirectorySeparatorChar, "-e", "dist/app.exe", "-v", "4", "-p", "tool", "-d", "out"));
            Assert.Equal("app.exe", (string)Manifest("out/tool-4.cspkg").Attribute("executable"));
            // The trailing separator must not leak into the names: "app.exe", not a name with a
            // leading separator.
            Assert.Equal(new[] { "app.exe", "manifest.xml", "sub/data.txt" }, Names("out/tool-4.cspkg"));
        }

        [Fact]
        public void Pack_Errors()
        {
            Write("dist/app.exe");
            Directory.CreateDirectory(Full("empty"));
            // Leaving out -e gives 7, and so does an entry point that does not exist.
            Assert.Equal(7, Run("-v", "1"));
            // A missing or non-numeric -v gives 3.
            Assert.Equal(3, Run("-e", "dist/app.exe"));
            Assert.Equal(3, Run("-e", "dist/app.exe", "-v", "abc"));
            // A source folder with no files gives 6.
            Assert.Equal(6, Run("-e", "empty/app.exe", "-s", "empty", "-v", "1"));
            Assert.Equal(7, Run("-e", "dist/none.exe", "-v", "1"));
        }

        [Fact]
        public void NextVersion_IsOneMoreThanTheHighestInTheOutputFolder()
        {
            Write("dist/app.exe");
            // "next" in an empty destination gives version 1.
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "next"));
            Assert.True(File.Exists(Full("dist/app-1.cspkg")));
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "5"));
            // the entry point named relative to the source folder
            Assert.Equal(0, Run("-s", "dist", "-e", "app.exe", "-v", "next"));
            Assert.True(File.Exists(Full("dist/app-6.cspkg")));
            // Long option names work the same way, and "next" looks only in the destination
            // folder, so "out" starts again at 1.
            Assert.Equal(0, Run("--exe", "dist/app.exe", "--version", "next", "--dstdir", "out"));
            Assert.True(File.Exists(Full("out/app-1.cspkg")));
        }

        [Fact]
        public void Excludes_LeaveOutNamedFilesAndFolders()
        {
            foreach (string file in new[] { "app.exe", ".svn/entries", "manifest.xml", "old.cspkg", "a.pdb", "logs/l.txt", "bin/B.PDB", "keep.txt" })
                Write("dist/" + file);
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-d", "d1"));
            // With no -x, ".svn/entries", "old.cspkg" and the source's manifest.xml are left out;
            // the manifest.xml that remains is the generated one, which replaces any parcel of
            // that name.
            Assert.Equal(new[] { "a.pdb", "app.exe", "bin/B.PDB", "keep.txt", "logs/l.txt", "manifest.xml" }, Names("d1/app-1.cspkg"));
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-d", "d2", "-x", "*.pdb;logs"));
            // Giving -x replaces the default exclusions: ".svn" and "old.cspkg" come back. "*.pdb"
            // also removes "B.PDB", since matching ignores case, and "logs" removes the whole
            // folder.
            Assert.Equal(new[] { ".svn/entries", "app.exe", "keep.txt", "manifest.xml", "old.cspkg" }, Names("d2/app-1.cspkg"));
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-d", "d3", "-x", ".svn", "-x", "keep.txt"));
            // Exclusions from several -x options add up.
            Assert.Equal(new[] { "a.pdb", "app.exe", "bin/B.PDB", "logs/l.txt", "manifest.xml", "old.cspkg" }, Names("d3/app-1.cspkg"));
        }

        [Fact]
        public void RelativePackage_OmitsUnchangedFiles()
        {
            // the entry point's name stands earlier in its path too
            Write("app.exe.d/dist/app.exe", "exe");
            Write("app.exe.d/dist/same.txt", "same");
            Write("app.exe.d/dist/changed.txt", "new");
            Write("app.exe.d/dist/added.txt");
            Write("old/app.exe", "exe");
            Write("old/same.txt", "same");
            Write("old/changed.txt", "old");
            var kept = new[] { "added.txt", "app.exe", "changed.txt", "manifest.xml" };

            // "same.txt" matches its copy in "old" and is left out; "app.exe" matches too but is
            // kept as the entry point, and "changed.txt" differs and is kept.
            Assert.Equal(0, Run("-e", "app.exe.d/dist/app.exe", "-v", "2", "-r", "old", "-d", "out"));
            Assert.Contains("Omitting: same.txt", _output);
            Assert.Equal(kept, Names("out/app-2.cspkg"));

            Assert.Equal(0, Run("-e", "old/app.exe", "-v", "1", "-d", "previous"));
            // -r also accepts a package file, and the result is the same as comparing against a
            // folder.
            Assert.Equal(0, Run("-e", "app.exe.d/dist/app.exe", "-v", "3", "-r", "previous/app-1.cspkg", "-d", "out"));
            Assert.Equal(kept, Names("out/app-3.cspkg"));

            // A -r path that is neither a folder nor a loadable package gives 10.
            Assert.Equal(10, Run("-e", "app.exe.d/dist/app.exe", "-v", "4", "-r", "nothing", "-d", "out"));
            Assert.Contains("Unable to load package from: nothing", _output);
        }

        [Fact]
        public void Actions_AreRecordedInTheManifest()
        {
            Write("dist/app.exe");
            // Each -a value is type:trigger:spec; the spec "c:\x" keeps its own colon, so only the
            // first two colons split the value. The actions are kept in the order given.
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-a", "launch:afterinstall:setup.bat", "-a", @"launch:beforeinstall:c:\x"));
            var actions = Manifest("dist/app-1.cspkg").Elements("action")
                .Select(x => (string)x.Attribute("type") + "|" + (string)x.Attribute("trigger") + "|" + (string)x.Attribute("spec"));
            Assert.Equal(new[] { "launch|afterinstall|setup.bat", @"launch|beforeinstall|c:\x" }, actions);

            foreach (string bad in new[] { "run:afterinstall:x", "launch:never:x", "launch" })
            {
                // An unknown type, an unknown trigger, or a value without all three parts each
                // give 13.
                Assert.Equal(13, Run("-e", "dist/app.exe", "-v", "2", "-a", bad));
                Assert.Contains("Unable to create package manifest: ", _output);
            }
        }

        [Fact]
        public void Attributes_AreSetOnTheManifest()
        {
            Write("dist/app.exe");
            // A -y value splits at its first '=', so "k=a=b" sets k to "a=b". A name outside the
            // known package attributes is still set but gets a warning, and a value with no '=' is
            // skipped with a message.
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-y", "description=My tool", "-y", "k=a=b", "-y", "broken"));
            XElement manifest = Manifest("dist/app-1.cspkg");
            Assert.Equal("My tool", (string)manifest.Attribute("description"));
            Assert.Equal("a=b", (string)manifest.Attribute("k"));
            Assert.Contains("WARNING: unrecognised package attribute: k ", _output);
            Assert.DoesNotContain("attribute: description", _output);
            Assert.Contains("Ignoring broken attribute specification: broken", _output);
        }

        [Fact]
        public void PackageTypes_AndTheHostedSignal()
        {
            Write("dist/app.exe");
            // A service package gets a type attribute but no hostsignal.
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-t", "service", "-d", "service"));
            Assert.Equal("service", (string)Manifest("service/app-1.cspkg").Attribute("type"));
            Assert.Null(Manifest("service/app-1.cspkg").Attribute("hostsignal"));

            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-t", "hosted", "-d", "hosted"));
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-t", "hosted", "-z", "id", "-d", "id"));
            foreach (string identifier in new[] { "app", "id" })
            {
                // The expected signal is built with the same HostedPackageMessage type; the
                // "hosted" package, made without -z, must use the package name "app" as its
                // identifier.
                var signal = new HostedPackageMessage { Identifier = identifier, Protocol = GIPC.GIPCBase.Protocols.NamedPipe, MessageType = HostedPackageMessage.MessageTypes.Text };
                // Inspecting with -b prints the manifest XML, where the test looks for the
                // attribute text.
                Assert.Equal(0, Run("-i", (identifier == "app" ? "hosted" : "id") + "/app-1.cspkg", "-b"));
                Assert.Contains("type=\"hosted\" hostsignal=\"" + signal.Descriptor + "\"", _output);
            }
        }

        [Fact]
        public void EntryPointOutsideTheSourceFolder_IsAddedAtTheRoot()
        {
            Write("dist/data.txt");
            Write("other/tool.exe");
            // An entry point outside the -s folder is added at the package root under its file
            // name, and the package is named after it.
            Assert.Equal(0, Run("-e", "other/tool.exe", "-s", "dist", "-v", "1", "-d", "out"));
            Assert.Equal(new[] { "data.txt", "manifest.xml", "tool.exe" }, Names("out/tool-1.cspkg"));
            Assert.Equal("tool.exe", (string)Manifest("out/tool-1.cspkg").Attribute("executable"));

            Assert.Equal(7, Run("-e", "other/none.exe", "-s", "dist", "-v", "1", "-d", "out"));
            // -m turns the missing entry point from exit 7 into a warning and still records its
            // name.
            Assert.Equal(0, Run("-e", "other/none.exe", "-s", "dist", "-v", "1", "-d", "out", "-m"));
            Assert.Contains("WARNING: Entry point none.exe missing", _output);
            Assert.Equal("none.exe", (string)Manifest("out/none-1.cspkg").Attribute("executable"));
        }

        [Fact]
        public void OptionalFiles_AreMarkedInTheManifest()
        {
            Write("dist/app.exe");
            Write("dist/app.config");
            // Each -o name is recorded in order, even "sub/other.config", which does not exist.
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-o", "app.config", "-o", "sub/other.config"));
            var optional = Manifest("dist/app-1.cspkg").Elements("optional").Select(x => (string)x.Attribute("file"));
            Assert.Equal(new[] { "app.config", "sub/other.config" }, optional);
        }

        [Fact]
        public void DependencyCheck_NamesMissingAssemblies()
        {
            Directory.CreateDirectory(Full("lib"));
            Directory.CreateDirectory(Full("app"));
            // Builds lib.dll and an app.exe that uses it in separate folders, so app.exe's
            // dependency is not beside it.
            var compiler = new CSharpCodeProvider();
            var library = new CompilerParameters { OutputAssembly = Full("lib/lib.dll") };
            Assert.False(compiler.CompileAssemblyFromSource(library, "public class L { public static int V = 1; }").Errors.HasErrors);
            var program = new CompilerParameters(new[] { Full("lib/lib.dll") }, Full("app/app.exe")) { GenerateExecutable = true };
            Assert.False(compiler.CompileAssemblyFromSource(program, "class A { static int Main() { return L.V; } }").Errors.HasErrors);

            // The -c check fails with 15 and names the missing assembly; after lib.dll is copied
            // next to app.exe, the same check passes.
            Assert.Equal(15, Run("-e", "app/app.exe", "-v", "1", "-c"));
            Assert.Contains("WARNING: created package has assembly dependency issues", _output);
            Assert.Contains("\tlib, Version=", _output);
            File.Copy(Full("lib/lib.dll"), Full("app/lib.dll"));
            Assert.Equal(0, Run("-e", "app/app.exe", "-v", "2", "-c"));
        }

        [Fact]
        public void Inspect_PrintsEachPackage()
        {
            // "123456789" is the standard CRC-32 check input, so the expected CRC is CBF43926,
            // with Length 9.
            Write("dist/app.exe", "123456789");
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "1", "-d", "a"));
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "2", "-t", "service", "-d", "b"));
            // Both files are printed: the Version, Type and parcel count of 2 (app.exe plus
            // manifest) come from the second, and the version="1" XML from the first.
            Assert.Equal(0, Run("-i", "a/app-1.cspkg", "b/app-2.cspkg", "-f", "-b"));
            foreach (string line in new[] { "  Name:       app", "  Version:    2", "  Parcels:    2", "  Type:       service", "  Entrypoint: app.exe", "=====================", "    app.exe", "      Length: 9", "      CRC32:  CBF43926", "<package name=\"app\" version=\"1\"" })
                Assert.Contains(line, _output);

            Write("junk.cspkg", "junk");
            WriteZip("nomanifest.cspkg", "app.exe", "x");
            // A file that is not a zip and a zip with no manifest both fail to load. Each is
            // reported, so Program goes on past the first failure before returning 2.
            Assert.Equal(2, Run("-i", "junk.cspkg", "nomanifest.cspkg"));
            Assert.Contains("Unable to load package file at: " + Full("junk.cspkg"), _output);
            Assert.Contains("Unable to load package file at: " + Full("nomanifest.cspkg"), _output);
        }

        [Fact]
        public void Unpack_WritesEveryFile()
        {
            Write("dist/app.exe", "exe");
            Write("dist/sub/data.txt", "data");
            Assert.Equal(0, Run("-e", "dist/app.exe", "-v", "3", "-d", "p"));
            // With no -d, the output folder is the name followed by the version ("app3") in the
            // current folder.
            Assert.Equal(0, Run("-u", "p/app-3.cspkg"));
            Assert.Equal("data", File.ReadAllText(Full("app3/sub/data.txt")));
            Assert.Equal(0, Run("-u", "p/app-3.cspkg", "-d", "out"));
            Assert.Equal("exe", File.ReadAllText(Full("out/app.exe")));

            WriteZip("evil.cspkg", "manifest.xml", "<package name=\"evil\" version=\"1\" />", "../evil.txt", "x");
            // "e/../evil.txt" would resolve to evil.txt directly in the test folder. That parcel
            // is refused with a message, yet the unpack still returns 0.
            Assert.Equal(0, Run("-u", "evil.cspkg", "-d", "e"));
            Assert.Contains("Unable to unpack parcel: ../evil.txt: resolves outside the output folder", _output);
            Assert.False(File.Exists(Full("evil.txt")));

            Write("junk.cspkg", "junk");
            // A file that is not a package gives 14 when unpacking.
            Assert.Equal(14, Run("-u", "junk.cspkg"));
            Assert.Contains("Error unpacking \"" + Full("junk.cspkg") + "\"", _output);
        }

        [Fact]
        public void OneFileProgram_RunsAloneInAnEmptyFolder()
        {
            Directory.CreateDirectory(Full("alone"));
            // Only the program's own assembly is copied, so the run shows that it works with no
            // other assemblies beside it, while still reporting the Deploy version.
            File.Copy(typeof(Program).Assembly.Location, Full("alone/Packager.exe"));
            Write("alone/dist/app.exe");
            Assert.Equal(1, Mono(out _output, "-h"));
            Assert.Contains("  [Deploy version: ", _output);
            Assert.Equal(0, Mono(out _output, "-e", "dist/app.exe", "-v", "1", "-t", "hosted"));
            Assert.True(File.Exists(Full("alone/dist/app-1.cspkg")));
        }

        /// <summary>
        /// Arguments are joined with plain spaces and no quoting, which works only because none of
        /// them contains a space.
        /// </summary>
        private int Mono(out string output, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "Packager.exe " + string.Join(" ", args))
            {
                WorkingDirectory = Full("alone"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // The output is read to the end before WaitForExit, so a child that fills the pipe
                // buffer cannot block both processes.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
