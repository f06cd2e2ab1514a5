using System.Runtime.InteropServices;
using CitizenFX.Base;

namespace CitizenFX.Host;

public class ScriptSDK
{
    /// <summary>
    /// The field order must mirror the native SDK table exactly; the unused slots are declared only
    /// to keep the offsets of the later function pointers correct.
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
        // Copies the table once at construction, so later changes on the native side are not seen.
        delegates   = Marshal.PtrToStructure<Delegates>(scriptPtr);
    }
}
