/*
 * Copies a .NET string into unmanaged memory as a NUL-terminated UTF-8 buffer for native calls,
 * and Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CitizenFX.Host
{
    class MarshalledString : IDisposable
    {
        public IntPtr Ptr
        {
            get;
            private set;
        }

        public MarshalledString( string str )
        {
            if ( str == null )
            {
                Ptr = IntPtr.Zero;
                return;
            }

            byte[] bytes = Encoding.UTF8.GetBytes( str );
            Ptr = Marshal.AllocHGlobal( bytes.Length + 1 );
            Marshal.Copy( bytes, 0, Ptr, bytes.Length );
            // The extra allocated byte holds the terminator, so "héllo", which is 6 UTF-8 bytes,
            // gets 7 bytes.
            Marshal.WriteByte( Ptr, bytes.Length, 0 );
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Ptr);
        }
    }
}
