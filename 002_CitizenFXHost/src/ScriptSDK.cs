/*
 * Copies the native script's function table from scriptPtr and calls its entries through cdecl
 * pointers, always passing the same script pointer first. ReadFile checks that a file exists
 * before fetching its data, and frees its UTF-8 copy of the path in every case.
 */
using System.Runtime.InteropServices;
using CitizenFX.Base;

namespace CitizenFX.Host;

public class ScriptSDK
{
    /// <summary>
    /// Field order must match the native table; the private entries are never called but hold their
    /// slots so the used pointers land at the right offsets.
    /// </summary>
    private unsafe struct Delegates
    {
        private nint m_hiddenData;
        private nint m_userData;
        
        private nint GetResourceName;
        private nint GetResourcePath;
        private nint SetCallbacks;

        private nint LoadFile;

        public unsafe delegate* unmanaged[Cdecl]<nint, nint, ConstBuffer> GetFileData;

        private nint GetPublicMountPath;

        public unsafe delegate* unmanaged[Cdecl]<nint, nint, char> DoesFileExist;
        private nint Print;
        public unsafe delegate* unmanaged[Cdecl]<nint, char> IsServer;
    }
        
    private Delegates delegates;
    private nint ptr;
    
    public ScriptSDK(nint scriptPtr)
    {
        ptr         = scriptPtr;
        delegates   = Marshal.PtrToStructure<Delegates>(scriptPtr);
    }

    /// <summary>
    /// Reads a file of the resource, or returns null if it does not exist.
    /// </summary>
    public unsafe byte[]? ReadFile(string path)
    {
        var pathPtr = Marshal.StringToCoTaskMemUTF8(path);
        try {
            if (delegates.DoesFileExist(ptr, pathPtr) == 0) {
                return null;
            }

            // An existing empty file yields an empty array, not null.
            return delegates.GetFileData(ptr, pathPtr).Read();
        } finally {
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    public unsafe bool IsServer()
    {
        // Any nonzero result counts as server.
        return delegates.IsServer(ptr) != 0;
    }
}
