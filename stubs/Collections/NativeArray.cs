// Stand-in for Unity.Collections (Allocator, NativeArray<T>): a managed array plays the native buffer, so copies of a
// NativeArray share one buffer just as copies of the real struct share one native allocation.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] buffer;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            buffer = new T[length];
        }

        // Copies the elements, as the real constructor does.
        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            buffer = (T[])array.Clone();
        }

        public bool IsCreated => buffer != null;

        public int Length => buffer == null ? 0 : buffer.Length;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        public T[] ToArray() => (T[])Buffer.Clone();

        public void Dispose()
        {
            if (buffer == null) throw new ObjectDisposedException("NativeArray", "The NativeArray is not created or already disposed.");
            buffer = null;
        }

        private T[] Buffer => buffer ?? throw new ObjectDisposedException("NativeArray", "The NativeArray is not created or already disposed.");
    }
}
