using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PackagerCmd
{
    /// <summary>
    /// This class is used to find all the dependencies (ie dll references) required to run a specified
    /// .net assembly.
    /// </summary>
    class AssemblyDependencyChecker
    {
        private string _assemblyFile;
        private string _rootFolder;
        private Dictionary<string, bool> _deps;

        public Dictionary<string, bool> Dependencies
        {
            get
            {
                //Return a dictionary of all found dependencies. The keys in the dictionary are dependency
                //full names e.g. "Habanero.Base, Version=2.16.5258.40017, Culture=neutral, PublicKeyToken=1cc0f78a64f9f276",
                //and the Value indicates whether the assembly is found.
                _deps = new Dictionary<string, bool>();
                // Each read rebuilds the map from scratch and walks the whole reference graph
                // again, so repeated reads repeat every load. The instance state is also rebuilt,
                // so no earlier result survives.
                ListFileDeps(_assemblyFile);
                return _deps;
            }
        }

        /// <summary>
        /// Lists the full names whose value is false. Each read triggers a fresh scan through
        /// Dependencies. An assembly with no references yields an empty list.
        /// </summary>
        public List<string> MissingDependencies
        {
            get
            {
                List<string> missing = new List<string>();
                foreach (KeyValuePair<string, bool> dep in Dependencies)
                {
                    if (dep.Value != true) missing.Add(dep.Key);
                }
                return missing;
            }
        }

        /// <summary>
        /// Constructs a Dependency checker.
        /// </summary>
        /// <param name="pathToAssembly">The path to an assembly with dependencies to check.</param>
        public AssemblyDependencyChecker(string pathToAssembly)
        {
            _assemblyFile = pathToAssembly;
            // Sibling DLLs are looked up in this folder as "<simple name>.dll". A bare file name
            // gives an empty folder, so the lookup is relative to the working directory.
            _rootFolder = Path.GetDirectoryName(pathToAssembly);
            _deps = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Loads the dependencies for the specified assembly file, recursing into assembly files which reference this one.
        /// </summary>
        private void ListFileDeps(string assemblyFile)
        {
            // Reflection-only loading reads metadata without running code. Failures loading the
            // starting file itself are not caught here, so they reach the caller.
            Assembly source = Assembly.ReflectionOnlyLoadFrom(assemblyFile);
            foreach (AssemblyName dep in source.GetReferencedAssemblies())
            {
                // Marking a name before recursing stops cycles and repeat visits. It is set true
                // first and only flipped to false if a FileNotFoundException surfaces from the
                // recursion below.
                if (_deps.Keys.Contains(dep.FullName)) continue;
                _deps[dep.FullName] = true;
                try
                {
                    ListAsmDeps(dep.FullName);
                }
                catch (FileNotFoundException)
                {
                    // Only FileNotFoundException counts as missing. Any other load failure
                    // propagates out of the Dependencies getter.
                    _deps[dep.FullName] = false;
                }
            }
        }

        /// <summary>
        /// Loads the dependencies for the specified assembly (by *full* name), recursing into assemblies which reference this one.
        /// </summary>
        /// <param name="asmName">The full name of the assembly to search for dependencies for.</param>
        private void ListAsmDeps(string asmName)
        {
            Assembly dependency;
            try
            {
                // Resolution by full name goes through the runtime's own probing, such as the GAC.
                dependency = Assembly.ReflectionOnlyLoad(asmName);
            }
            catch //If we can't get the assembly by full name, get it within the same folder as the root assembly.
            {
                AssemblyName dependencyBySimpName = new AssemblyName(asmName);
                string depFile = Path.Combine(_rootFolder, dependencyBySimpName.Name + ".dll");
                // If this fallback file is absent too, the resulting FileNotFoundException reaches
                // the caller, which records the name as missing.
                dependency = Assembly.ReflectionOnlyLoadFrom(depFile);
            }
            foreach (AssemblyName dep in dependency.GetReferencedAssemblies())
            {
                // Shares the visited map with ListFileDeps, so a name reached by either path is
                // processed once.
                if (_deps.Keys.Contains(dep.FullName)) continue;
                _deps[dep.FullName] = true;
                try
                {
                    string depFile = Path.Combine(_rootFolder, dep.Name + ".dll");
                    // A same-named DLL next to the root assembly takes precedence over runtime
                    // resolution. Its version is not compared with the requested full name.
                    if (File.Exists(depFile)) {
                        ListFileDeps(depFile);
                    } else {
                        ListAsmDeps(dep.FullName);
                    }
                }
                catch (FileNotFoundException)
                {
                    _deps[dep.FullName] = false;
                }
            }
        }
    }
}
