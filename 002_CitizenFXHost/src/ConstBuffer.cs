using System.Runtime.InteropServices;

namespace CitizenFX.Host;

/// <summary>
/// Represents a buffer of constant memory. Used for operations where the <see cref="CitizenFX.Host.Script"/>
/// is required to relinquish ownership of allocated memory.
/// </summary>
public struct ConstBuffer
{
    /// <summary>
    /// Gets the raw pointer to the gaining function as a <c>System.IntPtr</c>.
    /// The memory buffer is constant.
    /// This buffer itself is not constant and is expected to be mutated by the gaining function.
    /// </summary>
    public nint Ptr;

    /// <summary>
    /// Gets the length of the memory buffer in bytes.
    /// </summary>
    public uint Length;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConstBuffer" /> structure.
    /// </summary>
    /// <remarks>
    /// Creates a <see cref="ConstBuffer" /> with nullptr as <see cref="Ptr" /> and 0 as <see cref="Length" />.
    /// </remarks>
    public ConstBuffer()
    { 
        Ptr = 0;
        Length = 0;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConstBuffer" /> structure.
    /// </summary>
    /// <param name="ptr">The raw pointer to the initialized buffer.</param>
    /// <param name="length">The buffer length in bytes.</param>
    public ConstBuffer(nint ptr, uint length)
    {
        Ptr = ptr;
        Length = length;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConstBuffer" /> structure.
    /// </summary>
    /// <param name="tuple">The raw pointer and buffer length in bytes.</param>
    public ConstBuffer((nint, uint) tuple)
    {
        (this.Ptr, this.Length) = tuple;
    }

    /// <summary>
    /// Creates a tuple with the values stored in the struct.
    /// </summary>
    /// <returns>A tuple with the values stored in the struct.</returns>
    public (nint, uint) ToTuple()
    {
        // Order is pointer first, then length, matching the tuple constructor so a round trip
        // keeps both values.
        return (Ptr, Length);
    }

    /// <summary>
    /// Copies the contents of the <see cref="ConstBuffer" /> and returns them as managed storage.
    /// </summary>
    /// <returns>Managed copy of the <see cref="ConstBuffer"/> contents.</returns>
    /// <remarks>
    /// If the <see cref="ConstBuffer" /> is empty, returns an empty array.
    /// </remarks>
    public byte[] Read()
    {
        // A zero pointer or a zero length both yield an empty array, so no copy ever runs from a
        // null address.
        if (Length == 0 || Ptr == nint.Zero) {
            return Array.Empty<byte>();
        }

        // Length is unsigned, so a very large value may overflow the array length that
        // Marshal.Copy takes as an int.
        byte[] arr = new byte[Length];
        Marshal.Copy(Ptr, arr, 0, arr.Length);

        return arr;
    }
}
