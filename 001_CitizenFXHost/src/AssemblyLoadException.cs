/*
 * Wraps an assembly load failure, keeping the assembly's name beside the original exception, which
 * becomes the inner exception.
 */
using System;

namespace CitizenFX.Host
{
    class AssemblyLoadException : Exception
    {
        public string AssemblyName { get; set; }

        public AssemblyLoadException( string assemblyName, Exception innerException ) : base( "Failed to load assembly " + assemblyName, innerException )
        {
            AssemblyName = assemblyName;
        }
    }
}
