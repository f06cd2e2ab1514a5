using CitizenFX.Base;

// A resource without an entrypoint of its own: the server host loads the one of the assembly its
// hint names, which sits in the same folder.
[assembly: RuntimeAssemblyHint(ServerAssemblyName = "Sample")]
