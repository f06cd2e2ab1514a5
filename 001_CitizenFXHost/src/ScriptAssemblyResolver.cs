using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.IO;

namespace CitizenFX.Host
{
    class ScriptAssemblyResolver : IAssemblyResolver
    {
        private ScriptSDK _sdk;
        private readonly List<string> basePaths;

        public ScriptAssemblyResolver( ScriptSDK sdk )
        {
            _sdk = sdk;
            basePaths = new List<string>();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Backslashes become forward slashes before the read. A missing or empty file yields null,
        /// so callers try the next path.
        /// </summary>
        MemoryStream GetFileAsStream(string path)
        {
            path = path.Replace( '\\', '/' );

            var bytes = _sdk.ReadFile( path );
            if ( bytes == null || bytes.Length <= 0 )
            {
                return null;
            }

            return new MemoryStream(bytes);
        }

        /// <summary>
        /// Attempts to find a fallback assembly matching the given name, if no fallback assembly is found returns a regular mono stream for that assembly
        /// </summary>
        public Stream ResolveAssembly(string name, out bool isBase, out bool isFallback, bool forAnalysis = false)
        {
            // Lookup order is: runtime then base bootstrap assemblies (analysis only), then legacy
            // fallbacks, then base paths in the order added. The first hit wins.
            isBase = false;
            isFallback = false;
            // Only Cecil's Resolve passes forAnalysis. LoadAssembly uses the default, so base
            // assemblies can be read for inspection but are never returned to it from here.
            if ( forAnalysis )
            {
                var bootstrapStream = Bootstrap.Bootstrap.ResolveRuntimeAssembly(new System.Reflection.AssemblyName( name ));
                if ( bootstrapStream != null )
                {
                    isBase = true;
                    return bootstrapStream;
                }

                var baseStream = Bootstrap.Bootstrap.ResolveBaseAssembly(new System.Reflection.AssemblyName( name ));
                if ( baseStream != null )
                {
                    isBase = true;
                    return baseStream;
                }
            }

            // Scan the fallback assemblies inside CoreCLR.dll
            var fallbackStream = Bootstrap.Bootstrap.ResolveFallbackAssembly( new System.Reflection.AssemblyName(name));
            if ( fallbackStream != null )
            {
                isFallback = true;
                return fallbackStream;
            }

            // We'll search through the path (most of the time it will just be a root directory, or a sub directory with a few dll's).
            foreach ( var path in this.basePaths )
            {
                var stream = GetFileAsStream( Path.Join( path, name + ".dll" ) );
                if ( stream != null )
                {
                    return stream;
                }
            }
            return null;
        }

        /// <summary>
        /// PDBs are searched only in the base paths, in the same order.
        /// </summary>
        public Stream ResolvePdb(string name)
        {
            foreach ( var path in this.basePaths )
            {
                var stream = GetFileAsStream( Path.Join( path, name + ".pdb" ) );
                if ( stream != null )
                {
                    return stream;
                }
            }
            return null;
        }

        /// <summary>
        /// The stream is left open: Cecil reads method bodies and other deferred parts from it
        /// after the assembly is returned.
        /// </summary>
        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            var assemblyStream = ResolveAssembly( name.Name, out _, out _, true );
            if (assemblyStream == null)
                return null;

            // Passing this resolver lets the resolved assembly's own references resolve the
            // same way.
            return AssemblyDefinition.ReadAssembly(assemblyStream, new ReaderParameters() { AssemblyResolver = this });
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            var assemblyStream = ResolveAssembly( name.Name, out _, out _, true );
            if (assemblyStream == null)
                return null;

            return AssemblyDefinition.ReadAssembly(assemblyStream, parameters);
        }

        public void AddBasePath(string path)
        {
            // Duplicates are skipped, so a path's priority is fixed by its first add.
            if(basePaths.Contains(path))
                return;

            basePaths.Add(path);
        }
    }
}
