// Stand-in for Unity.Netcode's FastBufferWriter / FastBufferReader: little-endian byte buffers with the "Safe"
// (bounds-checked) calls. The cursor lives in a small shared object so struct copies agree, like the real handle.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        private sealed class State
        {
            public byte[] Buffer;
            public int Position;
            public int MaxCapacity;
            public bool Disposed;
        }

        private readonly State state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            state = new State { Buffer = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        // Values are written in memory order, which is little-endian on every platform this runs on.
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            Reserve(n);
            MemoryMarshal.Write(new Span<byte>(state.Buffer, state.Position, n), in value);
            state.Position += n;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (size == -1) size = value.Length - offset;
            if (offset < 0 || size < 0 || offset + size > value.Length) throw new ArgumentOutOfRangeException(nameof(size));
            Reserve(size);
            Buffer.BlockCopy(value, offset, state.Buffer, state.Position, size);
            state.Position += size;
        }

        public byte[] ToArray()
        {
            State s = S;
            byte[] copy = new byte[s.Position];
            Buffer.BlockCopy(s.Buffer, 0, copy, 0, s.Position);
            return copy;
        }

        public void Dispose()
        {
            if (state != null) state.Disposed = true;
        }

        private State S
        {
            get
            {
                if (state == null) throw new InvalidOperationException("FastBufferWriter was not constructed.");
                if (state.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
                return state;
            }
        }

        // Grows (doubling) only up to MaxCapacity; past it the write fails like the real one.
        private void Reserve(int n)
        {
            State s = S;
            int needed = s.Position + n;
            if (needed <= s.Buffer.Length) return;
            if (needed > s.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
            int grown = Math.Min(Math.Max(needed, s.Buffer.Length * 2), s.MaxCapacity);
            Array.Resize(ref s.Buffer, grown);
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class State
        {
            public byte[] Buffer;
            public int Position;
            public bool Disposed;
        }

        private readonly State state;

        // Copies buffer[offset .. offset+length) (length -1: to the end), as the real byte[] constructor does.
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            // This stub ignores the allocator, while Netcode throws NotSupportedException when
            // Allocator.None is used with a managed buffer.
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (length == -1) length = buffer.Length - offset;
            if (offset < 0 || length < 0 || offset + length > buffer.Length) throw new ArgumentOutOfRangeException(nameof(length));
            byte[] copy = new byte[length];
            Buffer.BlockCopy(buffer, offset, copy, 0, length);
            state = new State { Buffer = copy };
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            Check(n);
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(state.Buffer, state.Position, n));
            state.Position += n;
        }

        // Allocates (keeping what is there) when value is null or too small for offset + size.
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (size < 0 || offset < 0) throw new ArgumentOutOfRangeException(nameof(size));
            Check(size);
            // This stub creates or grows value as needed, while Netcode copies into the array as
            // passed and does not resize it.
            if (value == null || value.Length < offset + size) Array.Resize(ref value, offset + size);
            Buffer.BlockCopy(state.Buffer, state.Position, value, offset, size);
            state.Position += size;
        }

        public void Dispose()
        {
            if (state != null) state.Disposed = true;
        }

        private State S
        {
            get
            {
                if (state == null) throw new InvalidOperationException("FastBufferReader was not constructed.");
                if (state.Disposed) throw new ObjectDisposedException(nameof(FastBufferReader));
                return state;
            }
        }

        private void Check(int n)
        {
            State s = S;
            if (s.Position + n > s.Buffer.Length) throw new OverflowException("Reading past the end of the buffer");
        }
    }
}
