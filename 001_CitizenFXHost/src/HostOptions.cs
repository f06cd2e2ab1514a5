/*
 * Holds a process-wide sandbox switch, off unless code sets it.
 */
namespace CitizenFX.Host
{
    static class HostOptions
    {
        public static bool IsSandboxEnabled = false;
    }
}
