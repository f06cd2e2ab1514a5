using System.Buffers;

namespace CitizenFX.Host;

/// <summary>
/// Exposes native memory as <see cref="Memory{T}"/> without copying it. The memory stays owned by
/// the native side, so the manager must not outlive it.
/// </summary>
public unsafe class UnmanagedMemoryManager<T> : MemoryManager<T> where T : unmanaged
{
    private readonly T* _pointer;
    private readonly int _length;

    public UnmanagedMemoryManager(nint pointer, int length)
    {
        _pointer = (T*)pointer;
        _length = length;
    }

    public override Span<T> GetSpan() => new(_pointer, _length);

    public override MemoryHandle Pin(int elementIndex = 0) => new(_pointer + elementIndex);

    public override void Unpin()
    {
    }

    protected override void Dispose(bool disposing)
    {
    }
}
