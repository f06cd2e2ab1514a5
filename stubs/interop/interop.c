/*
 * Stand-in for the native server's interop library, which the hosts call through
 * [DllImport("interop")] from InitSDK. The server's own library wires the script runtime into the
 * server; this one only reports whether it was handed a runtime path.
 */
int InitializeInterop(void *sdk, const char *runtimePath)
{
    (void)sdk;
    return runtimePath != 0;
}
