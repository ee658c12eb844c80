// Stand-in for Unity's Unity.Collections.NativeArray<T>: a view of T over a managed byte array, so a texture's
// raw data or a readback's pixels can be read and written in place.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly byte[] _bytes;

        internal NativeArray(byte[] bytes) { _bytes = bytes; }

        Span<T> Items => MemoryMarshal.Cast<byte, T>(_bytes.AsSpan());

        public int Length => _bytes == null ? 0 : Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public void CopyTo(T[] array) => Items.CopyTo(array);
    }
}
