using System;
using System.Runtime.InteropServices;

using CitizenFX.Base;

namespace CitizenFX.Host;

/// <summary>
/// A wrapper for the server SDK that provides easy to use function interfaces to the script SDK.
/// </summary>
class ScriptSDK
{
	/// <summary>
	/// The internal structure representing the script SDK.
	/// </summary>
	private struct Delegates
	{
		/// <summary>
		/// Field order and size must match the native structure exactly. The private IntPtr slots
		/// keep later pointers at their offsets.
		/// </summary>
		private IntPtr m_hiddenData;
		private IntPtr m_userData;

		private IntPtr GetResourceName;
		private IntPtr GetResourcePath;
		private IntPtr SetCallbacks;
		private IntPtr LoadFile;

		public unsafe delegate* unmanaged[Cdecl]< IntPtr, IntPtr, ConstBuffer > GetFileData;

		private IntPtr GetPublicMountPath;

		public unsafe delegate* unmanaged[Cdecl]< IntPtr, IntPtr, char > DoesFileExist;

		private IntPtr Print;

		public unsafe delegate* unmanaged[Cdecl]< IntPtr, char > IsServer;
	}

	private Delegates delegates;
	private IntPtr ptr;

	/// <summary>
	/// Initializes the SDK
	/// </summary>
	/// <param name="scriptPtr">A pointer to the script SDK instance.</param>
	public ScriptSDK( IntPtr scriptPtr )
	{
		ptr = scriptPtr;
		// The structure is copied once here, so later changes to the native table are not seen.
		delegates = Marshal.PtrToStructure<Delegates>( scriptPtr );
	}

	/// <summary>
	/// Reads a file of the resource, or returns null if it does not exist.
	/// </summary>
	public unsafe byte[] ReadFile( string path )
	{
		using var marshalledPath = new MarshalledString( path );
		if ( delegates.DoesFileExist( ptr, marshalledPath.Ptr ) == 0 )
		{
			return null;
		}

		return delegates.GetFileData( ptr, marshalledPath.Ptr ).Read();
	}

	public unsafe bool IsServer()
	{
		return delegates.IsServer( ptr ) != 0;
	}
}
