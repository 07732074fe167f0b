// Compat for the net48 projects that reference System.Memory (the backup console library, 010): the
// .NET Core Stream members over Memory<byte> that its pipe transports call, under the same names, handed
// on to the array overloads .NET Framework 4.8 has.
using System.Runtime.InteropServices;

namespace System.IO
{
    internal static class Net48StreamCompat
    {
        extension(Stream stream)
        {
            public Threading.Tasks.Task<int> ReadAsync(Memory<byte> buffer, Threading.CancellationToken cancellationToken)
            {
                if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
                    throw new NotSupportedException("Only array-backed memory is read here.");
                return stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken);
            }

            public Threading.Tasks.Task WriteAsync(ReadOnlyMemory<byte> buffer, Threading.CancellationToken cancellationToken)
            {
                if (!MemoryMarshal.TryGetArray(buffer, out var segment))
                    throw new NotSupportedException("Only array-backed memory is written here.");
                return stream.WriteAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken);
            }
        }
    }
}
